/*
 * Turns a set of overlapping raw frames into one stitched linear RGBA image. Stitch develops each
 * raw into a LinearFrame, passes the list to StitchFrames, and wraps the returned pixels in a new
 * RawImage whose metadata and colour matrices come from the reference frame index that
 * StitchFrames hands back. StitchFrames runs its stages in a fixed order: coarse feature matching,
 * greedy rotation chaining, BundleAdjust, WaveCorrection, projection choice and canvas sizing,
 * optional GainCompensation, two-band blending and optional auto-crop. The rotation dictionary R
 * and the focal array are shared state: each stage reads them after the earlier stages have
 * rewritten them in place.
 */
using SydeVel.Core.Color;
using SydeVel.Core.Processing;
using SydeVel.Core.Raw;
using SydeVel.Core.Settings;
using OpenCvSharp;

namespace SydeVel.Core.Merge;

/// <summary>Stitches bracketed or hand-held frames into a panorama. Every frame is rendered to a
/// linear camera-RGB image of its own, feature matches give both the camera-to-camera rotations
/// and the connectivity graph, concatenating rotations places each frame, a Levenberg-Marquardt
/// pass then jointly refines the rotations and the focal length against ray-direction error,
/// gains equalise exposure, the projection is spherical / cylindrical / planar depending on how
/// wide the coverage is, and the result is blended in two bands with feathered weights.</summary>
public static class Panorama
{
    /// <summary>
    /// 0.004 is a distance between unit ray vectors, which for small angles is about 0.004 rad,
    /// roughly 13.75 arcmin; squared errors up to 1.6e-5 stay quadratic and larger ones grow only
    /// linearly.
    /// </summary>
    private const double HuberDelta2 = 0.004 * 0.004;   // quadratic / linear switch on squared error

    public static (RawImage result, string log) Stitch(RenderPipeline p, IReadOnlyList<RawImage> raws, EditSettings settings, PanoramaOptions o,
                                                       IProgress<string>? progress = null)
    {
        // Matching needs at least one pair, so a single frame is rejected before any developing
        // work is done.
        if (raws.Count < 2) throw new ArgumentException("At least two frames are needed");
        var frames = new List<LinearFrame>();
        for (int i = 0; i < raws.Count; i++)
        {
            progress?.Report($"Developing frame {i + 1}/{raws.Count}");
            // geo.FocalPx becomes the initial pinhole focal length in pixels that every later Ray
            // call and projection relies on.
            var (w, h, rgb, geo) = p.RenderLinearFrame(raws[i], settings, o.LensCorrection);
            frames.Add(new LinearFrame { Width = w, Height = h, Rgba = rgb, FocalPx = geo.FocalPx,
                Exposure = MergeUtil.Exposure(raws[i].Metadata), Metadata = raws[i].Metadata, Source = raws[i],
                Name = Path.GetFileName(raws[i].Path) });
        }
        // refIdx is the root frame chosen in StitchFrames, the one with the most inlier matches,
        // so the output inherits its path, white balance and camera matrices.
        var (pw, ph, pix, log, refIdx) = StitchFrames(frames, o, progress);
        var refRaw = frames[refIdx].Source;
        var md = refRaw.Metadata;
        // Shooting fields are copied from the reference frame, FocalLength is zeroed and
        // Description records how many frames were given.
        var meta = new RawMetadata { Make = md.Make, Model = md.Model, Lens = md.Lens, LensMake = md.LensMake,
            Iso = md.Iso, Shutter = md.Shutter, Aperture = md.Aperture, FocalLength = 0, Timestamp = md.Timestamp,
            Artist = md.Artist, Latitude = md.Latitude, Longitude = md.Longitude, Altitude = md.Altitude,
            Description = $"Panorama of {frames.Count} frames" };
        // The pixels are already linear and normalised, hence Black of zero, White of 1, IsBayer
        // false and IsHdr true; the multipliers and matrices are carried over unchanged from the
        // reference raw.
        var src = new RawImage
        {
            Path = refRaw.Path, Width = pw, Height = ph, IsBayer = false, RgbaHalf = pix, IsHdr = true,
            LensCorrected = true, Black = new float[4], White = 1f, CameraMultipliers = refRaw.CameraMultipliers,
            DaylightMultipliers = refRaw.DaylightMultipliers, RgbCam = refRaw.RgbCam, XyzToCam = refRaw.XyzToCam,
            Metadata = meta
        };
        return (src, log);
    }

