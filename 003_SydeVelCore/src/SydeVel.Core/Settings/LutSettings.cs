/*
 * Settings for a LUT file reference and its strength, plus FilmLook, an init-only film preset of
 * curves, a colour matrix, tints, saturation, monochrome mix, grain and halation.
 */
namespace SydeVel.Core.Settings;

/// <summary>LUT node.</summary>
public sealed class LutSettings
{
    /// <summary>
    /// Left out of the JSON when null, because EditSettings skips null properties on write.
    /// </summary>
    public string? Path { get; set; }        // file path, or null = none
    public double Strength { get; set; } = 100;

    public LutSettings Clone() => (LutSettings)MemberwiseClone();
}

public sealed class FilmLook
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string Category { get; init; } = "Color";
    public double Balance { get; init; }
    public List<CurvePoint> Master { get; init; } = CurveSettings.Identity();
    public List<CurvePoint> Red { get; init; } = CurveSettings.Identity();
    public List<CurvePoint> Green { get; init; } = CurveSettings.Identity();
    public List<CurvePoint> Blue { get; init; } = CurveSettings.Identity();
    /// <summary>
    /// Defaults to the 3×3 identity matrix, with rows laid out one after another.
    /// </summary>
    public double[] Matrix { get; init; } = [1, 0, 0, 0, 1, 0, 0, 0, 1];  // row-major
    public double[] ShadowTint { get; init; } = new double[3];   // signed per-channel
    public double[] HighlightTint { get; init; } = new double[3];
    public double Saturation { get; init; } = 1;
    public bool Monochrome { get; init; }
    /// <summary>
    /// Default weights are the Rec. 709 luma coefficients, which sum to 1.
    /// </summary>
    public double[] MonoMix { get; init; } = [0.2126, 0.7152, 0.0722];
    public double Grain { get; init; }
    public double GrainSize { get; init; } = 25;
    public double Halation { get; init; }
    public double[] HalationTint { get; init; } = [1.0, 0.3, 0.12];
}
