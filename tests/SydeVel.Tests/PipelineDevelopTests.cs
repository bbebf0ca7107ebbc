// Tests of the develop half of the render pipeline (Denoise, Retouch, Local, Develop and Output shaders) through
// RenderPipeline.RenderExport / RenderPreview on synthetic DNGs.
using SydeVel.Core.Processing;
using SydeVel.Core.Raw;
using SydeVel.Core.Settings;

namespace SydeVel.Tests;

/// <summary>
/// Renders through the shared _pipe and writes its files into _dir, both taken from the
/// PipelineTest base.
/// </summary>
public sealed class PipelineDevelopTests : PipelineTest<PipelineDevelopTests>
{
    /// <summary>
    /// 256×192 holds four columns and three rows of 64-px chart cells; row 2 falls through to the
    /// mid-grey default.
    /// </summary>
    private const int W = 256, H = 192;

    // A camera-neutral grey of level v (AsShotNeutral 0.5, 1, 0.6).
    private static (double, double, double) Grey(double v) => (0.5 * v, v, 0.6 * v);

    // 64-px cells: row 0 dark, mid grey, bright, clipped; row 1 reddish, bluish, then mid grey.
    private static (double, double, double) Chart(int x, int y) => (x / 64, y / 64) switch
    {
        (0, 0) => Grey(0.03),
        (2, 0) => Grey(0.7),
        (3, 0) => (1, 1, 1),
        (0, 1) => (0.3, 0.15, 0.1),
        (1, 1) => (0.05, 0.15, 0.3),
        _ => Grey(0.18),
    };

    /// <summary>
    /// Writes a synthetic DNG of the fixed W×H size through the base class's Dng writer.
    /// </summary>
    private RawImage Dng(string name, Func<int, int, (double, double, double)> scene, DngOptions? o = null) =>
        Dng(name, W, H, scene, o);

    /// <summary>
    /// Sharpening and chroma noise reduction are off and every other setting keeps its default.
    /// </summary>
    private static EditSettings Plain() => new() { Detail = { SharpenAmount = 0, ChromaStrength = 0 } };

    // Mean of channel ch (R, G, B, A) over a 16×16 square centred on (cx, cy), in 0..255.
    private static double Mean(RenderedImage img, int cx, int cy, int ch)
    {
        // The caller must keep the 16×16 window inside the image, because no bounds are checked.
        double sum = 0;
        for (int y = cy - 8; y < cy + 8; y++)
        {
            for (int x = cx - 8; x < cx + 8; x++)
            {
                int i = (y * img.Width + x) * 4;
                // Reads whichever buffer is filled. 8-bit values are taken as they are and 16-bit
                // values are divided by 257 (65535 / 255). In BGRA, channels 0..2 are read from
                // bytes 2..0 and alpha stays at byte 3.
                sum += img.Rgba8 != null ? img.Rgba8[i + ch]
                    : img.Rgba16 != null ? img.Rgba16[i + ch] / 257.0
                    : img.Bgra![i + (ch < 3 ? 2 - ch : 3)];
            }
        }
        // 256 is the 16×16 sample count.
        return sum / 256;
    }

    [Fact]
    public void Export_KeepsGreyNeutral_FollowsExposure_CropSizeAndBitDepth()
    {
        var raw = Dng("chart", Chart);
        var s = Plain();
        var img = _pipe.RenderExport(raw, s, new ExportRenderOptions());
        Assert.Equal((W, H), (img.Width, img.Height));
        Assert.NotNull(img.Rgba16);
        // (96, 32) lies in cell (1, 0), the 0.18 mid grey; its red and blue must stay within two
        // levels of green.
        double r = Mean(img, 96, 32, 0), g = Mean(img, 96, 32, 1), b = Mean(img, 96, 32, 2);
        Assert.InRange(g, 60, 200);
        Assert.InRange(r - g, -2, 2);
        Assert.InRange(b - g, -2, 2);
        Assert.Equal(255, Mean(img, 96, 32, 3), 0.5); // SDR: opaque alpha

        var eight = _pipe.RenderExport(raw, s, new ExportRenderOptions { EightBit = true });
        Assert.Null(eight.Rgba16);
        for (int i = 0; i < W * H * 4; i++)
        {
            // The 8-bit export may differ from the 16-bit one scaled to 0..255 by at most one
            // level at every byte.
            Assert.InRange(eight.Rgba8![i] - img.Rgba16[i] / 257.0, -1, 1);
        }

        s.Tone.Exposure = 1;
        // One stop of exposure must lift the mid-grey green mean by more than 20 of 255.
        Assert.True(Mean(_pipe.RenderExport(raw, s, new ExportRenderOptions()), 96, 32, 1) > g + 20);

        s.Tone.Exposure = 0;
        s.Geometry.Crop = new CropRect(0.25, 0.25, 0.5, 0.5);
        var crop = _pipe.RenderExport(raw, s, new ExportRenderOptions { EightBit = true });
        // A 0.5 × 0.5 crop of 256×192 gives 128×96.
        Assert.Equal((128, 96), (crop.Width, crop.Height));
        // Width and Height scale each axis on its own, 128→100 and 96→60, even though the aspect
        // ratios differ.
        var sized = _pipe.RenderExport(raw, s, new ExportRenderOptions { EightBit = true, Width = 100, Height = 60 });
        Assert.Equal((100, 60), (sized.Width, sized.Height));
        Assert.Equal(100 * 60 * 4, sized.Rgba8!.Length);
        // the mid-grey cell at crop (96, 48) lands at (75, 30) after the resize
        Assert.Equal(Mean(crop, 96, 48, 1), Mean(sized, 75, 30, 1), 1.5);
    }

