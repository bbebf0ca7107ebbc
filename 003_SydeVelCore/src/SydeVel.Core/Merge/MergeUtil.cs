using System.Buffers;
using SydeVel.Core.Raw;
using SydeVel.Core.Color;

namespace SydeVel.Core.Merge;

public sealed class PanoramaOptions
{
    public PanoProjection Projection { get; set; }
    public bool AutoCrop { get; set; } = true;
    public double MaxMegapixels { get; set; } = 60;
    public bool ExposureCompensation { get; set; } = true;
    /// <summary>Apply lens correction to every frame.</summary>
    public bool LensCorrection { get; set; } = true;
}

public static class MergeUtil
{
    // ─── image analysis ──────────────────────────────────────────────

    /// <summary>Alpha‑weighted box downsample of a linear frame by <paramref name="factor"/>. Alpha (sensor coverage) is
    /// carried along as fractional weight so later stages know what was actually measured.</summary>
    public static (int w, int h, float[] rgb, float[] alpha) Downsample(LinearFrame f, int factor)
    {
        // Integer division drops the right and bottom remainder. For example, a width of 6001 at
        // factor 4 gives 1500 columns, and the last pixel column is never sampled.
        int w = f.Width / factor, h = f.Height / factor;
        var rgb = new float[w * h * 3];
        var alpha = new float[w * h];
        var src = f.Rgba;
        int fw = f.Width;
        Parallel.For(0, h, y =>
        {
            for (int x = 0; x < w; x++)
            {
                double r = 0, g = 0, b = 0, a = 0;
                for (int dy = 0; dy < factor; dy++)
                {
                    int row = ((y * factor + dy) * fw);
                    for (int dx = 0; dx < factor; dx++)
                    {
                        int i = (row + x * factor + dx) * 4;
                        // Colour is weighted by alpha, so a partly covered block averages only its
                        // covered pixels.
                        double al = (float)src[i + 3];
                        r += (float)src[i] * al; g += (float)src[i + 1] * al; b += (float)src[i + 2] * al; a += al;
                    }
                }
                int o = y * w + x;
                // A block with no coverage gets rgb 0 and alpha 0.
                double inv = a > 1e-6 ? 1.0 / a : 0;
                rgb[o * 3] = (float)(r * inv); rgb[o * 3 + 1] = (float)(g * inv); rgb[o * 3 + 2] = (float)(b * inv);
                // Alpha becomes the covered fraction of the block. At factor 4, 12 fully covered
                // pixels out of 16 give 0.75.
                alpha[o] = (float)(a / (factor * factor));
            }
        });
        return (w, h, rgb, alpha);
    }

    /// <summary>Log2 luma (0.25R+0.5G+0.25B) scaled by an exposure multiplier, mapped linearly to 0..255
    /// with [lo,hi] in log2 units; uncovered pixels become mid grey.</summary>
    public static OpenCvSharp.Mat ToGray8(float[] rgb, float[] alpha, int w, int h, double scale, double lo, double hi)
    {
        var g = new byte[w * h];
        for (int i = 0; i < w * h; i++)
        {
            double v = (0.25 * rgb[i * 3] + 0.5 * rgb[i * 3 + 1] + 0.25 * rgb[i * 3 + 2]) * scale;
            // The 1e-6 floor avoids the log of zero or negative values and clamps at about −19.9.
            double l = Math.Log2(Math.Max(v, 1e-6));
            // LogRange always returns hi at least lo+1, so this division never divides by zero for
            // its ranges.
            g[i] = alpha[i] < 0.5 ? (byte)128 : (byte)Math.Clamp((l - lo) / (hi - lo) * 255, 0, 255);
        }
        var m = new OpenCvSharp.Mat(h, w, OpenCvSharp.MatType.CV_8UC1);
        System.Runtime.InteropServices.Marshal.Copy(g, 0, m.Data, g.Length);
        return m;
    }

