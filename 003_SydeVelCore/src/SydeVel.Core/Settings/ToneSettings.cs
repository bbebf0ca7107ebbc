/*
 * Tone and colour adjustment values; ColorSettings adds three per-band HSL arrays that line up
 * index by index with BandNames.
 */
namespace SydeVel.Core.Settings;

/// <summary>Tone controls. Unit values are -100..+100.</summary>
public sealed class ToneSettings
{
    public double Exposure { get; set; }     // stops
    public double Contrast { get; set; }
    public double Highlights { get; set; }
    public double Shadows { get; set; }
    public double Whites { get; set; }
    public double Blacks { get; set; }
    public double Clarity { get; set; }
    public double Dehaze { get; set; }
    public ToneSettings Clone() => (ToneSettings)MemberwiseClone();
}

public sealed class ColorSettings
{
    public double Vibrance { get; set; }
    public double Saturation { get; set; }
    /// <summary>
    /// Each array has eight slots, one per entry in BandNames, e.g. index 1 is Orange.
    /// </summary>
    public double[] HslHue { get; set; } = new double[8];
    public double[] HslSaturation { get; set; } = new double[8];
    public double[] HslLuminance { get; set; } = new double[8];

    public static readonly string[] BandNames =
        ["Red", "Orange", "Yellow", "Green", "Aqua", "Blue", "Purple", "Magenta"];

    public ColorSettings Clone()
    {
        // MemberwiseClone would share the three arrays, so each is cloned to keep edits to the
        // copy from reaching the original.
        var c = (ColorSettings)MemberwiseClone();
        c.HslHue = (double[])HslHue.Clone();
        c.HslSaturation = (double[])HslSaturation.Clone();
        c.HslLuminance = (double[])HslLuminance.Clone();
        return c;
    }
}
