/*
 * Tests the colour and tone maths of the core library with small fixed inputs: white-balance
 * multipliers and colour temperature convert both ways, output colour-space matrices keep white
 * and known entries, the curve baker turns curve points into a lookup table, and .cube files load
 * or are rejected. Each test calls static helpers directly and compares within stated tolerances.
 */
using SydeVel.Core.Color;
using SydeVel.Core.Processing;
using SydeVel.Core.Settings;

namespace SydeVel.Tests;

public class ColorAndToneTests
{
    [Fact]
    public void CctAndMultipliersRoundTrip()
    {
        // A camera-like XYZ -> camera matrix.
        var xyzToCam = new Mat3(0.72, 0.06, -0.09, -0.48, 1.25, 0.25, -0.07, 0.16, 0.62);
        foreach (var (k, tint) in new[] { (3200.0, 0.0), (5500.0, 10.0), (7500.0, -15.0) })
        {
            // The Y component is asserted to be exactly 1, so the gains are relative to it; the
            // round trip must return the temperature within 0.5 and the tint within 0.1.
            var mul = ColorMath.MultipliersFromCct(xyzToCam, k, tint);
            Assert.Equal(1.0, mul.Y);
            var (k2, tint2) = ColorMath.CctFromMultipliers(xyzToCam, mul);
            Assert.Equal(k, k2, 0.5);
            Assert.Equal(tint, tint2, 0.1);
        }
        // Warmer light needs less red gain.
        Assert.True(ColorMath.MultipliersFromCct(xyzToCam, 3000, 0).X < ColorMath.MultipliersFromCct(xyzToCam, 6500, 0).X);
        // The Tungsten preset is a fixed temperature of 2850 with zero tint.
        Assert.Equal((2850.0, 0.0), ColorMath.PresetCct(WhiteBalanceMode.Tungsten));
    }

    [Fact]
    public void ColorSpaceMatricesKeepWhiteAndPrimaries()
    {
        var white = new Vec3(1, 1, 1);
        foreach (var cs in Enum.GetValues<OutputColorSpace>())
        {
            // A matrix times (1,1,1) gives its row sums, so each row of every sRGB-to-output
            // matrix must sum to 1 within 1e-3.
            var w = ColorMath.SrgbToSpace(ColorMath.Get(cs)).Mul(white);
            Assert.Equal(1, w.X, 1e-3); Assert.Equal(1, w.Y, 1e-3); Assert.Equal(1, w.Z, 1e-3);
        }
        var xyz = ColorMath.SRgb.RgbToXyz;
        // Row 1 of RGB-to-XYZ gives Y; only the red (M10) and blue (M12) weights are checked.
        Assert.Equal(0.2126, xyz.M10, 1e-3);   // Rec.709 luminance weights
        Assert.Equal(0.0722, xyz.M12, 1e-3);
        var toRec2020 = ColorMath.Rec709ToRec2020;
        Assert.Equal(0.6274, toRec2020.M00, 1e-3);
        // Inverse times matrix must be the identity, 1 on the diagonal and 0 elsewhere, to 1e-9.
        var back = toRec2020.Inverse() * toRec2020;
        Assert.Equal(1, back.M11, 1e-9);
        Assert.Equal(0, back.M01, 1e-9);
    }

    [Fact]
    public void CurveBakerShapesTheLut()
    {
        // Default levels and curves give null rather than an identity table.
        Assert.Null(CurveBaker.BakeUser(new LevelsSettings(), new CurveSettings()));
        var curves = new CurveSettings { Master = [new(0, 0), new(0.5, 0.7), new(1, 1)] };
        // The table has LutSize entries of four floats each; the checks read only the first float
        // of each entry.
        var lut = CurveBaker.BakeUser(new LevelsSettings(), curves)!;
        Assert.Equal(CurveBaker.LutSize * 4, lut.Length);
        // Index (LutSize - 1) / 2 has an input of about 0.5, so it lands near the control point's
        // 0.7.
        int mid = (CurveBaker.LutSize - 1) / 2;
        Assert.InRange(lut[mid * 4], 0.69f, 0.71f);
        for (int i = 1; i < CurveBaker.LutSize; i++) Assert.True(lut[i * 4] >= lut[(i - 1) * 4]); // monotone
        // lut[^4] is the first float of the last entry: input 1 must map to 1 to three decimals.
        Assert.Equal(1f, lut[^4], 3);
    }

    [Fact]
    public void CubeLutLoadsGoodFilesAndRejectsMalformedOnes()
    {
        var dir = Directory.CreateTempSubdirectory("sydevel-lut").FullName;
        var good = Path.Combine(dir, "good.cube");
        var lines = new List<string> { "TITLE \"Swap\"", "LUT_3D_SIZE 2" };
        // Red varies fastest, blue slowest, and each line is written as "b g r", so output red
        // equals input blue.
        for (int b = 0; b < 2; b++) for (int g = 0; g < 2; g++) for (int r = 0; r < 2; r++) lines.Add($"{b} {g} {r}");
        File.WriteAllLines(good, lines);
        var lut = CubeLut.Load(good);
        Assert.Equal(("Swap", 2), (lut.Title, lut.Size));
        // Entry index is r + 2g + 4b, so (r=0, g=0, b=1) is entry 4, floats 16 to 19.
        Assert.Equal([1f, 0f, 0f, 1f], lut.Rgba[16..20]); // (r=0, g=0, b=1) -> red: channels swapped

        // A declared input domain: inputs 0..1 are looked up where the file puts them, in 3D and in 1D.
        var domain = Path.Combine(dir, "domain.cube");
        // The same data lines with every number doubled, over a domain of 0..2.
        File.WriteAllLines(domain, ["LUT_3D_SIZE 2", "DOMAIN_MAX 2 2 2", .. lines.Skip(2).Select(l => string.Join(' ', l.Split(' ').Select(v => int.Parse(v) * 2)))]);
        // Entry 1 is input r=1; the file gives (0,0,0) at r=0 and (0,0,2) at r=2, so halfway is
        // blue 1.
        Assert.Equal([0f, 0f, 1f, 1f], CubeLut.Load(domain).Rgba[4..8]); // input r=1 is 0.5 of the way to r=2 -> blue 1
        File.WriteAllLines(domain, ["LUT_1D_SIZE 2", "DOMAIN_MAX 0.5 0.5 0.5", "0 0 0", "1 1 1"]);
        // Entry 16 of the 33-point lattice has input 16/32 = 0.5.
        Assert.Equal(1f, CubeLut.Load(domain).Rgba[16 * 4]); // 33-point lattice: r=0.5 is the domain's end

        var bad = Path.Combine(dir, "bad.cube");
        // The header promises 17³ = 4913 entries but only two lines follow.
        File.WriteAllLines(bad, ["LUT_3D_SIZE 17", "0 0 0", "1 1 1"]);
        Assert.Throws<InvalidDataException>(() => CubeLut.Load(bad));
    }
}
