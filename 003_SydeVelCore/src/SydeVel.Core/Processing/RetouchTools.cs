using SydeVel.Core.Raw;
using SydeVel.Core.Settings;

namespace SydeVel.Core.Processing;

/// <summary>
/// Spot-retouch helpers: automatic dust detection and source picking. Everything runs on the CPU over the
/// white-balanced sensor render (half size for Bayer sensors), so positions are sensor positions and no geometry,
/// tone or lens correction gets in the way. Dust only ever darkens, by a fraction of what lies behind it, so the
/// detector compares each pixel with the mean of a square ring around it ("relative darkening") and keeps the
/// blobs that are dark enough, clear of the ring's own texture, round and of the right size.
/// </summary>
public static class RetouchTools
{
    /// <summary>Luminance plane; Scale = plane pixels per sensor pixel.</summary>
    private sealed record Plane(int W, int H, float[] L, double Scale);

    /// <summary>
    /// One detector pass: smoothing radius, inner/outer half-width of the background ring, half-width of the local
    /// means the ring texture is measured against, base and largest darkening, half-maximum radius range (plane
    /// pixels) and spot radius per half-maximum radius.
    /// </summary>
    private sealed record Pass(string Name, int Smooth, int Inner, int Outer, int Local, double Threshold, double MaxDark,
                               double MinR, double MaxR, double Cover);

    // Sensor dust: small soft specks, a few percent deep, on the half-size render.
    private static readonly Pass Sensor = new("sensor", 1, 12, 24, 12, 0.02, 0.5, 1.5, 10, 2.2);

    // Lens dust: large faint discs, on the render reduced by LensStep more.
    private static readonly Pass LensDust = new("lens", 1, 22, 36, 10, 0.007, 0.2, 3.5, 18, 1.4);
    private const int LensStep = 4;

    /// <summary>Darkening map of a pass over a plane: ring mean, relative darkening and ring texture.</summary>
    private sealed record Field(Plane P, float[] Bg, float[] Dark, float[] Noise);

    private readonly record struct Blob(double X, double Y, double R, double Dark, double Noise, double Elong);

    /// <summary>
    /// Finds sensor dust (small dark soft specks) and, when asked, lens dust (large faint discs). Sensitivity
    /// 0..100 (50 = default) lowers the thresholds as it rises. Returns new automatic spots with sources chosen;
    /// places already covered by the settings' spots are skipped.
    /// </summary>
    public static List<RetouchSpot> DetectDust(RenderPipeline p, RawImage raw, EditSettings s, double sensitivity,
                                               int maxSpots = 60, bool includeSensor = true, bool includeLens = true)
    {
        var plane = Luminance(p, raw, s);
        double f = Factor(sensitivity);
        var found = new List<(Blob B, bool Lens, double Score)>();
        if (includeLens)
        {
            var fd = Analyse(Reduce(plane, LensStep), LensDust);
            found.AddRange(Find(fd, LensDust, f).Select(b => (b, true, Score(b, LensDust, f))));
        }

        if (includeSensor)
        {
            var fd = Analyse(plane, Sensor);
            found.AddRange(Find(fd, Sensor, f)
                .Where(b => !found.Any(l => Dist(b.X, b.Y, l.B.X, l.B.Y) < l.B.R * LensDust.Cover))
                .Select(b => (b, false, Score(b, Sensor, f))));
        }

        var spots = found
            .Where(c => !s.Retouch.Spots.Any(o => Dist(c.B.X / raw.Width, c.B.Y / raw.Width, o.X, o.Y * raw.Height / raw.Width) < o.Radius))
            .OrderByDescending(c => c.Score)
            .Take(maxSpots)
            .Select(c => new RetouchSpot
            {
                X = c.B.X / raw.Width, Y = c.B.Y / raw.Height, Radius = c.B.R * (c.Lens ? LensDust : Sensor).Cover / raw.Width,
                Auto = true, Lens = c.Lens,
            })
            .ToList();
        var all = s.Retouch.Spots.Concat(spots).ToList();
        foreach (var sp in spots)
        {
            PickSource(plane, raw, sp, all);
        }

        return spots;
    }

