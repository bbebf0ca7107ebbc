using System;
using System.Collections.Generic;
using SydeVel.Core.Color;
using SydeVel.Core.Raw;
using SydeVel.Core.Settings;

namespace SydeVel.Core.Processing;

/// <summary>
/// "Auto" for exposure and white balance. Everything is computed from a linear render (no tone curve) so the
/// quantiles, neutrality and level-based ratios aren't skewed by the curve or by mid-tone push.
/// </summary>
public static class AutoAdjust
{
    /// <summary>
    /// Rec.2020 luminance weights (they sum to 1) over interleaved RGBA floats, four per pixel.
    /// </summary>
    private static float Lum(float[] p, int i) => 0.2627f * p[i * 4] + 0.6780f * p[i * 4 + 1] + 0.0593f * p[i * 4 + 2];

    /// <summary>
    /// Auto exposure: finds the single EV that puts the image's log-average on middle grey, then supplements it
    /// with the smallest Highlights/Shadows/Contrast moves the remaining range asks for.
    /// </summary>
    public static ToneSettings AutoTone(RenderPipeline pipeline, RawImage raw, EditSettings s)
    {
        // Measure with default tone settings so the current tone moves don't feed back into the
        // result.
        var probe = s.Clone();
        probe.Tone = new ToneSettings();
        var (w, h, px) = pipeline.RenderAnalysis(raw, probe, false, 768);

        var logs = new List<double>(w * h);
        for (int i = 0; i < w * h; i++)
        {
            if (px[i * 4 + 3] <= 0) continue;
            // The floor keeps black pixels finite: log2(1e-6) is about -19.9.
            logs.Add(Math.Log2(Math.Max(Lum(px, i), 1e-6)));
        }

        // With no pixel to measure, a copy of the current tone comes back unchanged.
        if (logs.Count == 0) return s.Tone.Clone();
        logs.Sort();

        // Nearest-rank percentile by truncation: 1000 entries at q = 0.5 reads index 499.
        static double P(List<double> sorted, double q) => sorted[Math.Clamp((int)(q * (sorted.Count - 1)), 0, sorted.Count - 1)];

        double Logavg(double skip)
        {
            double sum = 0;
            // With 1000 samples and skip 0.02 this averages indices 20..979; an empty range gives
            // 0, not NaN.
            int lo = (int)(logs.Count * skip);
            int hi = (int)(logs.Count * (1 - skip));
            for (int i = lo; i < hi; i++)
            {
                sum += logs[i];
            }

            return sum / Math.Max(hi - lo, 1);
        }

        // Blend the trimmed log-average with the median so a few extreme pixels don't dominate.
        double logavg = Logavg(0.02);
        double median = P(logs, 0.5);
        double target = 0.6 * logavg + 0.4 * median;

        // Aim slightly below linear mid grey (~0.18), in log units. Clamp the move
        // so an extreme scene can't blow the exposure out.
        double delta = Math.Log2(0.16) - target - pipeline.BaselineExposure;
        delta = Math.Clamp(delta, -3.0, 3.0);

        // Project the tails through the chosen move and baseline so they share toMid's log2 units.
        double highs = P(logs, 0.995) + delta + pipeline.BaselineExposure;
        double shads = P(logs, 0.02) + delta + pipeline.BaselineExposure;
        double toMid = Math.Log2(0.18);

        var auto = new ToneSettings
        {
            Exposure = Math.Round(delta, 2),
        };

        // Pull highlights/shadows in line so the dynamic range sits comfortably in the 0..1 window.
        double upRange = highs - toMid;
        // upRange 4 gives -30; the -80 cap is reached at about 5.67 stops.
        if (upRange > 3) auto.Highlights = -Math.Clamp((upRange - 3) * 30, 0, 80);

        double downRange = toMid - shads;
        // downRange 6 gives +27; the 60 cap is reached at about 7.83 stops.
        if (downRange > 4.5) auto.Shadows = Math.Clamp((downRange - 4.5) * 18, 0, 60);

        // Contrast from the in-view spread: a flat image opens up, a punchy one closes in a touch.
        double spread = P(logs, 0.98) - P(logs, 0.02);
        // Seven stops of spread is neutral; 4 stops gives +24, 10 stops gives -24, clamped to -20.
        auto.Contrast = Math.Round(Math.Clamp((7 - spread) * 8, -20, 25));

        auto.Whites = 0;
        auto.Blacks = 0;
        // The probe cleared these; they aren't auto-set, so the user's values carry over.
        auto.Clarity = s.Tone.Clarity;
        auto.Dehaze = s.Tone.Dehaze;
        auto.Highlights = Math.Round(auto.Highlights);
        auto.Shadows = Math.Round(auto.Shadows);
        return auto;
    }

