// Tests of HDR merge and panorama stitching (OpenCvSharp, x64 only) on synthetic frames of a known textured scene,
// and of the full raw → .aphdr path on synthetic DNGs.
using OpenCvSharp;
using SydeVel.Core.Gpu;
using SydeVel.Core.Merge;
using SydeVel.Core.Processing;
using SydeVel.Core.Raw;
using SydeVel.Core.Settings;

namespace SydeVel.Tests;

public sealed class MergeTests : IDisposable
{
    /// <summary>
    /// Lazy creates the GPU context only in the test that needs it, and the tests share it.
    /// </summary>
    private static readonly Lazy<GpuContext> Gpu = new(() => new GpuContext());
    private readonly string _dir = Directory.CreateTempSubdirectory("merge").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Bilinear value noise 0..1 on a hashed integer lattice (no repetition).</summary>
    private static double Noise(double u, double v)
    {
        int x0 = (int)Math.Floor(u), y0 = (int)Math.Floor(v);
        double fx = u - x0, fy = v - y0;
        static double L(int x, int y)
        {
            // The products wrap on overflow in the default unchecked context, which the hash
            // relies on.
            uint h = (uint)(x * 374761393 + y * 668265263);
            h = (h ^ (h >> 13)) * 1274126177;
            // The low 16 bits divided by 65535 give 0..1.
            return ((h ^ (h >> 16)) & 0xFFFF) / 65535.0;
        }
        return (L(x0, y0) * (1 - fx) + L(x0 + 1, y0) * fx) * (1 - fy) + (L(x0, y0 + 1) * (1 - fx) + L(x0 + 1, y0 + 1) * fx) * fy;
    }

    /// <summary>Scene radiance 0.008..3.4 (8.7 EV; 8 % above 1) at pixel-scale coordinates.</summary>
    private static double Radiance(double u, double v) =>
        Math.Min(3.4, 0.25 * Math.Pow(2, 10 * (0.6 * Noise(u / 6, v / 6) + 0.4 * Noise(u / 40, v / 40) - 0.5)));

    /// <summary>Grey pinhole view (focal f) of the scene on the sphere, turned by <paramref name="yaw"/>.</summary>
    private static double View(int x, int y, int w, int h, double f, double yaw, double scale = 400)
    {
        double dx = x + 0.5 - w / 2.0, dy = y + 0.5 - h / 2.0;
        // Noise is sampled at angle × scale / 4. With scale = f, the canvas at f px per rad puts
        // one lattice cell every 4 px. The result is 0.05..0.55.
        return 0.5 * Noise((yaw + Math.Atan2(dx, f)) * scale / 4, Math.Atan2(dy, Math.Sqrt(dx * dx + f * f)) * scale / 4) + 0.05;
    }

    private static LinearFrame Frame(int w, int h, Func<int, int, double> v, string name, double exposure = 1, double focal = 0)
    {
        var px = new Half[w * h * 4];
        for (int i = 0; i < w * h; i++)
        {
            // Clamping to 1 mimics sensor clipping, so bright areas need the shorter exposures.
            px[i * 4] = px[i * 4 + 1] = px[i * 4 + 2] = (Half)Math.Clamp(v(i % w, i / w), 0, 1);
            px[i * 4 + 3] = (Half)1f;
        }
        return new LinearFrame { Width = w, Height = h, Rgba = px, Exposure = exposure, FocalPx = focal, Name = name };
    }