    /// <summary>
    /// Only every 4th covered pixel is sampled. The range runs from the 1st to the 99.5th
    /// percentile. With 1000 samples these are indices 10 and 995. With no covered samples the
    /// range is (−10, 0).
    /// </summary>
    public static (double lo, double hi) LogRange(float[] rgb, float[] alpha, double scale)
    {
        var vals = new List<double>(alpha.Length / 4);
        for (int i = 0; i < alpha.Length; i += 4)
        {
            if (alpha[i] < 0.5) continue;
            double v = (0.25 * rgb[i * 3] + 0.5 * rgb[i * 3 + 1] + 0.25 * rgb[i * 3 + 2]) * scale;
            vals.Add(Math.Log2(Math.Max(v, 1e-6)));
        }
        if (vals.Count == 0) return (-10, 0);
        vals.Sort();
        return (vals[(int)(vals.Count * 0.01)], Math.Max(vals[(int)(vals.Count * 0.995)], vals[(int)(vals.Count * 0.01)] + 1));
    }

    public sealed class Features : IDisposable
    {
        public required OpenCvSharp.KeyPoint[] Points { get; init; }
        public required OpenCvSharp.Mat Descriptors { get; init; }
        public void Dispose() => Descriptors.Dispose();
    }

    public static Features Detect(OpenCvSharp.Mat gray, int maxFeatures = 4000)
    {
        using var sift = OpenCvSharp.Features2D.SIFT.Create(maxFeatures);
        var desc = new OpenCvSharp.Mat();
        sift.DetectAndCompute(gray, null, out var pts, desc);
        return new Features { Points = pts, Descriptors = desc };
    }

    public static (OpenCvSharp.Point2f[] src, OpenCvSharp.Point2f[] dst) Match(Features a, Features b, double ratio = 0.72)
    {
        // With fewer than 8 keypoints on either side, no matching is attempted and both arrays
        // come back empty.
        if (a.Points.Length < 8 || b.Points.Length < 8) return (Array.Empty<OpenCvSharp.Point2f>(), Array.Empty<OpenCvSharp.Point2f>());
        using var matcher = new OpenCvSharp.FlannBasedMatcher();
        var knn = matcher.KnnMatch(a.Descriptors, b.Descriptors, 2);
        var src = new List<OpenCvSharp.Point2f>(); var dst = new List<OpenCvSharp.Point2f>();
        foreach (var pair in knn)
        {
            // Lowe's ratio test: a match is kept only when its best distance is clearly below the
            // second best. Queries with fewer than two neighbours are skipped.
            if (pair.Length < 2 || pair[0].Distance >= ratio * pair[1].Distance) continue;
            src.Add(a.Points[pair[0].QueryIdx].Pt);
            dst.Add(b.Points[pair[0].TrainIdx].Pt);
        }
        return (src.ToArray(), dst.ToArray());
    }

    /// <summary>Robust homography (RANSAC). Returns row‑major 3×3 mapping src→dst plus the inlier
    /// mask, or null when there are too few inliers.</summary>
    public static (double[] h, bool[] inliers)? Homography(OpenCvSharp.Point2f[] src, OpenCvSharp.Point2f[] dst,
        double threshold, int minInliers)
    {
        // At least 8 correspondences are always required, even when minInliers is smaller.
        if (src.Length < Math.Max(minInliers, 8)) return null;
        using var s = OpenCvSharp.InputArray.Create(src);
        using var d = OpenCvSharp.InputArray.Create(dst);
        using var mask = new OpenCvSharp.Mat();
        using var h = OpenCvSharp.Cv2.FindHomography(s, d, OpenCvSharp.HomographyMethods.Ransac, threshold, mask, maxIters: 4000, confidence: 0.999);
        if (h.Empty()) return null;
        var inl = new bool[src.Length]; int count = 0;
        // FindHomography writes one mask byte per input point. A nonzero byte marks an inlier.
        for (int i = 0; i < src.Length; i++) { inl[i] = mask.At<byte>(i) != 0; if (inl[i]) count++; }
        if (count < minInliers) return null;
        var hm = new double[9];
        for (int r = 0; r < 3; r++) for (int c = 0; c < 3; c++) hm[r * 3 + c] = h.At<double>(r, c);
        return (hm, inl);
    }