    /// <summary>Stitches already developed linear frames. The frames must share an exposure (or come
    /// with correct Exposure values) and overlap with their neighbours.</summary>
    public static (int width, int height, Half[] rgba, string log, int refIdx) StitchFrames(IReadOnlyList<LinearFrame> frames, PanoramaOptions o,
                                                              IProgress<string>? progress = null)
    {
        int n = frames.Count;
        var log = new List<string>();

        // feature matching on coarse grayscale
        var small = new (int w, int h, float[] rgb, float[] cov, int step)[n];
        var feats = new MergeUtil.Features[n];
        for (int i = 0; i < n; i++)
        {
            progress?.Report($"Finding features {i + 1}/{n}");
            // Keeps the longer side near 1600 px or less: a 6000x4000 frame gives 6000/1600 = 3 by
            // integer division, so 2000x1333; frames under 3200 px get step 1, and Max stops a
            // zero step for frames under 1600 px.
            int step = Math.Max(1, Math.Max(frames[i].Width, frames[i].Height) / 1600);
            var d = MergeUtil.Downsample(frames[i], step);
            small[i] = (d.w, d.h, d.rgb, d.alpha, step);
            var (lo, hi) = MergeUtil.LogRange(d.rgb, d.alpha, 1.0);
            // The 8-bit image is built from the downsampled pixels with the lo/hi range from
            // LogRange and is disposed at the end of each iteration by the using declaration.
            using var g8 = MergeUtil.ToGray8(d.rgb, d.alpha, d.w, d.h, 1.0, lo, hi);
            feats[i] = MergeUtil.Detect(g8, 5000);
        }

        // pairwise homographies: connectivity graph and overlap weights
        var pairs = new List<Pair>();
        // Symmetric table of inlier counts; zero means the pair was rejected. It drives both root
        // selection and the order in which frames are chained.
        var weight = new int[n, n];
        for (int i = 0; i < n; i++)
        {
            for (int j = i + 1; j < n; j++)
            {
                progress?.Report($"Matching {i + 1}-{j + 1}");
                var (m1, m2) = MergeUtil.Match(feats[i], feats[j], 0.7);
                var hr = MergeUtil.Homography(m1, m2, 3, 20);
                // A null result means no homography was found, and the pair is dropped from the
                // graph.
                if (hr == null) continue;
                int inl = hr.Value.inliers.Count(x => x);
                // A pair must keep at least 8 inliers plus 30% of its matches: with 200 matches,
                // 68 inliers pass and 67 do not.
                if (inl < 8 + 0.30 * m1.Length) continue;
                // full-resolution pixel coordinates at inliers only
                var pr = new Pair { I = i, J = j };
                int stepI = small[i].step, stepJ = small[j].step;
                var idx = Enumerable.Range(0, m1.Length).Where(t => hr.Value.inliers[t]).ToList();
                // Thins inliers to about 150 correspondences per pair, which bounds the bundle
                // adjustment cost: 600 inliers give stride 4 and 150 points, while 149 inliers
                // keep stride 1.
                int stride = Math.Max(1, idx.Count / 150);
                for (int t = 0; t < idx.Count; t += stride)
                {
                    var a = m1[idx[t]];
                    var b = m2[idx[t]];
                    // Maps a downsampled pixel index to the centre of its block in full
                    // resolution: x = 10 at step 3 becomes (10.5)*3 = 31.5.
                    pr.Pts.Add(((a.X + 0.5) * stepI, (a.Y + 0.5) * stepI, (b.X + 0.5) * stepJ, (b.Y + 0.5) * stepJ));
                }
                pairs.Add(pr);
                weight[i, j] = weight[j, i] = inl;
            }
        }
        // Features are only needed for matching; correspondences already live in pr.Pts as plain
        // coordinates.
        foreach (var f in feats) f.Dispose();
        if (pairs.Count == 0) throw new InvalidOperationException("No overlapping frames found: the frames need roughly 20-50 % overlap.");

        // chain outward from the most connected frame
        int root = Enumerable.Range(0, n).OrderByDescending(i => Enumerable.Range(0, n).Sum(j => weight[i, j])).First();
        var rot = new Mat3?[n];
        rot[root] = Mat3.Identity;
        var focal = frames.Select(f => f.FocalPx).ToArray();
        // Greedy growth much like a maximum spanning tree: each pass places one new frame through
        // the strongest pair that has exactly one placed end, and the loop stops once no such pair
        // exists, leaving frames in other components null.
        for (bool progressed = true; progressed;)
        {
            progressed = false;
            Pair? best = null;
            int bestW = 0;
            foreach (var pr in pairs)
            {
                // Skips pairs whose ends are both placed or both unplaced; only a pair with
                // exactly one placed frame can place a new one.
                if ((rot[pr.I] != null) == (rot[pr.J] != null)) continue;
                if (weight[pr.I, pr.J] <= bestW) continue;
                bestW = weight[pr.I, pr.J]; best = pr;
            }
            if (best == null) break;
            bool haveI = rot[best.I] != null;
            var ra = best.Pts.Select(q => Ray(q.ax, q.ay, frames[best.I], focal[best.I])).ToList();
            var rb = best.Pts.Select(q => Ray(q.bx, q.by, frames[best.J], focal[best.J])).ToList();
            if (haveI) rot[best.J] = Kabsch(ra, rb) * rot[best.I]!.Value;
            else rot[best.I] = Kabsch(rb, ra) * rot[best.J]!.Value;
            progressed = true;
        }
        var used = Enumerable.Range(0, n).Where(i => rot[i] != null).ToList();
        if (used.Count < n) log.Add($"{n - used.Count} frame(s) could not be connected and were skipped: " +
                                    string.Join(", ", Enumerable.Range(0, n).Where(i => rot[i] == null).Select(i => frames[i].Name)));
        // Fewer than two connected frames cannot form a panorama, even when individual pairs
        // matched.
        if (used.Count < 2) throw new InvalidOperationException("Not enough connected frames.");

        // ---------- joint refinement ----------
        progress?.Report("Bundle adjustment");
        // R holds only placed frames, and the pairs passed to BundleAdjust are filtered to those
        // whose two ends are both in R; BundleAdjust rewrites R in place.
        var R = used.ToDictionary(i => i, i => rot[i]!.Value);
        double focalScale = BundleAdjust(frames, pairs.Where(pr => R.ContainsKey(pr.I) && R.ContainsKey(pr.J)).ToList(), R, focal, root, out double rms);
        // The single refined focal scale is applied to every frame's focal length, connected or
        // not.
        for (int i = 0; i < n; i++) focal[i] *= focalScale;
        // rms is in radians and is logged in arcminutes: 0.001 rad shows as 3.4 arcmin.
        log.Add($"aligned {used.Count} frames, rms {rms * 180 / Math.PI * 60:0.0} arcmin, focal x{focalScale:0.000}");

        // remove any residual wave
        var waveR = WaveCorrection(R, used);
        // With camera-to-world being R transposed, right-multiplying by waveR transposed turns
        // every world ray w into waveR*w, so the whole scene is rotated by the same correction and
        // relative alignment is unchanged.
        foreach (int i in used) R[i] = R[i] * waveR.Transpose();

        // ---------- canvas coverage ----------
        var proj = ChooseProjection(o.Projection, frames, R, focal, used);
        double minU = double.MaxValue, maxU = double.MinValue, minV = double.MaxValue, maxV = double.MinValue;
        var bbox = new Dictionary<int, (double, double, double, double)>();
        foreach (int i in used)
        {
            double a0 = double.MaxValue, a1 = double.MinValue, b0 = double.MaxValue, b1 = double.MinValue;
            // Border yields 49 samples on each of the four edges; projecting the outline gives
            // each frame's extent in projection units, and the union of these extents gives the
            // canvas.
            foreach (var (bx, by) in Border(frames[i].Width, frames[i].Height, 48))
            {
                var ray = (R[i].Transpose()).Mul(Ray(bx, by, frames[i], focal[i]));
                var (uu, vv) = Project(proj, ray);
                a0 = Math.Min(a0, uu); a1 = Math.Max(a1, uu); b0 = Math.Min(b0, vv); b1 = Math.Max(b1, vv);
            }
            bbox[i] = (a0, a1, b0, b1);
            minU = Math.Min(minU, a0); maxU = Math.Max(maxU, a1); minV = Math.Min(minV, b0); maxV = Math.Max(maxV, b1);
        }
        // choose output scale: roughly the source resolution, within budget
        double scale = focal.Where((_, i) => R.ContainsKey(i)).OrderBy(x => x).ElementAt(used.Count / 2);
        double W0 = (maxU - minU) * scale, H0 = (maxV - minV) * scale;
        // Caps the longest side at 16000 px and the area at MaxMegapixels, and never upsamples: W0
        // = 30000, H0 = 6000 and 100 MP give min(0.533, 0.745) = 0.533.
        double budget = Math.Min(1.0, Math.Min(16000.0 / Math.Max(W0, H0), Math.Sqrt(o.MaxMegapixels * 1e6 / (W0 * H0))));
        scale *= budget;
        int W = Math.Max(1, (int)Math.Ceiling((maxU - minU) * scale)), H = Math.Max(1, (int)Math.Ceiling((maxV - minV) * scale));
        log.Add($"projection {proj}, {W}x{H} px" + (budget < 1 ? $" (scaled to {budget * 100:0}%)" : ""));

        // Gain 1 on all channels leaves frames untouched when compensation is off.
        var gains = used.ToDictionary(i => i, _ => new double[] { 1, 1, 1 });
        if (o.ExposureCompensation && used.Count > 1)
        {
            progress?.Report("Exposure compensation");
            gains = GainCompensation(frames, small, R, focal, used);
            // Logs each frame's mean channel gain in stops: a mean of 2 prints +1.00EV.
            log.Add("gains: " + string.Join(" ", used.Select(i => $"{Math.Log2((gains[i][0] + gains[i][1] + gains[i][2]) / 3):+0.00;-0.00}EV")));
        }

        // low-pass copies for smooth band blending (at 1/4 scale)
        var lowBand = new Dictionary<int, (int w, int h, float[] rgb)>();
        foreach (int i in used)
        {
            var d = MergeUtil.Downsample(frames[i], 4);
            // A 1/4 downsample blurred by three passes of a radius-2 box filter is each frame's
            // low band; the high band is the full sample minus this.
            lowBand[i] = (d.w, d.h, BlurRgb(d.rgb, d.w, d.h, 2, 3));
        }

        // ---------- blend ----------
        progress?.Report("Blending");
        var outp = new Half[W * H * 4];
        // cover marks canvas pixels that received any frame, and auto-crop reads it.
        var cover = new byte[W * H];
        // per-row list of contributing frames
        var bb = used.Select(i => (i, (bbox[i].Item1 - minU) * scale - 1, (bbox[i].Item2 - minU) * scale + 1,
                                       (bbox[i].Item3 - minV) * scale - 1, (bbox[i].Item4 - minV) * scale + 1)).ToList();
        // Each row writes only its own pixels of outp and cover, so rows run in parallel without
        // locking.
        Parallel.For(0, H, y =>
        {
            var row = bb.Where(b => y >= b.Item4 && y <= b.Item5).ToList();
            double vv = (y + 0.5) / scale + minV;
            for (int x = 0; x < W; x++)
            {
                double uu = (x + 0.5) / scale + minU;
                // Turns the pixel's projection coordinates into a world direction; only its
                // direction is used, so non-unit vectors are fine.
                var w = Unproject(proj, uu, vv);
                double lowR = 0, lowG = 0, lowB = 0, lowW = 0, highR = 0, highG = 0, highB = 0, highW = 0;
                foreach (var (i, x0, x1, y0, y1) in row)
                {
                    if (x < x0 || x > x1) continue;
                    var f = frames[i];
                    var c = R[i].Mul(w);   // world -> camera
                    // Directions behind or level with the camera cannot project into the frame.
                    if (c.Z <= 1e-6) continue;
                    // Inverse of Ray: perspective division plus the image centre gives the frame
                    // pixel position.
                    double fx = c.X / c.Z * focal[i] + f.Width / 2.0;
                    double fy = c.Y / c.Z * focal[i] + f.Height / 2.0;
                    if (fx < 0.5 || fy < 0.5 || fx > f.Width - 0.5 || fy > f.Height - 0.5) continue;
                    // Rejects positions whose bilinear alpha is below 0.99, such as uncovered
                    // edges of a lens-corrected frame.
                    if (!SampleHalf(f, fx, fy, out double r, out double g, out double b)) continue;   // off-FOV
                    var lb = lowBand[i];
                    SampleRgb(lb.rgb, lb.w, lb.h, fx / 4, fy / 4, out double lr, out double lg, out double lb2);
                    // feather weight: linear for the low band, sharp for the high band
                    double dx = Math.Min(fx, f.Width - fx) / (f.Width / 2.0), dy = Math.Min(fy, f.Height - fy) / (f.Height / 2.0);
                    // The added 1e-6 keeps every accepted sample's weight positive, so a pixel
                    // with lowW > 0 also has highW > 0 and the divisions below are defined.
                    double wt = Math.Clamp(dx, 0, 1) * Math.Clamp(dy, 0, 1) + 1e-6;
                    // Raising to the 8th power makes detail come almost entirely from the most
                    // central frame: weights 0.5 and 0.8 become 0.0039 and 0.168, about 43 to 1,
                    // while the low band still blends smoothly.
                    double wh = Math.Pow(wt, 8);
                    var gn = gains[i];
                    // gains apply to both bands
                    lowR += wt * gn[0] * lr; lowG += wt * gn[1] * lg; lowB += wt * gn[2] * lb2; lowW += wt;
                    // The high band is detail left after removing the low band, so it can be
                    // negative.
                    highR += wh * gn[0] * (r - lr); highG += wh * gn[1] * (g - lg); highB += wh * gn[2] * (b - lb2); highW += wh;
                }
                int at = (y * W + x) * 4;
                // Pixels no frame reached get alpha 0 and cover stays 0, so auto-crop treats them
                // as empty.
                if (lowW <= 0) { outp[at + 3] = (Half)0f; continue; }
                // Normalised low plus high band, clamped at zero because detail subtraction can
                // undershoot.
                outp[at + 0] = (Half)Math.Max(lowR / lowW + highR / highW, 0);
                outp[at + 1] = (Half)Math.Max(lowG / lowW + highG / highW, 0);
                outp[at + 2] = (Half)Math.Max(lowB / lowW + highB / highW, 0);
                outp[at + 3] = (Half)1f;
                cover[y * W + x] = 1;
            }
        });

        // ---------- auto-crop to the largest covered rectangle ----------
        if (o.AutoCrop)
        {
            // Searches on a 4-pixel cell grid to keep the rectangle search cheap on large
            // canvases.
            var (cx, cy, cw, ch) = LargestRectangle(cover, W, H, 4);
            // Crops only when the rectangle is larger than 1/8 of the canvas in both directions
            // and actually smaller in at least one of them.
            if (cw > W / 8 && ch > H / 8 && (cw < W || ch < H))
            {
                var crop = new Half[cw * ch * 4];
                for (int y = 0; y < ch; y++) Array.Copy(outp, ((cy + y) * W + cx) * 4, crop, y * cw * 4, cw * 4);
                log.Add($"auto crop {cw}x{ch}");
                outp = crop; W = cw; H = ch;
            }
        }
        // Returns root so Stitch can take metadata from the frame that anchored the alignment.
        return (W, H, outp, string.Join("\n", log), root);
    }

