/*
 * Holds the shared color math: fixed RGB space definitions, RGB-to-XYZ matrix building, Bradford
 * white adaptation, and conversion between white-balance settings (kelvin plus tint) and
 * chromaticity. A temperature and tint map to a point on the Planckian locus in CIE 1960 uv,
 * shifted along the locus normal. ChromaticityToCct inverts this by searching for the nearest
 * locus point. MultipliersFromCct and CctFromMultipliers link that to camera channel gains through
 * a caller-supplied XYZ-to-camera matrix. Static fields initialize in textual order, so the spaces
 * must stay above the matrices built from them.
 */
using SydeVel.Core.Settings;

namespace SydeVel.Core.Color;

/// <summary>XYZ/Bradford math + Planckian CCT conversion.</summary>
public static class ColorMath
{
    /// <summary>
    /// Converts tint units into a uv distance along the locus normal: a tint of 10 moves 10/3750 ≈
    /// 0.0027 in uv. ChromaticityToCct divides by the same value, so the two stay consistent.
    /// </summary>
    private const double TintScale = 1.0 / 3750.0;

    public static readonly ColorSpaceInfo SRgb = new("sRGB IEC61966-2.1",
        new Chromaticity(0.64, 0.33), new Chromaticity(0.30, 0.60), new Chromaticity(0.15, 0.06),
        Chromaticity.D65, 0, 2.4);

    public static readonly ColorSpaceInfo DisplayP3 = new("Display P3",
        new Chromaticity(0.680, 0.320), new Chromaticity(0.265, 0.690), new Chromaticity(0.150, 0.060),
        Chromaticity.D65, 0, 2.4);

    public static readonly ColorSpaceInfo AdobeRgb = new("Adobe RGB (1998) compatible",
        new Chromaticity(0.64, 0.33), new Chromaticity(0.21, 0.71), new Chromaticity(0.15, 0.06),
        Chromaticity.D65, 1, 2.19921875);

    public static readonly ColorSpaceInfo ProPhoto = new("ProPhoto RGB compatible",
        new Chromaticity(0.7347, 0.2653), new Chromaticity(0.1596, 0.8404), new Chromaticity(0.0366, 0.0001),
        Chromaticity.D50, 1, 1.8);

    public static readonly ColorSpaceInfo Rec2020 = new("Rec. 2020 (sRGB transfer)",
        new Chromaticity(0.708, 0.292), new Chromaticity(0.170, 0.797), new Chromaticity(0.131, 0.046),
        Chromaticity.D65, 0, 2.4);

    /// <summary>
    /// Both spaces use a D65 white, so linear sRGB goes through XYZ into Rec. 2020 without
    /// adaptation.
    /// </summary>
    public static readonly Mat3 Rec709ToRec2020 = Rec2020.RgbToXyz.Inverse() * SRgb.RgbToXyz;

    /// <summary>
    /// Only valid for XYZ relative to D65, the Rec. 2020 white; other whites need Bradford first.
    /// </summary>
    public static readonly Mat3 XyzD65ToRec2020 = Rec2020.RgbToXyz.Inverse();

    /// <summary>
    /// Any value not listed, including SRgb itself, falls back to sRGB.
    /// </summary>
    public static ColorSpaceInfo Get(OutputColorSpace cs) => cs switch
    {
        OutputColorSpace.DisplayP3 => DisplayP3,
        OutputColorSpace.AdobeRgb => AdobeRgb,
        OutputColorSpace.ProPhotoRgb => ProPhoto,
        OutputColorSpace.Rec2020 => Rec2020,
        _ => SRgb
    };

    /// <summary>Build a matrix that transforms linear RGB into XYZ, given primaries + white.</summary>
    public static Mat3 RgbToXyzMatrix(Chromaticity r, Chromaticity g, Chromaticity b, Chromaticity w)
    {
        // Columns hold the XYZ of each primary at Y = 1, then get scaled
        // so that RGB (1,1,1) maps exactly onto the white point.
        var M = new Mat3(
            r.X / r.Y, g.X / g.Y, b.X / b.Y,
            1.0, 1.0, 1.0,
            (1 - r.X - r.Y) / r.Y, (1 - g.X - g.Y) / g.Y, (1 - b.X - b.Y) / b.Y);
        // The white is taken at luminance 1, so the finished matrix maps RGB (1,1,1) to Y = 1.
        var wXyz = w.ToXyz(1.0);
        // Solves M·S = white for the per-primary scales; the three primaries must be independent
        // so M can be inverted.
        var SxSySz = M.Inverse().Mul(wXyz);
        return new Mat3(
            M.M00 * SxSySz.X, M.M01 * SxSySz.Y, M.M02 * SxSySz.Z,
            M.M10 * SxSySz.X, M.M11 * SxSySz.Y, M.M12 * SxSySz.Z,
            M.M20 * SxSySz.X, M.M21 * SxSySz.Y, M.M22 * SxSySz.Z);
    }

