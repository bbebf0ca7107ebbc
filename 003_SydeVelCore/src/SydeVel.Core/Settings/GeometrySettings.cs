/*
 * Orientation, straightening, perspective and crop parameters, with the crop held as a rectangle
 * in coordinates normalised to 0..1.
 */
namespace SydeVel.Core.Settings;

public readonly record struct CropRect(double X, double Y, double Width, double Height)
{
    public static readonly CropRect Full = new(0, 0, 1, 1);
    /// <summary>
    /// A 1e-9 tolerance absorbs rounding, and only lower bounds are tested on size, so (0, 0, 1.2,
    /// 1) also counts as full.
    /// </summary>
    public bool IsFull => X <= 1e-9 && Y <= 1e-9 && Width >= 1 - 1e-9 && Height >= 1 - 1e-9;
}

/// <summary>Geometry/crop page.</summary>
public sealed class GeometrySettings
{
    public int Rotation90 { get; set; }          // 0..3
    public bool FlipHorizontal { get; set; }
    public bool FlipVertical { get; set; }
    public double Angle { get; set; }            // straighten
    public double PerspectiveVertical { get; set; }   // −100..100
    public double PerspectiveHorizontal { get; set; }
    public double Scale { get; set; } = 100;
    public double Aspect { get; set; }

    public CropRect Crop { get; set; } = CropRect.Full;  // normalized
    public string CropAspect { get; set; } = "Original";

    public GeometrySettings Clone() => (GeometrySettings)MemberwiseClone();
}