    /// <summary>Warps an RGBA‑half frame by the given row‑major 3×3 homography.</summary>
    public static Half[] WarpFrame(LinearFrame f, double[] h, int outW, int outH)
    {
        using var src = new OpenCvSharp.Mat(f.Height, f.Width, OpenCvSharp.MatType.CV_32FC4);
        var tmp = new float[f.Width * 4];
        for (int y = 0; y < f.Height; y++)
        {
            // The Mat is CV_32FC4, so each Half row is widened to float before the copy.
            for (int x = 0; x < tmp.Length; x++) tmp[x] = (float)f.Rgba[y * f.Width * 4 + x];
            System.Runtime.InteropServices.Marshal.Copy(tmp, 0, src.Ptr(y), tmp.Length);
        }
        using var dst = new OpenCvSharp.Mat();
        using var hm = new OpenCvSharp.Mat(3, 3, OpenCvSharp.MatType.CV_64FC1);
        for (int r = 0; r < 3; r++) for (int c = 0; c < 3; c++) hm.Set(r, c, h[r * 3 + c]);
        // Bicubic: the RGBA‑zero border ring (BorderTypes.Constant) is part of the interpolation
        // taps, so coverage feathers at the edge instead of stair‑stepping. The alpha channel is
        // re‑binarised afterwards — it is sensor coverage, never interpolated content.
        OpenCvSharp.Cv2.WarpPerspective(src, dst, hm, new OpenCvSharp.Size(outW, outH), OpenCvSharp.InterpolationFlags.Cubic,
            OpenCvSharp.BorderTypes.Constant, new OpenCvSharp.Scalar(0, 0, 0, 0));
        var half = GC.AllocateUninitializedArray<Half>(outW * outH * 4);
        var o = new float[outW * 4];
        for (int y = 0; y < outH; y++)
        {
            System.Runtime.InteropServices.Marshal.Copy(dst.Ptr(y), o, 0, o.Length);
            // Negative values from bicubic overshoot are clamped to 0.
            for (int x = 0; x < o.Length; x++) half[y * outW * 4 + x] = (Half)Math.Max(o[x], 0);
        }
        // The alpha channel is sensor coverage, so it stays binary: only fully covered pixels
        // keep it, which avoids fringing the coverage outline.
        for (int i = 3; i < half.Length; i += 4) half[i] = (float)half[i] > 0.999f ? (Half)1f : (Half)0f;
        return half;
    }

    /// <summary>Converts a homography estimated at a downsampled scale to full resolution:
    /// H_full = S · H_down · S⁻¹, where S maps downsampled to full‑resolution pixel coordinates.</summary>
    public static double[] ScaleHomography(double[] h, double k)
    {
        // For example, k=4 gives t=1.5, so downsampled pixel 0 maps to 1.5. That is the centre of
        // full-resolution pixels 0 to 3, matching the box downsample.
        double t = (k - 1) / 2; // origin shift so pixel centres map consistently
        var s = new[] { k, 0, t, 0, k, t, 0, 0, 1.0 };
        var si = new[] { 1 / k, 0, -t / k, 0, 1 / k, -t / k, 0, 0, 1.0 };
        var r = Mul3(s, Mul3(h, si));
        // The result is normalised so r[8]=1. Normalisation is skipped when r[8] is near zero.
        double n = Math.Abs(r[8]) > 1e-12 ? 1 / r[8] : 1;
        for (int i = 0; i < 9; i++) r[i] *= n;
        return r;
    }

    private static double[] Mul3(double[] x, double[] y)
    {
        var r = new double[9];
        for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++)
            r[i * 3 + j] = x[i * 3] * y[j] + x[i * 3 + 1] * y[3 + j] + x[i * 3 + 2] * y[6 + j];
        return r;
    }

    /// <summary>Per‑frame relative exposure E = t·ISO/N² from metadata.</summary>
    public static double Exposure(RawMetadata m)
    {
        // Missing values default to 1 s, ISO 100 and f/8. For example, 1/100 s at ISO 200 and f/4
        // gives 0.01·200/16 = 0.125.
        double t = m.Shutter > 0 ? m.Shutter : 1.0;
        double iso = m.Iso > 0 ? m.Iso : 100;
        double n = m.Aperture > 0 ? m.Aperture : 8.0;
        return t * iso / (n * n);
    }
}
