/*
 * Holds the master and per-channel tone curves as point lists; Clone copies each list, and since
 * points are value types the copy shares nothing with the original.
 */
namespace SydeVel.Core.Settings;

public readonly record struct CurvePoint(double X, double Y); // 0..1 both axes

/// <summary>Master + per-channel tone curves. Identity = (0,0)-(1,1).</summary>
public sealed class CurveSettings
{
    public static List<CurvePoint> Identity() => [new(0, 0), new(1, 1)];

    public List<CurvePoint> Master { get; set; } = Identity();
    public List<CurvePoint> Red { get; set; } = Identity();
    public List<CurvePoint> Green { get; set; } = Identity();
    public List<CurvePoint> Blue { get; set; } = Identity();

    public CurveSettings Clone() => new()
    {
        Master = new(Master), Red = new(Red), Green = new(Green), Blue = new(Blue),
    };

    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsIdentity => IsIdentityCurve(Master) && IsIdentityCurve(Red)
                              && IsIdentityCurve(Green) && IsIdentityCurve(Blue);

    /// <summary>
    /// True when every point lies within 1e-6 of y = x, so (0.5, 0.5) passes; an empty list also
    /// passes.
    /// </summary>
    public static bool IsIdentityCurve(List<CurvePoint> c) =>
        c.All(p => Math.Abs(p.X - p.Y) < 1e-6);
}