    /// <summary>Chromatic adaptation from src white to dst white (Bradford).</summary>
    public static Mat3 Bradford(Chromaticity src, Chromaticity dst)
    {
        var M = new Mat3(
            0.8951, 0.2664, -0.1614,
            -0.7502, 1.7135, 0.0367,
            0.0389, -0.0685, 1.0296);
        // Both whites are taken at luminance 1 before they go into the Bradford space.
        var srcLms = M.Mul(src.ToXyz());
        var dstLms = M.Mul(dst.ToXyz());
        // A per-channel ratio, so the combined matrix sends the source white's XYZ exactly onto
        // the destination white's; equal whites give the identity.
        var gain = Mat3.Diagonal(dstLms.X / srcLms.X, dstLms.Y / srcLms.Y, dstLms.Z / srcLms.Z);
        return M.Inverse() * gain * M;
    }

    /// <summary>Matrix from linear sRGB into the linear target color space (white adapted from D65).</summary>
    public static Mat3 SrgbToSpace(ColorSpaceInfo cs)
    {
        var srcToXyz = SRgb.RgbToXyz;
        // Record equality compares the doubles exactly, so only a white equal to D65 skips
        // adaptation; ProPhoto's D50 takes the Bradford path.
        var adapt = cs.White == Chromaticity.D65 ? Mat3.Identity : Bradford(Chromaticity.D65, cs.White);
        var space = cs.RgbToXyz;
        // XYZ -> linear(cs).
        return space.Inverse() * adapt * srcToXyz;
    }

    /// <summary>CIE 1960 (u, v) of the Planckian locus at temperature t (Kelvin).</summary>
    public static (double, double) PlanckUv(double t)
    {
        // Rational functions of t for u and v; CctToChromaticity clamps to 1500–50000 K and
        // ChromaticityToCct searches that same range before calling.
        double u = (0.860117757 + 1.54118254e-4 * t + 1.28641212e-7 * t * t)
                 / (1.0 + 8.42420235e-4 * t + 7.08145163e-7 * t * t);
        double v = (0.317398726 + 4.22806245e-5 * t + 4.20481691e-8 * t * t)
                 / (1.0 - 2.89741816e-5 * t + 1.61456053e-7 * t * t);
        return (u, v);
    }

    /// <summary>Unit normal to the Planckian locus at t, oriented towards positive v.</summary>
    private static (double, double) GreenNormal(double t)
    {
        // A central difference over ±1 K gives the locus tangent (du, dv); turning it a quarter
        // turn gives (dv, −du), which is then divided by len.
        var (u0, v0) = PlanckUv(t - 1.0);
        var (u1, v1) = PlanckUv(t + 1.0);
        double du = u1 - u0;
        double dv = v1 - v0;
        double len = Math.Sqrt(du * du + dv * dv);
        double nu = dv / len;
        double nv = -du / len;
        // Flips the normal so its v part is positive, which gives tint the same sign whatever
        // direction the tangent has.
        if (nv < 0)
        {
            nu = -nu;
            nv = -nv;
        }
        return (nu, nv);
    }

    public static Chromaticity CctToChromaticity(double temperature, double tint)
    {
        // Out-of-range temperatures are clamped, so 1000 K is treated as 1500 K.
        temperature = Math.Clamp(temperature, 1500.0, 50000.0);
        var (u, v) = PlanckUv(temperature);
        var (nu, nv) = GreenNormal(temperature);
        // Positive tint moves against the normal, toward lower v; tint 10 shifts the point by
        // about 0.0027 in uv.
        double offset = -tint * TintScale;
        u += nu * offset;
        v += nv * offset;
        // CIE 1960 uv back to xy: x = 3u / (2u − 8v + 4), y = 2v / (the same denominator).
        double denom = 2.0 * u - 8.0 * v + 4.0;
        return new Chromaticity(3.0 * u / denom, 2.0 * v / denom);
    }

