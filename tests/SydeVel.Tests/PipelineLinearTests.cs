// Tests of the linear half of the render pipeline (Prepare, Demosaic, Color and Warp shaders) through RenderPipeline
// on synthetic DNGs.
using SydeVel.Core.Color;
using SydeVel.Core.Lens;
using SydeVel.Core.Processing;
using SydeVel.Core.Raw;
using SydeVel.Core.Settings;

namespace SydeVel.Tests;

/// <summary>
/// Each test renders synthetic raws through the shared _pipe from the PipelineTest base and checks
/// values traced from the scene by hand.
/// </summary>
public sealed class PipelineLinearTests : PipelineTest<PipelineLinearTests>
{
    [Fact]
    public void SensorRgb_IsBlackSubtractedAndWhiteBalanced_AtHalfSize()
    {
        var raw = Dng("flat", 64, 48, (_, _) => (0.2, 0.4, 0.3));
        // A Bayer raw comes back at half size, and scale reports that factor as 0.5.
        var (w, h, rgba, scale) = _pipe.RenderSensorRgb(raw, new EditSettings());

        Assert.Equal((32, 24, 0.5), (w, h, scale));
        // As-shot neutral (0.5, 1, 0.6) → multipliers (2, 1, 1/0.6).
        for (int i = 0; i < w * h; i++)
        {
            // Scene (0.2, 0.4, 0.3) × (2, 1, 1/0.6) gives (0.4, 0.4, 0.5).
            Assert.Equal(0.4, rgba[i * 4], 1e-3);
            Assert.Equal(0.4, rgba[i * 4 + 1], 1e-3);
            Assert.Equal(0.5, rgba[i * 4 + 2], 1e-3);
        }

        // RGGB with a per-column pattern black (0, 50) on top of black 100, white 1100.
        var patterned = new RawImage
        {
            Path = "pattern", Width = 4, Height = 4, IsBayer = true, Filters = 0x94949494, Black = [100, 100, 100, 100],
            White = 1100, PatternBlack = [0, 50], PatternWidth = 2, PatternHeight = 1, Bayer = Enumerable.Repeat((ushort)600, 16).ToArray(),
        };
        (_, _, rgba, _) = _pipe.RenderSensorRgb(patterned, new EditSettings());
        // Each value is (600 − 100 − pattern) / (1100 − 100). Red at column 0 gives 0.5 and the
        // column-1 sites give 450/1000 = 0.45, so the two greens average to 0.475 and blue at (1,
        // 1) is 0.45.
        Assert.Equal(0.5, rgba[0], 1e-5);
        Assert.Equal(0.475, rgba[1], 1e-5);
        Assert.Equal(0.45, rgba[2], 1e-5);
    }

    [Fact]
    public void SensorRgb_OfDemosaicedData_ScalesSixteenBitLevels_AndLeavesFloatDataUnbounded()
    {
        var mul = new Vec3(2, 1, 1.5);
        var levels = new RawImage
        {
            Path = "rgb16", Width = 4, Height = 4, CameraMultipliers = mul,
            Rgba = Enumerable.Repeat(new ushort[] { 13107, 26214, 39321, 65535 }, 16).SelectMany(p => p).ToArray(),
        };
        var radiance = new RawImage
        {
            Path = "hdr", Width = 4, Height = 4, CameraMultipliers = mul, IsHdr = true,
            RgbaHalf = Enumerable.Repeat(new[] { (Half)3, (Half)0.5, (Half)0.25, (Half)1 }, 16).SelectMany(p => p).ToArray(),
        };
        // 16-bit levels are divided by 65535 and then multiplied: 13107 → 0.2 × 2 = 0.4, 26214 →
        // 0.4 × 1, 39321 → 0.6 × 1.5 = 0.9. Half-float radiance is only multiplied, so 3 × 2 = 6
        // stays above 1 and 0.25 × 1.5 = 0.375.
        foreach (var (raw, expected) in new[] { (levels, new[] { 0.4, 0.4, 0.9 }), (radiance, new[] { 6, 0.5, 0.375 }) })
        {
            var (w, h, rgba, scale) = _pipe.RenderSensorRgb(raw, new EditSettings());
            // Data that is already demosaiced is not halved, so scale stays at 1.
            Assert.Equal((4, 4, 1.0), (w, h, scale));
            for (int c = 0; c < 3; c++)
            {
                // Checks pixel 5, which is (1, 1) in the 4×4 image.
                Assert.Equal(expected[c], rgba[5 * 4 + c], 1e-4);
            }
        }
    }