    [X64Fact]
    public void MergeFrames_RecoversRadiance_AndDeghostingRemovesAMovedObject()
    {
        int w = 320, h = 240;
        // -2/0/+2 EV with shifts of a few px; the +2 EV frame also holds an object (a flat square) the others lack.
        (double ev, int dx, int dy)[] shots = [(-2, 3, -2), (0, 0, 0), (2, -2, 4)];
        var frames = shots.Select(s => Frame(w, h, (x, y) =>
            s.ev > 0 && x >= 124 && x < 164 && y >= 148 && y < 188 ? 0.5 : Radiance(x + s.dx, y + s.dy) * Math.Pow(2, s.ev),
            $"{s.ev}EV", Math.Pow(2, s.ev))).ToList();
        (double all, double ghost) Error(DeghostLevel level)
        {
            var (rgba, info) = HdrMerge.MergeFrames(frames, new HdrMergeOptions { Deghost = level });
            Assert.Contains("exposure range 4.0 EV", info);
            double all = 0, ghost = 0; int na = 0, ng = 0;
            // The 10 px border drops edges that the shifts leave uncovered.
            for (int y = 10; y < h - 10; y++)
                for (int x = 10; x < w - 10; x++)
                {
                    // The green channel is compared with true radiance. The merge is in 0 EV
                    // units, where the exposure is 1.
                    double e = Math.Abs(Math.Log2((float)rgba[(y * w + x) * 4 + 1] / Radiance(x, y)));
                    // The object lands at x 122..162, y 152..192 once aligned; its surroundings are left out.
                    if (x >= 126 && x < 158 && y >= 156 && y < 188) { ghost += e; ng++; }
                    else if (x < 110 || x >= 174 || y < 140 || y >= 204) { all += e; na++; }
                }
            return (all / na, ghost / ng);
        }

        // Mean |log2 error| within 0.03 EV outside the object at every level; the object, seen in one frame only,
        // stays in the merge without deghosting and leaves it as the level (the disagreement threshold) rises.
        foreach (var (level, maxGhost, minGhost) in new[] { (DeghostLevel.Off, 9.0, 0.5), (DeghostLevel.Medium, 0.2, 0), (DeghostLevel.High, 0.05, 0) })
        {
            var (all, ghost) = Error(level);
            Assert.True(all < 0.03 && ghost < maxGhost && ghost > minGhost, $"{level}: {all:0.000} EV, object {ghost:0.000} EV");
        }
    }

    [X64Fact]
    public void StitchFrames_JoinsRotatedViews_AndReportsFramesWithoutOverlap()
    {
        int w = 320, h = 240; double f = 400;
        var views = new List<LinearFrame>();
        // Frame calls the lambda at once, so each view uses the value of k at that point in the
        // loop.
        for (int k = 0; k < 3; k++) views.Add(Frame(w, h, (x, y) => View(x, y, w, h, f, (k - 1) * 0.3), $"v{k}", focal: f));
        // A yaw of 2.5 rad is far from 0 ± 0.3, so this frame overlaps none of the views.
        var stray = Frame(w, h, (x, y) => View(x, y, w, h, f, 2.5), "stray", focal: f);

        var (pw, ph, pix, log, root) = Panorama.StitchFrames([.. views, stray],
            new PanoramaOptions { Projection = PanoProjection.Spherical, AutoCrop = false });

        Assert.Equal(1, root);
        Assert.Contains("1 frame(s) could not be connected and were skipped: stray", log);
        // Spherical canvas: 0.6 rad of yaw plus one frame's field of view wide, the frames' top-centre elevation high.
        Assert.Equal(f * (0.6 + 2 * Math.Atan(w / 2 / f)), pw, f * 0.03);
        // The height is 2 × 400 × asin(120/417.6) ≈ 233 px.
        Assert.Equal(2 * f * Math.Asin(h / 2 / Math.Sqrt(h * h / 4 + f * f)), ph, f * 0.02);
        // The scene on the canvas (yaw, elevation at ~f px per rad) matches patches at both seams and the centre.
        var truth = new float[700 * 300];
        for (int i = 0; i < truth.Length; i++)
            truth[i] = (float)(0.5 * Noise((i % 700 - 350) / 4.0, (i / 700 - 150) / 4.0) + 0.05);
        using var t = Mat.FromPixelData(300, 700, MatType.CV_32FC1, truth);
        // Patches are taken at ±0.15 rad, the seams halfway between frame centres, and at the
        // centre.
        foreach (int cx in new[] { pw / 2 - (int)(0.15 * f), pw / 2, pw / 2 + (int)(0.15 * f) })
        {
            var patch = new float[40 * 40];
            for (int i = 0; i < patch.Length; i++) patch[i] = (float)pix[((ph / 2 - 20 + i / 40) * pw + cx - 20 + i % 40) * 4 + 1];
            using var p = Mat.FromPixelData(40, 40, MatType.CV_32FC1, patch);
            using var r = new Mat();
            Cv2.MatchTemplate(t, p, r, TemplateMatchModes.CCoeffNormed);
            Cv2.MinMaxLoc(r, out _, out double best);
            Assert.True(best > 0.95, $"seam at x={cx}: correlation {best:0.000}");
        }

        var ex = Assert.Throws<InvalidOperationException>(() => Panorama.StitchFrames([views[0], stray], new PanoramaOptions()));
        Assert.StartsWith("No overlapping frames found", ex.Message);

        // A frame bright above the saturation level leaves no overlap samples to compare: it keeps its level.
        var bright = new LinearFrame
        {
            Width = w, Height = h, FocalPx = f, Name = "bright",
            Rgba = views[1].Rgba.Select((v, i) => i % 4 == 3 ? v : (Half)(1 + 3 * (float)v)).ToArray(),
        };
        Assert.Contains("gains: +0.00EV +0.00EV", Panorama.StitchFrames([views[0], bright], new PanoramaOptions()).log);
    }

