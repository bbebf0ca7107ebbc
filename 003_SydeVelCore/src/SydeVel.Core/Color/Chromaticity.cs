/*
 * Stores a CIE xy chromaticity, used for whites and primaries, and converts it to and from XYZ.
 */
namespace SydeVel.Core.Color;

/// <summary>CIE xy chromaticity.</summary>
public readonly record struct Chromaticity(double X, double Y)
{
    public static readonly Chromaticity D65 = new(0.3127, 0.3290);
    public static readonly Chromaticity D50 = new(0.3457, 0.3585);

    public Vec3 ToXyz(double luminance = 1.0) =>
        new(X / Y * luminance, luminance, (1.0 - X - Y) / Y * luminance);

    public static Chromaticity FromXyz(Vec3 xyz)
    {
        double sum = xyz.Sum;
        // Black or a non-positive XYZ sum has no chromaticity, so D65 is returned instead.
        if (sum <= 0)
            return D65;
        return new Chromaticity(xyz.X / sum, xyz.Y / sum);
    }
}