    [Fact]
    public void AutoWhiteBalance_NeutralisesGreyUnderACast()
    {
        // Grey steps under a (0.6, 1, 0.8) cast, plus a saturated red block that must not pull the estimate;
        // 1040 px wide, so the half-size analysis image (520) is reduced once more below 512.
        var raw = Dng("cast", 1040, 704, (x, y) =>
        {
            // The grey level steps by 0.05 every 130 px, from 0.1 to 0.45 across the eight steps.
            double v = 0.1 + 0.05 * (x / 130);
            // The top-left 260×352 block is saturated red.
            return x < 260 && y < 352 ? (0.6, 0.08, 0.05) : (0.6 * v, v, 0.8 * v);
        });
        var gains = _pipe.ComputeAutoWhiteBalance(raw);

        // Gains are the inverse of the cast relative to green, and green stays exactly 1.
        Assert.Equal(1 / 0.6, gains.X, 0.01);
        Assert.Equal(1.0, gains.Y);
        Assert.Equal(1 / 0.8, gains.Z, 0.01);

        // The same file written again under another cast (a merge saved anew, say) is measured anew.
        var again = _pipe.ComputeAutoWhiteBalance(Dng("cast", 64, 48, (_, _) => (0.24, 0.3, 0.18)));
        // (0.24, 0.3, 0.18) is a (0.8, 1, 0.6) cast relative to green, so the expected gains are
        // 1/0.8 and 1/0.6.
        Assert.Equal(1 / 0.8, again.X, 0.01);
        Assert.Equal(1 / 0.6, again.Z, 0.01);
    }

    [Theory]
    [InlineData(DemosaicMethod.Bilinear)]
    [InlineData(DemosaicMethod.Rcd)]
    public void LinearFrame_KeepsAFlatColour_AtSensorSize(DemosaicMethod method)
    {
        var raw = Dng("flat", 96, 64, (_, _) => (0.3, 0.5, 0.2));
        var s = new EditSettings { Raw = { Demosaic = method } };
        // Lens correction is off, so the frame keeps the sensor size and every pixel must equal
        // the flat colour, with alpha at exactly 1.
        var (w, h, rgba, _) = _pipe.RenderLinearFrame(raw, s, lensCorrection: false);

        Assert.Equal((96, 64), (w, h));
        for (int i = 0; i < w * h; i++)
        {
            Assert.Equal(0.3, (double)rgba[i * 4], 1e-3);
            Assert.Equal(0.5, (double)rgba[i * 4 + 1], 1e-3);
            Assert.Equal(0.2, (double)rgba[i * 4 + 2], 1e-3);
            Assert.Equal(1.0, (double)rgba[i * 4 + 3]);
        }
    }