    /// <summary>
    /// Points the spot's source at a nearby patch whose surroundings match the spot's and whose inside is clean,
    /// not overlapping any of the other spots (default: the settings' spots).
    /// </summary>
    public static void FindSource(RenderPipeline p, RawImage raw, EditSettings s, RetouchSpot spot, IReadOnlyList<RetouchSpot>? others = null) =>
        PickSource(Luminance(p, raw, s), raw, spot, others ?? s.Retouch.Spots);

    /// <summary>The sensor-dust detector's measurements at a sensor pixel, as one line.</summary>
    public static string Diagnose(RenderPipeline p, RawImage raw, EditSettings s, double x, double y) =>
        Describe(Analyse(Luminance(p, raw, s), Sensor), Sensor, x, y);

    /// <summary>The lens-dust detector's measurements at a sensor pixel, as one line.</summary>
    public static string DiagnoseLens(RenderPipeline p, RawImage raw, EditSettings s, double x, double y) =>
        Describe(Analyse(Reduce(Luminance(p, raw, s), LensStep), LensDust), LensDust, x, y);

    // ------------------------------------------------------------------
    // Planes
    // ------------------------------------------------------------------

    private static Plane Luminance(RenderPipeline p, RawImage raw, EditSettings s)
    {
        var (w, h, px, scale) = p.RenderSensorRgb(raw, s);
        var l = new float[w * h];
        for (int i = 0; i < l.Length; i++) l[i] = Math.Max(px[i * 4] + px[i * 4 + 1] + px[i * 4 + 2], 0);
        return new Plane(w, h, l, scale);
    }

    /// <summary>Block mean over step×step pixels.</summary>
    private static Plane Reduce(Plane p, int step)
    {
        int w = p.W / step, h = p.H / step;
        var l = new float[w * h];
        for (int y = 0; y < h * step; y++)
            for (int x = 0; x < w * step; x++)
                l[y / step * w + x / step] += p.L[y * p.W + x] / (step * step);
        return new Plane(w, h, l, p.Scale / step);
    }

    // plane pixel centre <-> sensor pixel
    private static double ToSensor(double v, Plane p) => (v + 0.5) / p.Scale - 0.5;
    private static double ToPlane(double v, Plane p) => (v + 0.5) * p.Scale - 0.5;