    [X64Fact]
    public void MergeAndStitch_FromDngs_SaveAnAphdrThatDecodesAndRenders()
    {
        using var pipe = new RenderPipeline(Gpu.Value);
        int w = 320, h = 240; double f = w * 50 / 36.0;
        RawImage Dng(string name, double ev, Func<int, int, double> v) => RawDecoder.Decode(SyntheticDng.Write(
            Path.Combine(_dir, name + ".dng"), w, h, (x, y) => (0.5 * v(x, y), v(x, y), 0.6 * v(x, y)),
            new DngOptions { Preview = false, ExposureTime = Math.Pow(2, ev) / 125 }));
        // Each bracket frame is shifted by (ev, −ev) px.
        var bracket = new[] { -2, 0, 2 }.Select(ev => Dng($"b{ev}", ev, (x, y) => Radiance(x + ev, y - ev) * Math.Pow(2, ev) / 4)).ToList();
        var views = Enumerable.Range(0, 3).Select(k => Dng($"p{k}", 0, (x, y) => View(x, y, w, h, f, (k - 1) * 0.25, 600))).ToList();

        var (hdr, hdrInfo) = HdrMerge.Merge(pipe, bracket, new EditSettings(), new HdrMergeOptions());
        var (pano, panoInfo) = Panorama.Stitch(pipe, views, new EditSettings(), new PanoramaOptions());
        // Exposure times of 1/500, 1/125 and 4/125 s span 4 EV.
        Assert.Contains("exposure range 4.0 EV", hdrInfo);   // from the DNGs' exposure times
        Assert.Contains("aligned 3 frames", panoInfo);
        Assert.True(pano.Width > w * 1.5, $"panorama {pano.Width}x{pano.Height}");
        foreach (var (img, kind) in new[] { (hdr, "hdr"), (pano, "pano") })
        {
            var path = Path.Combine(_dir, kind + LinearImageFile.Extension);
            MergeOutput.Save(pipe, img, path, kind, [img.Path], "");
            var back = RawDecoder.Decode(path);
            Assert.True(back.IsHdr);
            Assert.Equal((img.Width, img.Height), (back.Width, back.Height));
            Assert.NotEmpty(LinearImageFile.ReadHeader(path).Thumbnail);
            var rendered = pipe.RenderExport(back, new EditSettings(), new ExportRenderOptions { EightBit = true });
            Assert.Equal((back.Width, back.Height), (rendered.Width, rendered.Height));
        }
        Assert.Equal((w, h), (hdr.Width, hdr.Height));
    }
}
