/*
 * Describes an RGB space by its primaries, white, transfer code and gamma; RgbToXyz is recomputed
 * on every read.
 */
namespace SydeVel.Core.Color;

public sealed record ColorSpaceInfo(
    string Name,
    Chromaticity R,
    Chromaticity G,
    Chromaticity B,
    Chromaticity White,
    int Transfer,
    double Gamma)
{
    public Mat3 RgbToXyz => ColorMath.RgbToXyzMatrix(R, G, B, White);
}