    /// <summary>
    /// Auto horizon: finds the straightening angle (degrees, added to Geometry.Angle) that maximizes edge strength
    /// along the dominant vertical/horizontal structures.
    /// Restricted to ±15° so skies/foliage don't pull it off.
    /// </summary>
    public static double AutoStraighten(RenderPipeline pipeline, RawImage raw, EditSettings s)
    {
        var rot = s.Clone();
        rot.Geometry.Angle = 0;
        rot.Geometry.PerspectiveHorizontal = 0;
        rot.Geometry.PerspectiveVertical = 0;
        var (w, h, px) = pipeline.RenderAnalysis(raw, rot, true, 768);

        var gray = new float[w * h];
        for (int i = 0; i < w * h; i++)
        {
            // In log2 units a one-stop step gives a Sobel response of 4, so the 1.0 cut below is
            // about a quarter-stop edge.
            gray[i] = (float)Math.Log2(Math.Max(Lum(px, i), 1e-5));
        }

        int binsCount = 301; // 0.1° steps from -15 to +15
        var sum = new double[binsCount];

        for (int y = 2; y < h - 2; y++)
        {
            for (int x = 2; x < w - 2; x++)
            {
                // Sobel on log-luminance
                float gx = gray[(y - 1) * w + x + 1] + 2 * gray[y * w + x + 1] + gray[(y + 1) * w + x + 1]
                           - (gray[(y - 1) * w + x - 1] + 2 * gray[y * w + x - 1] + gray[(y + 1) * w + x - 1]);
                float gy = gray[(y + 1) * w + x - 1] + 2 * gray[(y + 1) * w + x] + gray[(y + 1) * w + x + 1]
                           - (gray[(y - 1) * w + x - 1] + 2 * gray[(y - 1) * w + x] + gray[(y - 1) * w + x + 1]);

                double mag = Math.Sqrt(gx * gx + gy * gy);
                if (mag < 1.0) continue;
                double angle = Math.Atan2(gy, gx) * 180 / Math.PI; // [-180..180]
                // fold onto [-45..45] as deviation from the nearest of 0/90
                double dev = ((angle + 90) % 90 + 90) % 90;
                if (dev > 45) dev -= 90;
                if (Math.Abs(dev) > 15) continue; // verticals/horizontals vote for leveling
                // dev -15 maps to bin 0 and +15 to bin 300.
                int bin = (int)Math.Round((dev + 15) * 10);
                sum[bin] += mag * mag;
            }
        }

        var smooth = new double[binsCount];
        const int radius = 5;
        for (int i = 0; i < binsCount; i++)
        {
            for (int k = -radius; k <= radius; k++)
            {
                int j = i + k;
                if (j < 0 || j >= binsCount) continue;
                // Gaussian with sigma 2 bins (0.2°), cut at ±5 bins; end bins get fewer taps.
                smooth[i] += sum[j] * Math.Exp(-k * k / 8.0);
            }
        }

        int best = 0;
        for (int i = 1; i < binsCount; i++)
            if (smooth[i] > smooth[best])
                best = i;

        // sub-bin refinement
        double deg = best / 10.0 - 15;
        if (best > 0 && best < binsCount - 1)
        {
            double fm = smooth[best - 1];
            double f0 = smooth[best];
            double fp = smooth[best + 1];
            // Parabola through the peak and its neighbours. Values 2, 4, 3 shift the peak +0.167
            // bins, +0.017°.
            double denom = fm - 2 * f0 + fp;
            if (Math.Abs(denom) > 1e-12)
                deg += 0.5 * (fm - fp) / denom / 10.0;
        }

        return Math.Round(-deg, 2); // counter-rotate by the detected tilt
    }

    /// <summary>
    /// Click white balance: averages a 5×5 area around the clicked picture point, maps it back to camera RGB
    /// with the current multipliers removed, and returns Temp/Tint that make it neutral.
    /// </summary>
    public static (double Temp, double Tint)? PickWhiteBalance(RenderPipeline pipeline, RawImage raw, EditSettings s, double tx, double ty)
    {
        if (!raw.HasColorMatrix) return null;
        var geo = pipeline.CreateGeometry(raw, s, false);
        var (w, h, px) = pipeline.RenderAnalysis(raw, s, true, 768);

        // tx, ty are in the geometry's output space. tx 3000 of width 6000 at w 768 gives column
        // 384.
        int ax = (int)(tx / geo.Width * w);
        int ay = (int)(ty / geo.Height * h);
        double r = 0, g = 0, b = 0;
        int n = 0;
        for (int y = ay - 2; y <= ay + 2; y++)
        for (int x = ax - 2; x <= ax + 2; x++)
        {
            // Edge clicks average fewer than 25 pixels.
            if (x < 0 || y < 0 || x >= w || y >= h) continue;
            int i = y * w + x;
            r += px[i * 4];
            g += px[i * 4 + 1];
            b += px[i * 4 + 2];
            n++;
        }

        if (n == 0) return null;

        // Rendered Rec.2020 → camera RGB, then remove the current multipliers.
        var rendered = new Vec3(r / n, g / n, b / n);
        // RgbCam targets Rec.709 primaries; prefixing Rec709ToRec2020 matches the Rec.2020 render,
        // and the inverse returns camera RGB.
        var camToRec2020 = ColorMath.Rec709ToRec2020 * raw.RgbCam;
        var camera = camToRec2020.Inverse().Mul(rendered);

        var m = pipeline.ResolveWhiteBalance(raw, s.WhiteBalance);
        var unapplied = new Vec3(camera.X / m.X, camera.Y / m.Y, camera.Z / m.Z);
        if (unapplied.X <= 0 || unapplied.Y <= 0 || unapplied.Z <= 0) return null;

        // multipliers that make it neutral, normalized to G
        var desired = new Vec3(unapplied.Y / unapplied.X, 1, unapplied.Y / unapplied.Z);
        return ColorMath.CctFromMultipliers(raw.XyzToCam, desired);
    }
}