    [Fact]
    public void LinearFrame_RcdBeatsBilinearOnFineDetailAndDiagonalColourEdges()
    {
        // RMS error against the scene, away from the border.
        double Error(Func<int, int, (double R, double G, double B)> scene, DemosaicMethod m)
        {
            var raw = Dng("detail", 96, 64, scene);
            var (w, h, rgba, _) = _pipe.RenderLinearFrame(raw, new EditSettings { Raw = { Demosaic = m } }, false);
            double sum = 0;
            for (int y = 6; y < h - 6; y++)
            {
                for (int x = 6; x < w - 6; x++)
                {
                    var (r, g, b) = scene(x, y);
                    int i = (y * w + x) * 4;
                    sum += Math.Pow((double)rgba[i] - r, 2) + Math.Pow((double)rgba[i + 1] - g, 2)
                        + Math.Pow((double)rgba[i + 2] - b, 2);
                }
            }
            // RMS over the three channels of the 84×52 interior, with 6 px dropped at each border.
            return Math.Sqrt(sum / (3 * (w - 12) * (h - 12)));
        }

        // Neutral fine detail: the ratio-corrected, direction-weighted green.
        (double, double, double) Grating(int x, int y)
        {
            // Green varies by ±0.2 around 0.3 with a horizontal period of about 7 px (2π/0.9), and
            // red and blue follow green in the neutral ratio.
            double v = 0.3 + 0.2 * Math.Sin(x * 0.9 + y * 0.3);
            return (0.5 * v, v, 0.6 * v);
        }
        double bilinear = Error(Grating, DemosaicMethod.Bilinear), rcd = Error(Grating, DemosaicMethod.Rcd);
        // On the grating, RCD must score under a quarter of bilinear's error.
        Assert.True(rcd < bilinear / 4, $"grating: rcd {rcd} vs bilinear {bilinear}");

        // A diagonal edge between two colours: red and blue at blue and red sites follow the P/Q direction.
        (double, double, double) Edge(int x, int y) => x + y < 79 ? (0.3, 0.2, 0.05) : (0.05, 0.15, 0.3);
        bilinear = Error(Edge, DemosaicMethod.Bilinear);
        rcd = Error(Edge, DemosaicMethod.Rcd);
        // On the edge the margin is smaller: RCD must score under 95% of bilinear's error.
        Assert.True(rcd < bilinear * 0.95, $"edge: rcd {rcd} vs bilinear {bilinear}");
    }

    [Fact]
    public void LinearFrame_LensProfile_MovesPointsWhereTheGeometryPutsThem_AndLiftsVignetting()
    {
        // A one-calibration profile at 50 mm with Poly3 distortion 0.1, linear TCA factors 1.02
        // and 0.98, and vignetting −0.4 at f/8, distance 1000.
        var lens = new LensProfile { Maker = "Test", Model = "Test 50mm", MinFocal = 50, MaxFocal = 50 };
        var set = new CalibrationSet { CropFactor = 1, AspectRatio = 1.5 };
        set.Distortion.Add(new DistortionCalib(50, DistortionModel.Poly3, [0.1, 0, 0], 50));
        set.Tca.Add(new TcaCalib(50, TcaModel.Linear, [1.02, 0.98, 0, 0, 0, 0]));
        set.Vignetting.Add(new VignettingCalib(50, 8, 1000, [-0.4, 0, 0]));
        lens.Calibrations.Add(set);
        var db = new LensDatabase();
        db.Lenses.Add(lens);
        // The test database replaces the pipeline's lens database, and LensOverride selects this
        // lens by Id.
        _pipe.LensDb = db;
        var s = new EditSettings { Lens = { LensOverride = lens.Id } };

        // A small blob centred on sensor point P: green lands at MapSToT(P); red and blue where their radius
        // factor (1.02, 0.98) takes the recorded position to P.
        const double px = 230.5, py = 150.5;
        var dot = Dng("dot", 256, 192, (x, y) =>
        {
            // A Gaussian blob, 0.6·exp(−r²/8), centred on pixel-centre coordinates (230.5, 150.5)
            // near the right edge, where distortion shifts it most.
            double v = 0.6 * Math.Exp(-((x + 0.5 - px) * (x + 0.5 - px) + (y + 0.5 - py) * (y + 0.5 - py)) / 8);
            return (v, v, v);
        });
        var (w, _, rgba, geo) = _pipe.RenderLinearFrame(dot, s, true);
        Assert.True(Math.Abs(geo.MapSToT(px, py).X - px) > 3, "the profile should move the point");
        foreach (var (ch, k) in new[] { (0, 1.02), (1, 1.0), (2, 0.98) })
        {
            // Dividing the offset from the centre by each channel's factor gives the recorded
            // position whose corrected point should hold that channel's blob; green uses factor 1.
            var (tx, ty) = geo.MapSToT(geo.CenterX + (px - geo.CenterX) / k, geo.CenterY + (py - geo.CenterY) / k);
            double sum = 0, sx = 0, sy = 0;
            for (int y = (int)ty - 8; y < (int)ty + 8; y++)
            {
                for (int x = (int)tx - 8; x < (int)tx + 8; x++)
                {
                    double v = (double)rgba[(y * w + x) * 4 + ch];
                    sum += v;
                    sx += v * (x + 0.5);
                    sy += v * (y + 0.5);
                }
            }
            // The intensity-weighted centroid over a 16×16 window must lie within 0.3 px of the
            // predicted position.
            Assert.Equal(tx, sx / sum, 0.3);
            Assert.Equal(ty, sy / sum, 0.3);
        }

        // Flat field: divided by the profile's falloff 1 − 0.4·ρ² at the recorded position.
        var flat = Dng("flat", 256, 192, (_, _) => (0.2, 0.4, 0.3));
        (w, _, rgba, geo) = _pipe.RenderLinearFrame(flat, s, true);
        foreach (var (x, y) in new[] { (128, 96), (40, 30), (200, 160) })
        {
            var (sx, sy) = geo.MapTToS(x + 0.5, y + 0.5);
            // ρ² is the squared distance from the optical centre in half-diagonal units, so 1
            // means a corner.
            double rho2 = (Math.Pow(sx - geo.CenterX, 2) + Math.Pow(sy - geo.CenterY, 2)) * Math.Pow(geo.InvHalfDiagonal, 2);
            // Green 0.4 is divided by 1 − 0.4·ρ²: it stays 0.4 at the centre and would reach
            // 0.4/0.6 ≈ 0.667 at a corner.
            Assert.Equal(0.4 / (1 - 0.4 * rho2), (double)rgba[(y * w + x) * 4 + 1], 0.004);
        }
    }

