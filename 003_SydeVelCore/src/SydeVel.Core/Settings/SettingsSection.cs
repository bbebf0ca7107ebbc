/*
 * Flags choosing which parts EditSettings.With copies; each section is one bit and combinations
 * are ORed.
 */
namespace SydeVel.Core.Settings;

/// <summary>Copy-paste / apply-to-selection section flags.</summary>
[Flags]
public enum SettingsSection
{
    None = 0,
    Raw = 1 << 0,
    WhiteBalance = 1 << 1,
    Tone = 1 << 2,
    Color = 1 << 3,
    Levels = 1 << 4,
    Curves = 1 << 5,
    Detail = 1 << 6,
    Lens = 1 << 7,
    Geometry = 1 << 8,
    Crop = 1 << 9,
    Effects = 1 << 10,
    Film = 1 << 11,
    Lut = 1 << 12,
    Retouch = 1 << 13,
    NoiseReduction = 1 << 14,
    Defaults = Raw | WhiteBalance | Film | Lut,
    /// <summary>
    /// Every section except Geometry and Crop, so orientation and framing stay per image.
    /// </summary>
    AllButGeometry = Raw | WhiteBalance | Tone | Color | Levels | Curves | Detail | Lens | Effects | Film | Lut | Retouch | NoiseReduction,
}