    // ---------- geometry ----------
    static Vec3 Ray(double x, double y, LinearFrame f, double focal)
    {
        // Offsets from the image centre divided by focal, normalised to a unit vector: the centre
        // gives (0,0,1) and a pixel one focal length right of it gives (0.707, 0, 0.707), a 45
        // degree ray.
        double u = (x - f.Width / 2.0) / focal, v = (y - f.Height / 2.0) / focal;
        double n = Math.Sqrt(u * u + v * v + 1);
        return new Vec3(u / n, v / n, 1 / n);
    }

    /// <summary>
    /// Yields 4(n+1) points, inset half a pixel on the fixed coordinate; corners appear more than
    /// once, which does not matter for min/max bounds.
    /// </summary>
    static IEnumerable<(double, double)> Border(int w, int h, int n)
    {
        for (int k = 0; k <= n; k++)
        {
            double t = (double)k / n;
            yield return (t * w, 0.5); yield return (t * w, h - 0.5);
            yield return (0.5, t * h); yield return (w - 0.5, t * h);
        }
    }

    /// <summary>Standard Kabsch alignment: returns the rotation R minimising sum |Ra-b|².</summary>
    internal static Mat3 Kabsch(List<Vec3> a, List<Vec3> b)
    {
        // Accumulates the 3x3 cross-covariance sum of a times b transposed; the two lists must be
        // the same length and paired by index.
        var c = new double[3, 3];
        for (int k = 0; k < a.Count; k++)
        {
            double[] u = { a[k].X, a[k].Y, a[k].Z }, v = { b[k].X, b[k].Y, b[k].Z };
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) c[i, j] += u[i] * v[j];
        }
        using var m = new Mat(3, 3, MatType.CV_64FC1);
        for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) m.Set(i, j, c[i, j]);
        using var s = new Mat(); using var u2 = new Mat(); using var vt = new Mat();
        // From c = U S Vt, the rotation V U transposed maximises alignment; if its determinant is
        // negative it is a reflection, so the last singular direction is flipped.
        Cv2.SVDecomp(m, s, u2, vt, SVD.Flags.None);
        var U = ToMat3(u2);
        var V = ToMat3(vt).Transpose();
        var r = V * U.Transpose();
        if (r.Determinant < 0) r = V * Mat3.Diagonal(1, 1, -1) * U.Transpose();
        return r;
    }

    /// <summary>
    /// Reads an OpenCV 3x3 double matrix row by row into Mat3.
    /// </summary>
    private static Mat3 ToMat3(Mat m) => new(m.At<double>(0, 0), m.At<double>(0, 1), m.At<double>(0, 2),
        m.At<double>(1, 0), m.At<double>(1, 1), m.At<double>(1, 2), m.At<double>(2, 0), m.At<double>(2, 1), m.At<double>(2, 2));

    /// <summary>Rodrigues: rotation vector to matrix.</summary>
    private static Mat3 Exp(double x, double y, double z)
    {
        // The vector length t is the rotation angle and its direction the axis; very small vectors
        // return identity to avoid dividing by zero.
        double t = Math.Sqrt(x * x + y * y + z * z);
        if (t < 1e-12) return Mat3.Identity;
        double ax = x / t, ay = y / t, az = z / t, c = Math.Cos(t), s = Math.Sin(t), o = 1 - c;
        return new Mat3(c + ax * ax * o, ax * ay * o - az * s, ax * az * o + ay * s,
            ay * ax * o + az * s, c + ay * ay * o, ay * az * o - ax * s,
            az * ax * o - ay * s, az * ay * o + ax * s, c + az * az * o);
    }

    private sealed class Pair { public int I, J; public List<(double ax, double ay, double bx, double by)> Pts = new(); }

    /// <summary>Levenberg-Marquardt bundle adjustment: per-frame rotation deviation (root frame
    /// fixed) and one shared log-focal scale, driven by ray-direction error. Returns the focal
    /// scale and the rms error in radians.</summary>
    private static double BundleAdjust(IReadOnlyList<LinearFrame> frames, List<Pair> pairs, Dictionary<int, Mat3> R, double[] focal, int root, out double rms)
    {
        // parameter layout: [0..3)*count rotation deviations for each used frame (root excluded),
        // then 1 global log-focal.
        var used = R.Keys.Where(i => i != root).OrderBy(i => i).ToList();
        // Maps each non-root frame to the first of its three parameter columns: non-root frames
        // {0,2,3} get columns 0, 3 and 6, npar is 10 and column 9 holds the log focal.
        var col = used.Select((id, k) => (id, k)).ToDictionary(t => t.id, t => t.k * 3);
        int npar = used.Count * 3 + 1;
        // Rotation parameters only, length npar-1; the log focal is kept separately in lf0, while
        // the solved step d has all npar entries.
        double[] par() => new double[npar - 1];
        double lf0 = 0; // focal deviation
        // Snapshot of the starting rotations; parameters always describe a deviation Exp(theta)
        // left-multiplied onto this base, never onto updated rotations.
        var baseR = R.ToDictionary(kv => kv.Key, kv => kv.Value);

        Mat3 curR(int i, double[] th) => i == root ? baseR[i] : Exp(th[col[i]], th[col[i] + 1], th[col[i] + 2]) * baseR[i];
        Vec3 ray(int i, double x, double y, double[] th, double lf)
        {
            // One shared log scale applies to every focal length: lf = 0.1 scales all of them by
            // exp(0.1) = 1.105.
            var r = Ray(x, y, frames[i], focal[i] * Math.Exp(lf));
            return curR(i, th).Transpose().Mul(r);
        }
        // Robust total cost: sum of Huber-weighted squared distances between the two world rays of
        // each correspondence.
        double cost(double[] th, double lf)
        {
            double c = 0;
            foreach (var pr in pairs)
            {
                foreach (var q in pr.Pts)
                {
                    var wi = ray(pr.I, q.ax, q.ay, th, lf);
                    var wj = ray(pr.J, q.bx, q.by, th, lf);
                    double dx = wi.X - wj.X, dy = wi.Y - wj.Y, dz = wi.Z - wj.Z;
                    double e2 = dx * dx + dy * dy + dz * dz;
                    c += Huber(e2);
                }
            }
            return c;
        }

        double[] theta = par();
        double lam = 1e-3;
        double cur = cost(theta, lf0);
        for (int iter = 0; iter < 40; iter++)
        {
            // numeric Jacobians with step 1e-6
            const double ds = 1e-6;
            var JtJ = new double[npar, npar];
            var Jtr = new double[npar];
            foreach (var pr in pairs)
            {
                var cols = new List<int>();
                if (pr.I != root) { cols.Add(col[pr.I]); cols.Add(col[pr.I] + 1); cols.Add(col[pr.I] + 2); }
                if (pr.J != root) { cols.Add(col[pr.J]); cols.Add(col[pr.J] + 1); cols.Add(col[pr.J] + 2); }
                cols.Add(npar - 1);
                foreach (var q in pr.Pts)
                {
                    var wi = ray(pr.I, q.ax, q.ay, theta, lf0);
                    var wj = ray(pr.J, q.bx, q.by, theta, lf0);
                    var res = new double[] { wi.X - wj.X, wi.Y - wj.Y, wi.Z - wj.Z };
                    // Iteratively reweighted least squares: weight 1 inside the threshold and
                    // delta/|e| outside, so an error of 0.008, twice delta, gets weight 0.5.
                    double wgt = HuberWeight(res[0] * res[0] + res[1] * res[1] + res[2] * res[2]);
                    var jac = new double[cols.Count][];
                    for (int c = 0; c < cols.Count; c++)
                    {
                        var p2 = (double[])theta.Clone(); double lf2 = lf0;
                        int cc = cols[c];
                        if (cc == npar - 1) lf2 = lf0 + ds; else p2[cc] += ds;
                        var wi2 = ray(pr.I, q.ax, q.ay, p2, lf2);
                        var wj2 = ray(pr.J, q.bx, q.by, p2, lf2);
                        jac[c] = new[] { (wi2.X - wj2.X - res[0]) / ds, (wi2.Y - wj2.Y - res[1]) / ds, (wi2.Z - wj2.Z - res[2]) / ds };
                    }
                    for (int a = 0; a < cols.Count; a++)
                    {
                        // Accumulates the weighted Gauss-Newton normal equations, J transposed
                        // times W times r and J transposed times W times J.
                        for (int i2 = 0; i2 < 3; i2++) Jtr[cols[a]] += wgt * jac[a][i2] * res[i2];
                        for (int b = 0; b < cols.Count; b++)
                        {
                            double s = 0;
                            for (int i2 = 0; i2 < 3; i2++) s += jac[a][i2] * jac[b][i2];
                            JtJ[cols[a], cols[b]] += wgt * s;
                        }
                    }
                }
            }
            bool improved = false;
            for (int guard = 0; guard < 8 && !improved; guard++)
            {
                var A = (double[,])JtJ.Clone();
                // Marquardt damping scales each diagonal entry; the 1e-12 keeps a diagonal nonzero
                // for a parameter with no curvature.
                for (int i = 0; i < npar; i++) A[i, i] += lam * (JtJ[i, i] + 1e-12);
                var d = Solve(A, Jtr.Select(v => -v).ToArray());
                if (d == null) { lam *= 10; continue; }
                var th2 = theta.Select((v, k) => v + d[k]).ToArray();
                double lf2 = lf0 + d[npar - 1];
                // Limits the focal scale to exp(-0.4) = 0.670 through exp(0.4) = 1.492.
                lf2 = Math.Clamp(lf2, -0.4, 0.4);
                double c2 = cost(th2, lf2);
                // A step is kept only if the robust cost drops; success divides lambda by 4 with a
                // 1e-9 floor, failure multiplies it by 8, and after eight failed tries the outer
                // loop stops.
                if (c2 < cur)
                {
                    bool tiny = cur - c2 < 1e-10 * Math.Max(cur, 1e-20);
                    theta = th2; lf0 = lf2; cur = c2; lam = Math.Max(lam / 4, 1e-9);
                    improved = true;
                    // A relative gain below 1e-10 sets iter past the 40-iteration limit, ending
                    // the loop after this accepted step.
                    if (tiny) iter = 1000;
                }
                else lam *= 8;
            }
            if (!improved) break;
        }
        // Writes the refined rotations back into the caller's R; the root keeps its base rotation.
        foreach (int i in used)
            R[i] = Exp(theta[col[i]], theta[col[i] + 1], theta[col[i] + 2]) * baseR[i];
        int nres = pairs.Sum(pr => pr.Pts.Count);
        {
            double s = 0;
            foreach (var pr in pairs)
                foreach (var q in pr.Pts)
                {
                    var wi = ray(pr.I, q.ax, q.ay, theta, lf0);
                    var wj = ray(pr.J, q.bx, q.by, theta, lf0);
                    s += (wi.X - wj.X) * (wi.X - wj.X) + (wi.Y - wj.Y) * (wi.Y - wj.Y) + (wi.Z - wj.Z) * (wi.Z - wj.Z);
                }
            // Plain unweighted rms over every correspondence, so outliers do count here; Max
            // avoids dividing by zero when there are no points.
            rms = Math.Sqrt(s / Math.Max(nres, 1));
        }
        return Math.Exp(lf0);
    }

    /// <summary>
    /// Equals 2*delta*|e| - delta squared above the threshold and meets the quadratic branch at e2
    /// = delta squared; e2 = 4 delta squared costs 3 delta squared instead of 4.
    /// </summary>
    static double Huber(double e2) => e2 <= HuberDelta2 ? e2 : 2 * Math.Sqrt(e2 * HuberDelta2) - HuberDelta2;
    static double HuberWeight(double e2) => e2 <= HuberDelta2 ? 1 : Math.Sqrt(HuberDelta2 / e2);

    /// <summary>
    /// Gaussian elimination with partial pivoting on copies of the inputs; returns null when a
    /// pivot is below 1e-18, which callers treat as a singular system.
    /// </summary>
    private static double[]? Solve(double[,] a, double[] b)
    {
        int n = b.Length;
        var m = (double[,])a.Clone();
        var v = (double[])b.Clone();
        for (int i = 0; i < n; i++)
        {
            int piv = i;
            for (int r = i + 1; r < n; r++) if (Math.Abs(m[r, i]) > Math.Abs(m[piv, i])) piv = r;
            if (Math.Abs(m[piv, i]) < 1e-18) return null;
            if (piv != i) { for (int j = 0; j < n; j++) (m[i, j], m[piv, j]) = (m[piv, j], m[i, j]); (v[i], v[piv]) = (v[piv], v[i]); }
            for (int r = i + 1; r < n; r++)
            {
                double f = m[r, i] / m[i, i];
                if (f == 0) continue;
                for (int j = i; j < n; j++) m[r, j] -= f * m[i, j];
                v[r] -= f * v[i];
            }
        }
        for (int i = n - 1; i >= 0; i--)
        {
            double s = v[i];
            for (int j = i + 1; j < n; j++) s -= m[i, j] * v[j];
            v[i] = s / m[i, i];
        }
        return v;
    }

    /// <summary>Keeps the composite horizontal: the world UP direction must not roll toward either
    /// end of the panorama. Implemented as a small base correction applied to every frame rotation.</summary>
    private static Mat3 WaveCorrection(Dictionary<int, Mat3> R, List<int> used)
    {
        // Each camera's up and right axes expressed in world coordinates through the transposed
        // world-to-camera rotation.
        var up = used.Select(i => R[i].Transpose().Mul(new Vec3(0, 1, 0))).ToList();
        var right = used.Select(i => R[i].Transpose().Mul(new Vec3(1, 0, 0))).ToList();
        // The normalised mean viewing direction becomes the new forward axis.
        var forward = Norm(Sum(used.Select(i => R[i].Transpose().Mul(new Vec3(0, 0, 1)))));
        Vec3 Sum(IEnumerable<Vec3> v) { double x = 0, y = 0, z = 0; foreach (var p in v) { x += p.X; y += p.Y; z += p.Z; } return new Vec3(x, y, z); }
        // A near-zero vector falls back to world Y, so the frame built below stays defined.
        Vec3 Norm(Vec3 v) { double n = Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z); return n < 1e-12 ? new Vec3(0, 1, 0) : v * (1 / n); }
        Vec3 Cross(Vec3 a, Vec3 b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        double Dot(Vec3 a, Vec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        var sumUp = Norm(Sum(up));
        var target = sumUp;
        if (used.Count >= 3)
        {
            // robust estimate: the normal to the plane of the frames' "right" directions, used when
            // it agrees with the summed up direction
            var m = new double[3, 3];
            // Builds the scatter matrix of the right vectors; for a sweep these lie near one
            // plane, and the direction of least spread is that plane's normal.
            foreach (var u in right)
            {
                var t = new[] { u.X, u.Y, u.Z };
                for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) m[i, j] += t[i] * t[j];
            }
            var ev = Upright.SmallestEigenvector(m);
            // Used only when within about 37 degrees of the summed up vector (|cos| > 0.8), and
            // flipped to point the same way.
            if (Math.Abs(Dot(ev, sumUp)) > 0.8) target = Dot(ev, sumUp) < 0 ? ev * -1 : ev;
        }
        // build an orthonormal frame: rows right, up target, forward
        var f = Norm(target);
        // Gram-Schmidt: removes the up component from forward so the three rows are orthonormal;
        // the new world Y then follows the target and Z the mean view.
        double fu = Dot(forward, f);
        var u2 = Norm(new Vec3(forward.X - f.X * fu, forward.Y - f.Y * fu, forward.Z - f.Z * fu));
        var rt = Norm(Cross(f, u2));
        return new Mat3(rt.X, rt.Y, rt.Z, f.X, f.Y, f.Z, u2.X, u2.Y, u2.Z);
    }

    private static PanoProjection ChooseProjection(PanoProjection p, IReadOnlyList<LinearFrame> frames, Dictionary<int, Mat3> R, double[] focal, List<int> used)
    {
        // An explicit projection is returned unchanged; only Auto measures the coverage.
        if (p != PanoProjection.Auto) return p;
        double minU = double.MaxValue, maxU = double.MinValue, minV = double.MaxValue, maxV = double.MinValue;
        foreach (int i in used)
        {
            // Sixteen samples per edge are enough for a span estimate and cheaper than the 48 used
            // for the canvas.
            foreach (var (bx, by) in Border(frames[i].Width, frames[i].Height, 16))
            {
                var ray = R[i].Transpose().Mul(Ray(bx, by, frames[i], focal[i]));
                var (uu, vv) = Project(PanoProjection.Spherical, ray);
                minU = Math.Min(minU, uu); maxU = Math.Max(maxU, uu);
                minV = Math.Min(minV, vv); maxV = Math.Max(maxV, vv);
            }
        }
        // Spans in degrees of spherical longitude and latitude decide the projection: 150 by 40
        // degrees gives Cylindrical, 60 by 50 gives Planar, and more than 100 degrees vertically
        // gives Spherical.
        double spanU = (maxU - minU) * 180 / Math.PI, spanV = (maxV - minV) * 180 / Math.PI;
        if (spanU <= 80 && spanV <= 70) return PanoProjection.Planar;
        if (spanV <= 100) return PanoProjection.Cylindrical;
        return PanoProjection.Spherical;
    }

    /// <summary>
    /// Cylindrical is angle around the vertical plus height over horizontal radius, Planar is a
    /// tangent plane at Z = 1, and Spherical is longitude and latitude; the Max guards avoid
    /// division by zero near the poles or behind the plane.
    /// </summary>
    private static (double, double) Project(PanoProjection p, Vec3 w)
    {
        switch (p)
        {
            case PanoProjection.Cylindrical:
                return (Math.Atan2(w.X, w.Z), w.Y / Math.Max(Math.Sqrt(w.X * w.X + w.Z * w.Z), 1e-6));
            case PanoProjection.Planar:
                return (w.X / Math.Max(w.Z, 1e-3), w.Y / Math.Max(w.Z, 1e-3));
            default:
                double len = Math.Sqrt(w.X * w.X + w.Y * w.Y + w.Z * w.Z);
                return (Math.Atan2(w.X, w.Z), Math.Asin(Math.Clamp(w.Y / len, -1, 1)));
        }
    }

    private static Vec3 Unproject(PanoProjection p, double u, double v)
    {
        switch (p)
        {
            // Inverses of Project up to length; the blend only uses the direction and the sign of
            // Z, so the vectors need not be unit length.
            case PanoProjection.Cylindrical: return new Vec3(Math.Sin(u), v, Math.Cos(u));
            case PanoProjection.Planar: return new Vec3(u, v, 1);
            default: return new Vec3(Math.Cos(v) * Math.Sin(u), Math.Sin(v), Math.Cos(v) * Math.Cos(u));
        }
    }

    /// <summary>Per-frame RGB gains so overlaps share colour. Relative overlap gains are the ratio
    /// of mean luminance over the shared area, solved as a small least-squares system toward 1.</summary>
    private static Dictionary<int, double[]> GainCompensation(IReadOnlyList<LinearFrame> frames,
        (int w, int h, float[] rgb, float[] cov, int step)[] low, Dictionary<int, Mat3> R, double[] focal, List<int> used)
    {
        // For each ordered pair, sums frame a's colour over every second low-res pixel of a that
        // maps into fully covered pixels of b, skipping near-saturated ones, giving a's mean level
        // inside that overlap.
        int m = used.Count;
        // pairwise linked sums
        var num = new double[m, m, 3]; var cnt = new double[m, m];
        for (int a = 0; a < m; a++)
        {
            for (int b = 0; b < m; b++)
            {
                if (a == b) continue;
                int i = used[a], j = used[b];
                var li = low[i]; var lj = low[j];
                // Maps a ray in camera i's frame into camera j's frame without passing through
                // world coordinates.
                var rel = R[j] * R[i].Transpose();
                for (int y = 0; y < li.h; y += 2)
                {
                    for (int x = 0; x < li.w; x += 2)
                    {
                        int at = y * li.w + x;
                        if (li.cov[at] < 0.99) continue;
                        var ray = Ray((x + 0.5) * li.step, (y + 0.5) * li.step, frames[i], focal[i]);
                        var p = rel.Mul(ray);
                        if (p.Z <= 1e-6) continue;
                        // The target position is expressed in frame j's downsampled grid, matching
                        // the cov and bounds checks below.
                        double sx = (p.X / p.Z * focal[j] + frames[j].Width / 2.0) / lj.step;
                        double sy = (p.Y / p.Z * focal[j] + frames[j].Height / 2.0) / lj.step;
                        int ix = (int)sx, iy = (int)sy;
                        if (ix < 0 || iy < 0 || ix >= lj.w || iy >= lj.h) continue;
                        int bt = iy * lj.w + ix;
                        if (lj.cov[bt] < 0.99) continue;
                        // skip saturated pixels
                        double lum = Math.Max(li.rgb[at * 3], Math.Max(li.rgb[at * 3 + 1], li.rgb[at * 3 + 2]));
                        if (lum > 0.95) continue;
                        for (int c = 0; c < 3; c++) num[a, b, c] += li.rgb[at * 3 + c];
                        cnt[a, b] += 1;
                    }
                }
            }
        }
        var result = used.ToDictionary(i => i, _ => new double[3]);
        for (int c = 0; c < 3; c++)
        {
            // mean level over all overlaps, used to normalise the pairwise ratios
            double sum = 0, nn = 0;
            for (int a = 0; a < m; a++) for (int b = 0; b < m; b++) if (cnt[a, b] > 0) { sum += num[a, b, c]; nn += cnt[a, b]; }
            // Ratios are divided by the mean overlap level so they sit near 1; with no overlaps at
            // all the divisor is 1.
            sum = nn > 0 ? sum / nn : 1;
            // solve for the gains with a penalty on deviation from 1
            double lambda = 0.1 * 0.1, sigma = 1.0;
            var A = new double[m, m]; var rhs = new double[m];
            for (int i = 0; i < m; i++)
            {
                A[i, i] += 1e-6;
                rhs[i] += 1e-6;   // a frame with no usable overlap keeps its own level (gain 1)
                for (int j = 0; j < m; j++)
                {
                    if (i == j) continue;
                    // Pairs with fewer than 50 samples in either direction are too thin to trust
                    // and are left out.
                    if (cnt[i, j] < 50 || cnt[j, i] < 50) continue;
                    double wt = Math.Min(cnt[i, j], cnt[j, i]);
                    double ri = num[i, j, c] / cnt[i, j] / sum, rj = num[j, i, c] / cnt[j, i] / sum;
                    A[i, i] += wt * (ri * ri / lambda + 1 / sigma);
                    A[i, j] -= wt * ri * rj / lambda;
                    rhs[i] += wt / sigma;
                }
            }
            var g = Solve(A, rhs) ?? Enumerable.Repeat(1.0, m).ToArray();
            // Non-finite or failed solutions fall back to 1, and gains are clamped to 0.4..2.5,
            // about -1.32 to +1.32 EV.
            for (int i = 0; i < m; i++) result[used[i]][c] = Math.Clamp(double.IsFinite(g[i]) ? g[i] : 1.0, 0.4, 2.5);
        }
        return result;
    }

    // ---------------- sampling ----------------
    private static bool SampleHalf(LinearFrame f, double x, double y, out double r, out double g, out double b)
    {
        // Pixel centres sit at integer plus 0.5, so the shift aligns the coordinate with the
        // sample grid.
        x -= 0.5; y -= 0.5;
        // Clamping keeps the 2x2 neighbourhood inside the buffer, which needs frames at least 2
        // pixels wide and tall.
        int x0 = Math.Clamp((int)Math.Floor(x), 0, f.Width - 2), y0 = Math.Clamp((int)Math.Floor(y), 0, f.Height - 2);
        double fx = Math.Clamp(x - x0, 0, 1), fy = Math.Clamp(y - y0, 0, 1);
        var d = f.Rgba;
        int o = (y0 * f.Width + x0) * 4, o1 = o + 4, o2 = o + f.Width * 4, o3 = o2 + 4;
        if ((float)d[o + 3] * (1 - fx) * (1 - fy) + (float)d[o1 + 3] * fx * (1 - fy) + (float)d[o2 + 3] * (1 - fx) * fy + (float)d[o3 + 3] * fx * fy < 0.99)
        { r = g = b = 0; return false; }
        double wa = (1 - fx) * (1 - fy), wb = fx * (1 - fy), wc = (1 - fx) * fy, wd = fx * fy;
        r = (float)d[o] * wa + (float)d[o1] * wb + (float)d[o2] * wc + (float)d[o3] * wd;
        g = (float)d[o + 1] * wa + (float)d[o1 + 1] * wb + (float)d[o2 + 1] * wc + (float)d[o3 + 1] * wd;
        b = (float)d[o + 2] * wa + (float)d[o1 + 2] * wb + (float)d[o2 + 2] * wc + (float)d[o3 + 2] * wd;
        return true;
    }

    private static void SampleRgb(float[] rgb, int w, int h, double x, double y, out double r, out double g, out double b)
    {
        // Clamping to w - 1.001 keeps x0 + 1 within the last column, so edge samples repeat border
        // pixels instead of reading out of range.
        x = Math.Clamp(x - 0.5, 0, w - 1.001); y = Math.Clamp(y - 0.5, 0, h - 1.001);
        int x0 = (int)x, y0 = (int)y; double fx = x - x0, fy = y - y0;
        int o = (y0 * w + x0) * 3, o1 = o + 3, o2 = o + w * 3, o3 = o2 + 3;
        double wa = (1 - fx) * (1 - fy), wb = fx * (1 - fy), wc = (1 - fx) * fy, wd = fx * fy;
        r = rgb[o] * wa + rgb[o1] * wb + rgb[o2] * wc + rgb[o3] * wd;
        g = rgb[o + 1] * wa + rgb[o1 + 1] * wb + rgb[o2 + 1] * wc + rgb[o3 + 1] * wd;
        b = rgb[o + 2] * wa + rgb[o1 + 2] * wb + rgb[o2 + 2] * wc + rgb[o3 + 2] * wd;
    }

    /// <summary>
    /// Separable box blur of 2r+1 taps with clamped edges, repeated passes times, which approaches
    /// a Gaussian; horizontal reads cur into tmp, vertical reads tmp back into cur, and the input
    /// array stays unchanged.
    /// </summary>
    private static float[] BlurRgb(float[] src, int w, int h, int r, int passes)
    {
        var cur = (float[])src.Clone();
        var tmp = new float[src.Length];
        for (int pass = 0; pass < passes; pass++)
        {
            Parallel.For(0, h, y =>
            {
                for (int x = 0; x < w; x++)
                    for (int c = 0; c < 3; c++)
                    {
                        double s = 0;
                        for (int k = -r; k <= r; k++) s += cur[(y * w + Math.Clamp(x + k, 0, w - 1)) * 3 + c];
                        tmp[(y * w + x) * 3 + c] = (float)(s / (2 * r + 1));
                    }
            });
            Parallel.For(0, h, y =>
            {
                for (int x = 0; x < w; x++)
                    for (int c = 0; c < 3; c++)
                    {
                        double s = 0;
                        for (int k = -r; k <= r; k++) s += tmp[(Math.Clamp(y + k, 0, h - 1) * w + x) * 3 + c];
                        cur[(y * w + x) * 3 + c] = (float)(s / (2 * r + 1));
                    }
            });
        }
        return cur;
    }

    /// <summary>
    /// Downsamples cover into cells, keeps a column height of consecutive full cells per row, and
    /// runs the stack-based largest-rectangle-in-histogram scan on each row; if nothing is full,
    /// the whole canvas is returned.
    /// </summary>
    private static (int x, int y, int w, int h) LargestRectangle(byte[] cover, int w, int h, int cell)
    {
        int ww = w / cell, hh = h / cell;
        var heights = new int[ww];
        long best = 0;
        var bestRect = (0, 0, w, h);
        for (int y = 0; y < hh; y++)
        {
            for (int x = 0; x < ww; x++)
            {
                bool full = true;
                // The step of cell - 1 tests only the four corner pixels of each cell: offsets 0
                // and 3 for cell 4.
                for (int dy = y * cell; dy < (y + 1) * cell && full; dy += cell - 1)
                    for (int dx = x * cell; dx < (x + 1) * cell; dx += cell - 1)
                        if (cover[dy * w + dx] == 0) { full = false; break; }
                heights[x] = full ? heights[x] + 1 : 0;
            }
            var st = new Stack<int>();
            for (int x = 0; x <= ww; x++)
            {
                int ht = x == ww ? 0 : heights[x];
                // Popping a bar taller than or equal to the current one closes its widest
                // rectangle, whose left edge is just past the bar beneath it on the stack; x = ww
                // uses height 0 to flush the stack.
                while (st.Count > 0 && heights[st.Peek()] >= ht)
                {
                    int top = st.Pop();
                    int left = st.Count == 0 ? 0 : st.Peek() + 1;
                    long area = (long)heights[top] * (x - left);
                    // Converts cell units back to pixels; the rectangle's top row is y - height +
                    // 1, since heights count full cells ending at row y.
                    if (area > best) { best = area; bestRect = (left * cell, (y - heights[top] + 1) * cell, (x - left) * cell, heights[top] * cell); }
                }
                st.Push(x);
            }
        }
        return bestRect;
    }
}