    public static (double, double) ChromaticityToCct(Chromaticity c)
    {
        // Forward conversion from xy to CIE 1960 uv, the space PlanckUv works in.
        double denom = -2.0 * c.X + 12.0 * c.Y + 3.0;
        double u = 4.0 * c.X / denom;
        double v = 6.0 * c.Y / denom;

        double Dist(double logT)
        {
            var (pu, pv) = PlanckUv(Math.Exp(logT));
            return (pu - u) * (pu - u) + (pv - v) * (pv - v);
        }

        // Golden-section search over log(T).
        const double InvPhi = 0.6180339887;
        // The search runs over log T, so each step is a ratio of temperatures rather than a fixed
        // number of kelvin.
        double lo = Math.Log(1500.0);
        double hi = Math.Log(50000.0);
        double x1 = hi - InvPhi * (hi - lo);
        double x2 = lo + InvPhi * (hi - lo);
        // Each pass keeps the side with the smaller distance and shrinks the bracket by 0.618.
        // After 80 passes the starting width ln(50000/1500) ≈ 3.5 is down to about 7e-17. This
        // finds the nearest locus point when the distance has a single minimum in range.
        for (int i = 0; i < 80; i++)
        {
            if (Dist(x1) < Dist(x2))
                hi = x2;
            else
                lo = x1;
            x1 = hi - InvPhi * (hi - lo);
            x2 = lo + InvPhi * (hi - lo);
        }

        // Takes the midpoint of the final bracket and converts it from log T back to kelvin.
        double t = Math.Exp((lo + hi) / 2.0);
        var (bu, bv) = PlanckUv(t);
        var (nu, nv) = GreenNormal(t);
        // Signed distance from the locus along the same unit normal that CctToChromaticity uses.
        double duv = (u - bu) * nu + (v - bv) * nv;
        // Undoes offset = −tint × TintScale, so a chromaticity made by CctToChromaticity comes
        // back with roughly its original tint.
        return (t, -duv / TintScale);
    }

    /// <summary>Camera channel multipliers (green = 1) that neutralize the given CCT/tint.</summary>
    public static Vec3 MultipliersFromCct(Mat3 xyzToCam, double temperature, double tint)
    {
        // The illuminant white at Y = 1, expressed as camera channel responses.
        var xyz = CctToChromaticity(temperature, tint).ToXyz();
        var cam = xyzToCam.Mul(xyz);
        // The 1e-9 floor keeps a zero or negative response from dividing by zero or flipping the
        // gain's sign.
        double r = 1.0 / Math.Max(cam.X, 1e-9);
        double g = 1.0 / Math.Max(cam.Y, 1e-9);
        double b = 1.0 / Math.Max(cam.Z, 1e-9);
        // Dividing by g sets green to 1; camera white (0.5, 1, 0.8) gives gains (2, 1.25 after) as
        // (2, 1, 1.25).
        return new Vec3(r / g, 1.0, b / g);
    }

    public static (double, double) CctFromMultipliers(Mat3 xyzToCam, Vec3 mul)
    {
        // Reciprocal gains recover the camera's neutral response, which the inverse matrix takes
        // back to XYZ; if the XYZ sum is not positive, FromXyz returns D65.
        var camWhite = new Vec3(1.0 / mul.X, 1.0 / mul.Y, 1.0 / mul.Z);
        return ChromaticityToCct(Chromaticity.FromXyz(xyzToCam.Inverse().Mul(camWhite)));
    }

    public static (double, double) PresetCct(WhiteBalanceMode mode)
    {
        // The integer pairs become doubles on return; unlisted modes get 5500 K with no tint, the
        // same as Flash.
        var (temperature, tint) = mode switch
        {
            WhiteBalanceMode.Daylight => (5500, 10),
            WhiteBalanceMode.Cloudy => (6500, 10),
            WhiteBalanceMode.Shade => (7500, 10),
            WhiteBalanceMode.Tungsten => (2850, 0),
            WhiteBalanceMode.Fluorescent => (3800, 21),
            WhiteBalanceMode.Flash => (5500, 0),
            _ => (5500, 0)
        };
        return (temperature, tint);
    }

    /// <summary>
    /// Piecewise sRGB curve: linear below the threshold and power 1/2.4 above it; SrgbDecode
    /// inverts it using the matching encoded threshold.
    /// </summary>
    public static double SrgbEncode(double x) =>
        x <= 0.0031308 ? x * 12.92 : 1.055 * Math.Pow(x, 1.0 / 2.4) - 0.055;

    public static double SrgbDecode(double x) =>
        x <= 0.04045 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
}