    [Fact]
    public void Highlights_ClipAtTheLowestChannelLevel_OrBlendToTheUnclippedBrightness()
    {
        // Green at white; white-balanced (×2, ×1, ×1/0.6) red and blue rise above it: (1.4, 1, 1.33).
        var raw = Dng("bright", 64, 48, (_, _) => (0.7, 1, 0.8));
        // Clip caps all channels at green's level of 1, while Blend gives each channel the mean
        // (1.4 + 1 + 1.333)/3 ≈ 1.244.
        foreach (var (mode, level) in new[] { (HighlightMode.Clip, 1.0), (HighlightMode.Blend, (1.4 + 1 + 0.8 / 0.6) / 3) })
        {
            // The full frame is analysed at a maximum side of 32, and the centre pixel is checked.
            var (w, h, rgba) = _pipe.RenderAnalysis(raw, new EditSettings { Raw = { Highlights = mode } }, true, 32);
            int i = (h / 2 * w + w / 2) * 4;
            Assert.Equal(level, rgba[i], 0.01);
            Assert.Equal(level, rgba[i + 1], 0.01);
            Assert.Equal(level, rgba[i + 2], 0.01);
        }
    }

    [Fact]
    public void Analysis_FitsMaxSide_AndKeepsGreyNeutral()
    {
        var raw = Dng("grey", 256, 192, (_, _) => (0.1, 0.2, 0.12));
        var (w, h, rgba) = _pipe.RenderAnalysis(raw, new EditSettings(), fullFrame: true, maxSide: 100);

        // 256×192 fitted to a maximum side of 100 keeps the 4:3 ratio, giving 100×75.
        Assert.Equal((100, 75), (w, h));
        for (int i = 0; i < w * h; i++)
        {
            Assert.Equal(1f, rgba[i * 4 + 3]);
            Assert.InRange(rgba[i * 4 + 1], 0.1, 0.3);
            // Red and blue must stay within 0.005 of green at every pixel, with green between 0.1
            // and 0.3 and alpha at 1.
            Assert.Equal(rgba[i * 4 + 1], rgba[i * 4], 0.005);
            Assert.Equal(rgba[i * 4 + 1], rgba[i * 4 + 2], 0.005);
        }
    }
}