    /// <summary>Sums over the (2r+1)² window around each pixel, clipped to the plane (rows, then running column sums).</summary>
    private static float[] BoxSum(float[] a, int w, int h, int r)
    {
        var tmp = new float[a.Length];
        var o = new float[a.Length];
        var pre = new double[w + 1];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++) pre[x + 1] = pre[x] + a[y * w + x];
            for (int x = 0; x < w; x++) tmp[y * w + x] = (float)(pre[Math.Min(x + r, w - 1) + 1] - pre[Math.Max(x - r, 0)]);
        }

        var acc = new double[w];
        for (int y = 0; y < Math.Min(r, h); y++)
            for (int x = 0; x < w; x++) acc[x] += tmp[y * w + x];
        for (int y = 0; y < h; y++)
        {
            if (y + r < h) for (int x = 0; x < w; x++) acc[x] += tmp[(y + r) * w + x];
            if (y - r > 0) for (int x = 0; x < w; x++) acc[x] -= tmp[(y - r - 1) * w + x];
            for (int x = 0; x < w; x++) o[y * w + x] = (float)acc[x];
        }

        return o;
    }

    private static int Count(int x, int y, int w, int h, int r) =>
        (Math.Min(x + r, w - 1) - Math.Max(x - r, 0) + 1) * (Math.Min(y + r, h - 1) - Math.Max(y - r, 0) + 1);

    /// <summary>Mean over the ring between the inner and outer windows.</summary>
    private static float[] RingMean(float[] a, int w, int h, int inner, int outer)
    {
        var si = BoxSum(a, w, h, inner);
        var so = BoxSum(a, w, h, outer);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                so[i] = (so[i] - si[i]) / Math.Max(Count(x, y, w, h, outer) - Count(x, y, w, h, inner), 1);
            }
        return so;
    }

    /// <summary>
    /// Extends the plane by m pixels on every side by point reflection (2·edge − mirror image), which continues
    /// gradients such as vignetting, so that background rings reaching over the border stay balanced.
    /// </summary>
    private static float[] Pad(float[] a, int w, int h, int m)
    {
        float Ext(int x, int y) =>
            x < 0 ? 2 * Ext(0, y) - Ext(Math.Min(-x, w - 1), y)
            : x >= w ? 2 * Ext(w - 1, y) - Ext(Math.Max(2 * w - 2 - x, 0), y)
            : y < 0 ? 2 * Ext(x, 0) - Ext(x, Math.Min(-y, h - 1))
            : y >= h ? 2 * Ext(x, h - 1) - Ext(x, Math.Max(2 * h - 2 - y, 0))
            : a[y * w + x];

        int pw = w + 2 * m;
        var o = new float[pw * (h + 2 * m)];
        for (int i = 0; i < o.Length; i++) o[i] = Math.Max(Ext(i % pw - m, i / pw - m), 0);
        return o;
    }

    /// <summary>
    /// Smooths the plane (two 3×3 box passes), then per pixel: ring mean (background), darkening 1 − L/background,
    /// and, relative to the background, the ring's RMS deviation from local means (texture plus noise, blind to
    /// smooth gradients). Works on the plane padded by two ring widths, so that the rings of all plane pixels and of
    /// their rings' pixels are whole.
    /// </summary>
    private static Field Analyse(Plane p, Pass q)
    {
        int m = 2 * q.Outer, w = p.W + 2 * m, h = p.H + 2 * m;
        var lm = Pad(p.L, p.W, p.H, m);
        for (int k = 0; k < 2; k++)
        {
            var sum = BoxSum(lm, w, h, q.Smooth);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++) sum[y * w + x] /= Count(x, y, w, h, q.Smooth);
            lm = sum;
        }

        var bg = RingMean(lm, w, h, q.Inner, q.Outer);
        var dev = BoxSum(lm, w, h, q.Local);
        var dark = new float[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                dark[i] = bg[i] > 1e-5f ? 1 - lm[i] / bg[i] : 0;
                dev[i] = lm[i] - dev[i] / Count(x, y, w, h, q.Local);
                dev[i] *= dev[i];
            }

        var noise = RingMean(dev, w, h, q.Inner, q.Outer);
        for (int i = 0; i < noise.Length; i++) noise[i] = bg[i] > 1e-5f ? MathF.Sqrt(Math.Max(noise[i], 0)) / bg[i] : 1;

        float[] Crop(float[] a)
        {
            var o = new float[p.W * p.H];
            for (int y = 0; y < p.H; y++) Array.Copy(a, (y + m) * w + m, o, y * p.W, p.W);
            return o;
        }

        return new Field(p, Crop(bg), Crop(dark), Crop(noise));
    }

    // ------------------------------------------------------------------
    // Blobs
    // ------------------------------------------------------------------

    private static double Factor(double sensitivity) => Math.Pow(2, (50 - Math.Clamp(sensitivity, 0, 100)) / 25);

    private static double Need(Blob b, Pass q, double f) => Math.Max(q.Threshold * f, (5 + f) * b.Noise);

    private static double Score(Blob b, Pass q, double f) => b.Dark / Need(b, q, f);

    private static double Dist(double ax, double ay, double bx, double by) => Math.Sqrt((ax - bx) * (ax - bx) + (ay - by) * (ay - by));

    /// <summary>Why a blob is not dust, or null when it is.</summary>
    private static string? Reject(Blob b, Pass q, double f) =>
        b.Dark < q.Threshold * f ? "too faint"
        : b.Dark > q.MaxDark ? "too dark"
        : b.Dark < Need(b, q, f) ? "ring too textured"
        : b.R < q.MinR ? "too small"
        : b.R > q.MaxR ? "too large"
        : b.Elong > 2 ? "elongated"
        : null;

    /// <summary>All blobs of the field that pass, positions and radii in sensor pixels.</summary>
    private static List<Blob> Find(Field fd, Pass q, double f)
    {
        var seen = new bool[fd.Dark.Length];
        var list = new List<Blob>();
        double lo = q.Threshold * f / 2;
        for (int i = 0; i < fd.Dark.Length; i++)
        {
            if (seen[i] || fd.Dark[i] < lo) continue;
            var b = Measure(fd, i, lo, seen);
            if (Reject(b, q, f) is null) list.Add(ToSensor(b, fd.P));
        }

        return list;
    }

    private static Blob ToSensor(Blob b, Plane p) => b with { X = ToSensor(b.X, p), Y = ToSensor(b.Y, p), R = b.R / p.Scale };

    /// <summary>
    /// Floods the connected region with darkening ≥ lo from the seed, then measures its core (the pixels at or
    /// above half the peak darkening): darkening-weighted centre, equivalent radius, elongation from its second
    /// moments, and the ring texture at the peak.
    /// </summary>
    private static Blob Measure(Field fd, int seed, double lo, bool[] seen)
    {
        int w = fd.P.W, h = fd.P.H;
        var region = new List<int>();
        var stack = new Stack<int>();
        stack.Push(seed);
        seen[seed] = true;
        while (stack.Count > 0)
        {
            int i = stack.Pop();
            region.Add(i);
            int x = i % w, y = i / w;
            foreach (var (nx, ny) in new[] { (x - 1, y), (x + 1, y), (x, y - 1), (x, y + 1) })
            {
                int j = ny * w + nx;
                if (nx < 0 || ny < 0 || nx >= w || ny >= h || seen[j] || fd.Dark[j] < lo) continue;
                seen[j] = true;
                stack.Push(j);
            }
        }

        int peak = region.MaxBy(i => fd.Dark[i]);
        double half = fd.Dark[peak] / 2, sw = 0, sx = 0, sy = 0, n = 0;
        var core = region.Where(i => fd.Dark[i] >= half).ToList();
        foreach (int i in core)
        {
            double wt = fd.Dark[i];
            sw += wt; sx += wt * (i % w); sy += wt * (i / w); n++;
        }

        double cx = sx / sw, cy = sy / sw, xx = 0, yy = 0, xy = 0;
        foreach (int i in core)
        {
            double dx = i % w - cx, dy = i / w - cy;
            xx += dx * dx; yy += dy * dy; xy += dx * dy;
        }

        double tr = (xx + yy) / n, det = (xx * yy - xy * xy) / (n * n);
        double disc = Math.Sqrt(Math.Max(tr * tr / 4 - det, 0));
        double elong = Math.Sqrt((tr / 2 + disc + 1.0 / 12) / Math.Max(tr / 2 - disc + 1.0 / 12, 1e-9));
        return new Blob(cx, cy, Math.Sqrt(n / Math.PI), fd.Dark[peak], fd.Noise[peak], elong);
    }

    /// <summary>The measurements (at sensitivity 50) of the blob at, or within a few pixels of, a sensor position.</summary>
    private static string Describe(Field fd, Pass q, double sx, double sy)
    {
        var p = fd.P;
        int px = (int)Math.Round(ToPlane(sx, p)), py = (int)Math.Round(ToPlane(sy, p));
        int best = Math.Clamp(py, 0, p.H - 1) * p.W + Math.Clamp(px, 0, p.W - 1);
        for (int y = Math.Max(py - 3, 0); y <= Math.Min(py + 3, p.H - 1); y++)
            for (int x = Math.Max(px - 3, 0); x <= Math.Min(px + 3, p.W - 1); x++)
                if (fd.Dark[y * p.W + x] > fd.Dark[best]) best = y * p.W + x;

        string head = $"{q.Name} at {sx:0},{sy:0}: ring mean {fd.Bg[best]:0.0000}, ";
        if (fd.Dark[best] < q.Threshold / 2)
            return head + $"darkening {fd.Dark[best]:P2}, ring texture {fd.Noise[best]:P2} -> no spot (too faint)";
        var b = Measure(fd, best, q.Threshold / 2, new bool[fd.Dark.Length]);
        return head + $"peak darkening {b.Dark:P2}, ring texture {b.Noise:P2}, needs {Need(b, q, 1):P2} (at most {q.MaxDark:P0}), "
               + $"core r {b.R / p.Scale:0.0}px (allowed {q.MinR / p.Scale:0}-{q.MaxR / p.Scale:0}), elongation {b.Elong:0.00} -> "
               + (Reject(b, q, 1) is string why ? "no spot (" + why + ")" : "spot");
    }

    // ------------------------------------------------------------------
    // Source
    // ------------------------------------------------------------------

    /// <summary>
    /// Tries source centres on rings 2.4-6 radii away in 16 directions. Cost: the squared log difference between
    /// the spot's surroundings (1.1-1.8 radii) and the candidate's at the same offsets, plus the candidate's inside
    /// against the mean of the spot's surroundings (a clean patch is flat there). Nearest wins ties.
    /// </summary>
    private static void PickSource(Plane p, RawImage raw, RetouchSpot spot, IEnumerable<RetouchSpot> others)
    {
        double cx = ToPlane(spot.X * raw.Width, p), cy = ToPlane(spot.Y * raw.Height, p);
        double r = Math.Max(spot.Radius * raw.Width * p.Scale, 1.5);
        double step = Math.Max(1, r / 6);
        float Log(double x, double y) =>
            MathF.Log(Math.Max(p.L[Math.Clamp((int)Math.Round(y), 0, p.H - 1) * p.W + Math.Clamp((int)Math.Round(x), 0, p.W - 1)], 1e-6f));

        var ring = new List<(double X, double Y)>();
        var inside = new List<(double X, double Y)>();
        for (double dy = -1.8 * r; dy <= 1.8 * r; dy += step)
            for (double dx = -1.8 * r; dx <= 1.8 * r; dx += step)
            {
                double d = Math.Sqrt(dx * dx + dy * dy);
                if (d <= r) inside.Add((dx, dy));
                else if (d > 1.1 * r && d <= 1.8 * r) ring.Add((dx, dy));
            }

        double mean = ring.Average(o => Log(cx + o.X, cy + o.Y));
        var rest = others.Where(o => !ReferenceEquals(o, spot)).ToList();
        double bestCost = double.MaxValue, bx = Math.Clamp(cx + 2.5 * r, 0, p.W - 1), by = cy;
        foreach (double dist in new[] { 2.4, 3.2, 4.2, 6.0 })
            for (int a = 0; a < 16; a++)
            {
                double sx = cx + dist * r * Math.Cos(a * Math.PI / 8), sy = cy + dist * r * Math.Sin(a * Math.PI / 8);
                if (sx < r || sy < r || sx > p.W - 1 - r || sy > p.H - 1 - r) continue;
                double nx = ToSensor(sx, p), ny = ToSensor(sy, p);
                if (rest.Any(o => Dist(nx, ny, o.X * raw.Width, o.Y * raw.Height) < (r / p.Scale + o.Radius * raw.Width) * 1.1)) continue;
                double cost = ring.Sum(o => Sq(Log(sx + o.X, sy + o.Y) - Log(cx + o.X, cy + o.Y))) / ring.Count
                              + inside.Sum(o => Sq(Log(sx + o.X, sy + o.Y) - mean)) / inside.Count;
                if (cost < bestCost * 0.98)
                {
                    bestCost = cost;
                    bx = sx;
                    by = sy;
                }
            }

        spot.SourceX = ToSensor(bx, p) / raw.Width;
        spot.SourceY = ToSensor(by, p) / raw.Height;
    }

    private static double Sq(double v) => v * v;
}