    [Fact]
    public void CloneSpot_CopiesItsSourceArea()
    {
        // The scene is dark grey 0.1 with a 40×40 patch of 0.6 centred at (64, 96).
        var raw = Dng("clone", (x, y) => Grey(Math.Abs(x - 64) < 20 && Math.Abs(y - 96) < 20 ? 0.6 : 0.1));
        var s = Plain();
        // Spot positions and radius are fractions of the image size: the target sits at x 192/256
        // = 0.75, the source at x 0.25, and the radius is 24 px of the width.
        s.Retouch.Spots.Add(new RetouchSpot
        {
            Mode = RetouchMode.Clone, X = 192.0 / W, Y = 96.0 / H, SourceX = 64.0 / W, SourceY = 96.0 / H,
            Radius = 24.0 / W, Feather = 0.2,
        });
        var img = _pipe.RenderExport(raw, s, new ExportRenderOptions { EightBit = true });
        // (192, 40) is 56 px above the target centre, well outside the 24-px spot, so it keeps the
        // dark background.
        double source = Mean(img, 64, 96, 1), target = Mean(img, 192, 96, 1), outside = Mean(img, 192, 40, 1);
        Assert.True(source > outside + 60);
        // The cloned area must match the source within two levels.
        Assert.Equal(source, target, 2.0);
    }

    [Fact]
    public void EachNoiseReduction_LowersTheVarianceOfANoisyPatch()
    {
        // The fixed seed makes the noise pattern the same on every run.
        var rnd = new Random(7);
        var noise = Enumerable.Range(0, W * H).Select(_ => rnd.NextDouble() - 0.5).ToArray();
        // The noise spans −0.5..0.5, so ×0.4 gives ±20% around a 0.25 grey, rendered at ISO 3200
        // without a preview.
        var raw = Dng("noise", (x, y) => Grey(0.25 * (1 + 0.4 * noise[y * W + x])), new DngOptions { Preview = false, Iso = 3200 });

        double Variance(NoiseReductionMethod method)
        {
            var s = Plain();
            s.Detail.NoiseMethod = method;
            // Off runs with both strengths at 0, and each method runs at 80.
            s.Detail.LumaStrength = s.Detail.ChromaStrength = method == NoiseReductionMethod.Off ? 0 : 80;
            var img = _pipe.RenderExport(raw, s, new ExportRenderOptions());
            var v = new List<double>();
            // Samples the central 128×96 block of 16-bit green values.
            for (int y = 48; y < 144; y++)
            {
                for (int x = 64; x < 192; x++)
                {
                    v.Add(img.Rgba16![(y * W + x) * 4 + 1]);
                }
            }
            double m = v.Average();
            return v.Sum(a => (a - m) * (a - m)) / v.Count;
        }

        var off = Variance(NoiseReductionMethod.Off);
        Assert.True(off > 0);
        foreach (var method in new[] { NoiseReductionMethod.Wavelet, NoiseReductionMethod.Bilateral, NoiseReductionMethod.NonLocalMeans })
        {
            // Each method must bring the variance below 70% of the unfiltered value.
            Assert.True(Variance(method) < 0.7 * off, method.ToString());
        }
    }

