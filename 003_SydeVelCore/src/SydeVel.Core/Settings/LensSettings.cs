namespace SydeVel.Core.Settings;

/// <summary>Lens page. Manual sliders are per-image.</summary>
public sealed class LensSettings
{
    /// <summary>null = auto lookup by EXIF; otherwise a profile name.</summary>
    public string? LensOverride { get; set; }
    /// <summary>
    /// The profile switches and amounts scale a looked-up lens profile. The manual fields below
    /// apply on top of it, independent of any profile.
    /// </summary>
    public bool ProfileEnabled { get; set; } = true;
    public double DistortionAmount { get; set; } = 100;    // master for the profile's distortion
    public bool ProfileChromaticAberration { get; set; } = true;
    public double VignettingAmount { get; set; } = 100;    // master for the profile's vignette

    // Manual corrections.
    public double ManualDistortion { get; set; }   // −100..100 barrel/pincushion
    public double ManualCaRed { get; set; }        // red lateral fringe
    public double ManualCaBlue { get; set; }       // blue lateral fringe
    public double ManualVignetting { get; set; }   // −100..100

    /// <summary>
    /// Every member is a value type or string, so MemberwiseClone yields an independent copy.
    /// </summary>
    public LensSettings Clone() => (LensSettings)MemberwiseClone();
}
