/*
 * Levels for the master and three colour channels, each a black point, white point and gamma
 * stored on a 0..255 scale and applied to normalised values.
 */
using System.Text.Json.Serialization;

namespace SydeVel.Core.Settings;

/// <summary>One levels curve: input black/white, gamma, output black/white (0..255).
/// Identity = InBlack 0, InWhite 255, Gamma 1, OutBlack 0, OutWhite 255.</summary>
public sealed class LevelsChannel
{
    public double InBlack { get; set; }
    public double InWhite { get; set; } = 255;
    public double Gamma { get; set; } = 1;
    public double OutBlack { get; set; }
    public double OutWhite { get; set; } = 255;

    public LevelsChannel Clone() => (LevelsChannel)MemberwiseClone();

    /// <summary>
    /// Black and white points are compared exactly; gamma allows a 1e-6 tolerance.
    /// </summary>
    [JsonIgnore]
    public bool IsIdentity => InBlack == 0 && InWhite == 255 && Math.Abs(Gamma - 1) < 1e-6
                              && OutBlack == 0 && OutWhite == 255;

    /// <summary>Map v (normalized 0..1) through this curve.</summary>
    public double Apply(double v)
    {
        double inLo = InBlack / 255.0, inHi = InWhite / 255.0;
        double outLo = OutBlack / 255.0, outHi = OutWhite / 255.0;
        // The 1e-6 floor avoids dividing by zero when InWhite is at or below InBlack; t is not
        // clamped, so inputs past the white point go beyond OutWhite. InBlack 51, InWhite 204, v
        // 0.5 gives t 0.5.
        double t = (v - inLo) / Math.Max(inHi - inLo, 1e-6);
        // Pow is skipped for t ≤ 0 because a fractional power of a negative number is NaN; gamma 2
        // turns t 0.25 into 0.5.
        t = t <= 0 ? t : Math.Pow(t, 1.0 / Math.Max(Gamma, 0.01));
        return outLo + (outHi - outLo) * t;
    }
}

public sealed class LevelsSettings
{
    public LevelsChannel Master { get; set; } = new();
    public LevelsChannel Red { get; set; } = new();
    public LevelsChannel Green { get; set; } = new();
    public LevelsChannel Blue { get; set; } = new();

    public LevelsSettings Clone() =>
        new() { Master = Master.Clone(), Red = Red.Clone(), Green = Green.Clone(), Blue = Blue.Clone() };

    [JsonIgnore]
    public bool IsIdentity => Master.IsIdentity && Red.IsIdentity && Green.IsIdentity && Blue.IsIdentity;
}