    [Fact]
    public void FilmLook_Curve_And_CubeLut_ChangeTheImageAsSet()
    {
        var raw = Dng("chart", Chart);
        var s = Plain();
        var plain = _pipe.RenderExport(raw, s, new ExportRenderOptions { EightBit = true });
        // (32, 96) lies in the reddish cell (0, 1) and (96, 32) in the mid-grey cell.
        double red = Mean(plain, 32, 96, 0), green = Mean(plain, 32, 96, 1), grey = Mean(plain, 96, 32, 1);
        Assert.True(red > green + 30);

        // a monochrome look turns the reddish cell grey
        s.Film.PresetId = "trix400";
        var mono = _pipe.RenderExport(raw, s, new ExportRenderOptions { EightBit = true });
        Assert.Equal(Mean(mono, 32, 96, 0), Mean(mono, 32, 96, 1), 1.5);
        Assert.Equal(Mean(mono, 32, 96, 2), Mean(mono, 32, 96, 1), 1.5);
        s.Film.PresetId = null;

        // the master curve maps the encoded value
        s.Curves.Master = [new(0, 0), new(0.5, 0.7), new(1, 1)];
        var curved = _pipe.RenderExport(raw, s, new ExportRenderOptions { EightBit = true });
        // The curve is evaluated on the plain grey value scaled to 0..1, and the curved render
        // must match within two levels.
        Assert.Equal(new MonotoneCurve(s.Curves.Master).Evaluate(grey / 255) * 255, Mean(curved, 96, 32, 1), 2.0);
        // The curves are reset so that the LUT render that follows sees only the LUT.
        s.Curves = new CurveSettings();

        // an inverting 2³ LUT (red fastest) inverts each channel
        var cube = Path.Combine(_dir, "invert.cube");
        // Entry i has red in bit 0, green in bit 1 and blue in bit 2, and each output is 1 minus
        // its coordinate; for example, i = 5 (r 1, g 0, b 1) writes "0 1 0".
        File.WriteAllText(cube, "LUT_3D_SIZE 2\n" + string.Concat(Enumerable.Range(0, 8)
            .Select(i => $"{1 - (i & 1)} {1 - (i >> 1 & 1)} {1 - (i >> 2)}\n")));
        s.Lut.Path = cube;
        var inverted = _pipe.RenderExport(raw, s, new ExportRenderOptions { EightBit = true });
        for (int ch = 0; ch < 3; ch++)
        {
            // Each channel must come out as 255 minus its plain value, within two levels.
            Assert.Equal(255 - Mean(plain, 32, 96, ch), Mean(inverted, 32, 96, ch), 2.0);
        }
    }

    [Fact]
    public void LocalTone_OfAFileDecodedAgain_ComesFromItsNewPixels()
    {
        // A file written anew under the same name (a merge saved again, say): the local bases come from its reduced
        // source, as in a pipeline that never saw the old one.
        var s = Plain();
        s.Tone.Shadows = 60;
        s.Tone.Dehaze = 40;
        // A flat grey is rendered under the name "same" first. Rendering the chart under that name
        // must then match a chart rendered under a fresh name, within one level, at three cells of
        // row 0.
        _pipe.RenderExport(Dng("same", (_, _) => Grey(0.7)), s, new ExportRenderOptions { EightBit = true });
        var again = _pipe.RenderExport(Dng("same", Chart), s, new ExportRenderOptions { EightBit = true });
        var other = _pipe.RenderExport(Dng("other", Chart), s, new ExportRenderOptions { EightBit = true });
        foreach (var x in new[] { 32, 96, 160 })
            Assert.Equal(Mean(other, x, 32, 1), Mean(again, x, 32, 1), 1.0);
    }

    [Fact]
    public void HdrHeadroom_PutsTheGainMapInTheHighlightAlphaOnly()
    {
        var raw = Dng("chart", Chart);
        // With HdrHeadroom set, alpha holds a gain map instead of opacity.
        var img = _pipe.RenderExport(raw, Plain(), new ExportRenderOptions { EightBit = true, HdrHeadroom = 2 });
        Assert.Equal(0, Mean(img, 32, 32, 3), 0.5);  // dark
        Assert.True(Mean(img, 160, 32, 3) > 40);     // bright
    }

    [Fact]
    public void Preview_IsBgra_WithHistogramAndClippingWarning()
    {
        var raw = Dng("chart", Chart);
        var s = Plain();
        // The output is half the source size, so output (x, y) samples source (2x, 2y).
        var view = new PreviewView { Width = W, Height = H, OutputWidth = W / 2, OutputHeight = H / 2, Histogram = true };
        var img = _pipe.RenderPreview(raw, s, view);
        // The BGRA buffer holds 128×96 pixels of four bytes each.
        Assert.Equal(W / 2 * H / 2 * 4, img.Bgra!.Length);
        // Output (48, 48) is source (96, 96), the bluish cell (1, 1).
        Assert.True(Mean(img, 48, 48, 2) > Mean(img, 48, 48, 0) + 30);  // bluish cell: B above R
        Assert.Equal(255, Mean(img, 48, 48, 3), 0.5);
        // The first 256 histogram bins must add up to the output pixel count.
        Assert.Equal((long)(W / 2 * H / 2), img.Histogram!.Take(256).Sum(v => (long)v));

        // Two stops of exposure plus Whites at 100 push the bright and clipped cells past the clip
        // point.
        s.Tone.Exposure = 2;
        s.Tone.Whites = 100;
        var warned = _pipe.RenderPreview(raw, s, new PreviewView
        {
            Width = W, Height = H, OutputWidth = W / 2, OutputHeight = H / 2, ClipWarning = true,
        });
        // Output (112, 16) is source (224, 32), the clipped cell (3, 0), which the warning paints
        // pure red.
        Assert.Equal((255.0, 0.0, 0.0), (Mean(warned, 112, 16, 0), Mean(warned, 112, 16, 1), Mean(warned, 112, 16, 2)));
        // Output (16, 16) is source (32, 32), the dark cell.
        Assert.True(Mean(warned, 16, 16, 1) > 0); // the dark cell is not marked
    }
}
