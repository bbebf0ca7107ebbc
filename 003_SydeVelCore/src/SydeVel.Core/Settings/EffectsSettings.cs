/*
 * Parameters for the vignette, grain and film-preset steps; every member is a number or a string,
 * so memberwise cloning yields independent copies.
 */
namespace SydeVel.Core.Settings;

/// <summary>Effects page (vignette and grain).</summary>
public sealed class EffectsSettings
{
    public double VignetteAmount { get; set; }       // −100..100
    public double VignetteMidpoint { get; set; } = 50;
    public double VignetteRoundness { get; set; }
    public double VignetteFeather { get; set; } = 50;
    public double GrainAmount { get; set; }          // 0..100
    public double GrainSize { get; set; } = 25;
    public double GrainRoughness { get; set; } = 50;

    public EffectsSettings Clone() => (EffectsSettings)MemberwiseClone();
}

/// <summary>Film emulation preset selection.</summary>
public sealed class FilmSettings
{
    /// <summary>
    /// Serialisation omits this property when it is null, because EditSettings ignores nulls on
    /// write.
    /// </summary>
    public string? PresetId { get; set; }   // null = no film
    public double Strength { get; set; } = 100;  // 0..100

    public FilmSettings Clone() => (FilmSettings)MemberwiseClone();
}
