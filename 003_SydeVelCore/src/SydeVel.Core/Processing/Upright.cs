using SydeVel.Core.Color;
using SydeVel.Core.Raw;
using SydeVel.Core.Settings;
using OpenCvSharp;

namespace SydeVel.Core.Processing;

/// <summary>
/// Line-based perspective correction in the spirit of Lightroom's Upright.
/// <para>
/// LSD line segments are split into near-vertical and near-horizontal sets. A vanishing
/// point is estimated for each set by length-weighted RANSAC with an eigenvector
/// refinement. A parallel-direction hypothesis replaces that estimate when it explains
/// the segments better or the estimate is unstable.
/// </para>
/// <para>
/// Roll, pitch and yaw are derived from the vanishing points. When neither vanishing
/// point gives a plausible roll, the auto-straighten measure is used instead.
/// </para>
/// </summary>
public static class Upright
{
    private readonly record struct Seg(double X1, double Y1, double X2, double Y2, double Len, Vec3 Line, double Angle);

    private static double Sq(double v) => v * v;

    /// <summary>
    /// The tilt of a (finite-or-at-infinity) vanishing point off the image plane: angle
    /// between the direction to the point and the image plane.
    /// </summary>
    private static double TiltOf(Vec3  vp)
    {
        Vec3 d = Normalize(vp);
        return Math.Asin(Math.Min(1.0, Math.Abs(d.Z)));
    }

    private static Vec3 Cross(Vec3 a, Vec3 b) => new(
        a.Y * b.Z - a.Z * b.Y,
        a.Z * b.X - a.X * b.Z,
        a.X * b.Y - a.Y * b.X);

    private static double Dot(Vec3 a, Vec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    private static Vec3 Normalize(Vec3 v)
    {
        double n = Math.Sqrt(Dot(v, v));
        // A near-zero vector is returned unchanged rather than divided by zero.
        return n < 1e-15 ? v : v * (1.0 / n);
    }

    private static Vec3 Rotate(Mat3 m, Vec3 v) => m.Mul(v);

    /// <summary>
    /// Angular error (radians) between a segment's line and the direction its endpoints
    /// would define towards the vanishing point vp (finite; vp at infinity compares the
    /// undirected line directions instead).
    /// </summary>
    private static double Consistency(Seg s, Vec3 vp)
    {
        double mx = (s.X1 + s.X2) / 2.0, my = (s.Y1 + s.Y2) / 2.0;
        double dx, dy;
        // Below this |Z| the point is treated as at infinity and its X,Y are used as a direction.
        if (Math.Abs(vp.Z) > 1e-9) { dx = vp.X / vp.Z - mx; dy = vp.Y / vp.Z - my; }
        else { dx = vp.X; dy = vp.Y; }
        double sx = s.X2 - s.X1, sy = s.Y2 - s.Y1;
        // Abs makes the comparison undirected. The 1e-15 avoids 0/0 for a zero-length segment, and
        // Min guards Acos against rounding above 1.
        double c = Math.Abs(sx * dx + sy * dy) / (Math.Sqrt(sx * sx + sy * sy) * Math.Sqrt(dx * dx + dy * dy) + 1e-15);
        return Math.Acos(Math.Min(1.0, c));
    }

    private static Vec3? FindVanishingPoint(List<Seg> segs, out int inliers, double maxTiltRad = 0)
    {
        inliers = 0;
        if (segs.Count < 2) return null;
        // A fixed seed makes the same segments always give the same vanishing point.
        var rnd = new Random(1234);
        double total = segs.Sum(x => x.Len);
        Seg Pick()
        {
            double t = rnd.NextDouble() * total;
            // Length-weighted pick. If rounding leaves t slightly positive after the loop, the
            // last segment is returned.
            foreach (var s in segs) { t -= s.Len; if (t <= 0) return s; }
            return segs[^1];
        }
        Vec3? best = null;
        double bestScore = 0;
        for (int it = 0; it < 600; it++)
        {
            Seg a = Pick(), b = Pick();
            // Record struct equality is by value, so two identical segments are also skipped.
            if (a.Equals(b)) continue;
            Vec3 v = Cross(a.Line, b.Line);
            // Parallel or coincident lines meet in a near-zero homogeneous point, which carries no
            // direction.
            if (Dot(v, v) < 1e-20) continue;
            v = Normalize(v);
            double score = 0;
            foreach (var s in segs)
                if (Consistency(s, v) < 1.5 * Math.PI / 180.0) score += s.Len;
            if (score > bestScore) { bestScore = score; best = v; }
        }
        if (best is null) return null;
        List<Seg> BuildInl(Vec3 vp) => segs
            .Where(s => Consistency(s, vp) < 1.5 * Math.PI / 180.0)
            .ToList();
        List<Seg> inl = BuildInl(best.Value);
        Vec3 result = best.Value;
        if (inl.Count >= 2)
        {
            // Length-weighted sum of l·lᵀ over the inlier lines. Its smallest eigenvector is the
            // point that minimizes the weighted squared sum of l·v, so it lies as nearly as
            // possible on every inlier line.
            var m = new double[3, 3];
            foreach (var s in inl)
            {
                double[] u = { s.Line.X, s.Line.Y, s.Line.Z };
                for (int r = 0; r < 3; r++)
                    for (int c = 0; c < 3; c++) m[r, c] += s.Len * u[r] * u[c];
            }
            Vec3 refined = SmallestEigenvector(m);
            // Eigenvector sign is arbitrary. Flip it into the same hemisphere as the RANSAC
            // estimate so sign-based choices later stay consistent.
            result = Dot(refined, result) < 0 ? refined * -1.0 : refined;
        }
        // Model selection between the refined triple consensus and a simpler
        // parallel-direction hypothesis. Both are scored by their length-weighted squared
        // angular residuals over the segments that agree with either of them. The triple
        // consensus pays for one more parameter.
        List<Seg> Collinear(Vec3 vp) => segs
            .Where(s => Consistency(s, result) < 2.25 * Math.PI / 180.0 || Consistency(s, vp) < 2.25 * Math.PI / 180.0).ToList();
        Vec3? parallelVp = ParallelHypothesis(segs, 1.5 * Math.PI / 180.0, out double parallelScore);
        if (parallelVp is not null)
        {
            List<Seg> collin = Collinear(parallelVp.Value);
            // At least 2, so Log(mdlK) stays positive and the parameter penalties keep their
            // ordering.
            int mdlK = Math.Max(collin.Count, 2);
            double kappaT = collin.Sum(s => s.Len) + 1e-12;
            // The +1e-10 keeps Log finite when every residual is zero.
            double resTriple = collin.Sum(s => s.Len * Sq(Consistency(s, result))) / kappaT + 1e-10;
            double resParallel = collin.Sum(s => s.Len * Sq(Consistency(s, parallelVp.Value))) / kappaT + 1e-10;
            double mdlParallel = mdlK * Math.Log(resParallel) + 1.0 * Math.Log(mdlK);
            // The triple consensus pays 2·log k + 2 against 1·log k for the parallel direction. It
            // must fit clearly better to win.
            double mdlTriple = mdlK * Math.Log(resTriple) + 2.0 * Math.Log(mdlK) + 2.0;
            // Even when the triple consensus wins the MDL count, it is only kept when
            // stable. Its inliers must show enough spread and convergence, and its
            // vanishing point must not imply an implausible tilt. Otherwise the parallel
            // hypothesis is used.
            bool tripleOffAxis = maxTiltRad > 0 && Math.Abs(result.Z) > 1e-9 && TiltOf(result) > maxTiltRad;
            if (mdlParallel <= mdlTriple || Spread(inl) < 0.3
                    || ConvergenceDegrees(inl, result) < 1.0 || tripleOffAxis)
            {
                result = parallelVp.Value;
                // Inliers are recounted against the parallel direction, because the caller
                // compares this count against its 3 and 6 thresholds.
                inl = segs.Where(s => Consistency(s, result) < 1.5 * Math.PI / 180.0).ToList();
            }
        }
        inliers = inl.Count;
        return result;
    }

    /// <summary>
    /// Parallel-direction hypothesis: the length-weighted mean undirected orientation of
    /// the segments, refitted on those within twice the threshold, as a vanishing point at
    /// infinity. The score is the total length of segments within the threshold.
    /// </summary>
    private static Vec3? ParallelHypothesis(List<Seg> segs, double thr, out double score)
    {
        score = 0;
        if (segs.Count == 0) return null;

        static double MeanAngle(IEnumerable<Seg> list)
        {
            double a = 0, b = 0;
            foreach (var s in list)
            {
                // Doubling the angle makes a segment and its reversed copy (θ and θ+180°) add the
                // same vector, and halving after Atan2 returns an orientation in [-90°, 90°].
                // Segments at 179° and 1° therefore average to 0° rather than 90°.
                double ang = 2.0 * Math.Atan2(s.Y2 - s.Y1, s.X2 - s.X1);
                a += s.Len * Math.Cos(ang); b += s.Len * Math.Sin(ang);
            }
            return Math.Atan2(b, a) / 2.0;
        }

        // Mean orientation of all segments, then one re-fit on the segments close to it.
        double theta1 = MeanAngle(segs);
        var vp1 = new Vec3(Math.Cos(theta1), Math.Sin(theta1), 0);
        var tight = segs.Where(s => Consistency(s, vp1) < thr * 2).ToList();
        if (tight.Count > 0)
        {
            theta1 = MeanAngle(tight);
            vp1 = new Vec3(Math.Cos(theta1), Math.Sin(theta1), 0);
        }
        score = segs.Where(s => Consistency(s, vp1) < thr).Sum(s => s.Len);

        return vp1;  // the vanishing point that generated the tight orientation family
    }

    /// <summary>
    /// Extent of the inlier segment midpoints perpendicular to their dominant direction,
    /// relative to twice the largest endpoint coordinate. Near zero for segments that lie
    /// along one line.
    /// </summary>
    private static double Spread(List<Seg> inl)
    {
        if (inl.Count < 2) return 0;
        double mx = inl.Average(s => (s.X1 + s.X2) / 2.0), my = inl.Average(s => (s.Y1 + s.Y2) / 2.0);
        // Orient each segment along the running dominant direction before summing, so
        // opposite endpoint orders do not cancel out.
        double sMx = 0, sMy = 0;
        foreach (var s in inl)
        {
            double dx = s.X2 - s.X1, dy = s.Y2 - s.Y1;
            // Without this flip, two segments drawn in opposite endpoint order would cancel each
            // other.
            if (dx * sMx + dy * sMy < 0) { dx = -dx; dy = -dy; }
            sMx += dx; sMy += dy;
        }
        double sN = Math.Sqrt(sMx * sMx + sMy * sMy);
        if (sN < 1e-12) return 0;
        // Unit normal to the dominant direction. The midpoint offsets are projected onto it.
        double pX = -sMy / sN, pY = sMx / sN;
        var t = inl.Select(s => ((s.X1 + s.X2) / 2.0 - mx) * pX + ((s.Y1 + s.Y2) / 2.0 - my) * pY).ToList();
        double spread = t.Max() - t.Min();
        double halfWidth = inl.SelectMany(s => new[] { Math.Abs(s.X1), Math.Abs(s.X2), Math.Abs(s.Y1), Math.Abs(s.Y2) }).Max() * 2.0;
        return halfWidth > 0 ? spread / halfWidth : 0;
    }

    /// <summary>
    /// Angular range (degrees, undirected) of the directions from the segment midpoints
    /// to a finite vanishing point; 0 for a point at infinity or fewer than two segments.
    /// </summary>
    private static double ConvergenceDegrees(List<Seg> inl, Vec3 vp)
    {
        if (inl.Count < 2 || Math.Abs(vp.Z) < 1e-12) return 0;
        double vx = vp.X / vp.Z, vy = vp.Y / vp.Z;
        var angles = inl.Select(s => Math.Atan2(vy - (s.Y1 + s.Y2) / 2.0, vx - (s.X1 + s.X2) / 2.0)).ToList();
        var ac0 = angles[0];
        // The remainder modulo π wraps each difference into [-90°, 90°], so directions that differ
        // by 180° count as equal before the range is taken.
        var rel = angles.Select(a => Math.IEEERemainder(a - ac0, Math.PI)).ToList();
        return (rel.Max() - rel.Min()) * 180.0 / Math.PI;
    }

    /// <summary>
    /// Smallest eigenvector of a symmetric 3×3 matrix by cyclic Jacobi sweeps —
    /// adequate for the rank-2 structure tensors built here without pulling in a
    /// general eigensolver dependency.
    /// </summary>
    public static Vec3 SmallestEigenvector(double[,] a)
    {
        var m = (double[,])a.Clone();
        // Starts as the identity. After the sweeps, column k holds the eigenvector for diagonal
        // entry m[k,k].
        var v = new[] { 1.0, 0, 0, 0, 1.0, 0, 0, 0, 1.0 };  // row-major 3×3 accumulator
        for (int sweep = 0; sweep < 50; sweep++)
        {
            double off = Math.Abs(m[0, 1]) + Math.Abs(m[0, 2]) + Math.Abs(m[1, 2]);
            if (off < 1e-14) break;
            for (int p = 0; p < 2; p++)
                for (int q = p + 1; q < 3; q++)
                {
                    if (Math.Abs(m[p, q]) < 1e-18) continue;
                    // th is the cotangent of twice the rotation angle, and to is the
                    // smaller-magnitude tangent root. Sign(0) is 0, so th == 0 is forced to a 45°
                    // rotation.
                    double th = (m[q, q] - m[p, p]) / (2 * m[p, q]);
                    double to = Math.Sign(th) / (Math.Abs(th) + Math.Sqrt(th * th + 1));
                    if (th == 0) to = 1;
                    double c = 1.0 / Math.Sqrt(to * to + 1), s = to * c;
                    for (int i = 0; i < 3; i++)
                    {
                        double mp = m[i, p], mq = m[i, q];
                        m[i, p] = c * mp - s * mq; m[i, q] = s * mp + c * mq;
                    }
                    for (int j = 0; j < 3; j++)
                    {
                        double mp = m[p, j], mq = m[q, j];
                        m[p, j] = c * mp - s * mq; m[q, j] = s * mp + c * mq;
                    }
                    for (int k = 0; k < 3; k++)
                    {
                        double vp = v[k * 3 + p], vq = v[k * 3 + q];
                        v[k * 3 + p] = c * vp - s * vq; v[k * 3 + q] = s * vp + c * vq;
                    }
                }
        }
        int min = 0;
        for (int i = 1; i < 3; i++) if (m[i, i] < m[min, min]) min = i;
        return Normalize(new Vec3(v[0 * 3 + min], v[1 * 3 + min], v[2 * 3 + min]));
    }

    /// <summary>
    /// Estimates roll, pitch and yaw from a 1400 px-long-edge analysis render of the
    /// settings with the user geometry reset. Returns null when no line segments were
    /// found at all.
    /// </summary>
    public static UprightResult? Solve(RenderPipeline pipeline, RawImage raw, EditSettings s, UprightMode mode)
    {
        // The work is done on a clone so the caller's settings stay untouched. User geometry is
        // zeroed so lines are measured in the unrotated frame.
        EditSettings baseline = s.Clone();
        var bg = baseline.Geometry;
        bg.Angle = 0; bg.PerspectiveVertical = 0; bg.PerspectiveHorizontal = 0;
        bg.Aspect = 0; bg.Scale = 100;
        GeometryModel baselineModel = pipeline.CreateGeometry(raw, baseline, includeUserStraighten: false);
        var render = pipeline.RenderAnalysis(raw, baseline, fullFrame: true, maxSide: 1400);
        int w = render.Width, h = render.Height;
        float[] px = render.Rgba;
        // These factors map analysis-render pixels back to the geometry model's pixel size.
        double sx = (double)baselineModel.Width / w, sy = (double)baselineModel.Height / h;
        double focalPixels = baselineModel.FocalPx;

        var gray = new byte[w * h];
        for (int i = 0; i < w * h; i++)
        {
            // These are the ITU-R BT.2020 luma weights.
            double v = 0.2627 * px[i * 4] + 0.6780 * px[i * 4 + 1] + 0.0593 * px[i * 4 + 2];
            // v = 0.5 maps to 255, and anything brighter clips. v = 0.125 gives 0.25^(1/2.4) ≈
            // 0.56, i.e. 143.
            gray[i] = (byte)Math.Clamp(Math.Pow(Math.Max(v, 0) * 2.0, 1.0 / 2.4) * 255.0, 0, 255);  // sRGB gamma
        }

        Vec4f[] segments;
        using (var img = new Mat(h, w, MatType.CV_8UC1))
        {
            // A freshly allocated single-channel Mat is continuous, so one flat copy fills it row
            // by row.
            System.Runtime.InteropServices.Marshal.Copy(gray, 0, img.Data, gray.Length);
            using var lsd = LineSegmentDetector.Create(LineSegmentDetectorModes.RefineStd,
                scale: 0.8, sigmaScale: 0.6, quant: 2.0, angTh: 22.5, logEps: 0, densityTh: 0.7, nBins: 1024);
            lsd.Detect(img, out segments, out _, out _, out _);
        }

        // The threshold is measured in render pixels, while Seg.Len is stored in model pixels. A
        // 1400 px render needs 42 px.
        double minLen = Math.Max(w, h) * 0.03;
        var vertical = new List<Seg>();
        var horizontal = new List<Seg>();
        foreach (var v in segments)
        {
            // +0.5 moves to the pixel centre. Subtracting half the model size puts the origin at
            // the image centre.
            double x1 = (v.Item0 + 0.5) * sx - baselineModel.Width / 2.0;
            double y1 = (v.Item1 + 0.5) * sy - baselineModel.Height / 2.0;
            double x2 = (v.Item2 + 0.5) * sx - baselineModel.Width / 2.0;
            double y2 = (v.Item3 + 0.5) * sy - baselineModel.Height / 2.0;
            double seglen = Math.Sqrt((v.Item2 - v.Item0) * (v.Item2 - v.Item0) + (v.Item3 - v.Item1) * (v.Item3 - v.Item1));
            if (seglen < minLen) continue;
            double ang = Math.Atan2(y2 - y1, x2 - x1) * 180.0 / Math.PI;
            ang = ((ang % 180) + 180) % 180;
            // Dividing by the focal length gives normalized camera coordinates with z = 1, so the
            // cross product is the line through both points.
            var p1 = new Vec3(x1 / focalPixels, y1 / focalPixels, 1.0);
            var p2 = new Vec3(x2 / focalPixels, y2 / focalPixels, 1.0);
            Vec3 line = Cross(p1, p2);
            double n = Math.Sqrt(line.X * line.X + line.Y * line.Y);  // line in center space, xy-normalized
            if (n < 1e-12) continue;
            line *= 1.0 / n;
            var seg = new Seg(x1 / focalPixels, y1 / focalPixels, x2 / focalPixels, y2 / focalPixels,
                              Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1)), line, ang);
            // Vertical means 60°–120° and horizontal means below 30° or above 150°. Diagonals
            // between these bands are dropped.
            if (Math.Abs(ang - 90) < 30) vertical.Add(seg);
            else if (ang < 30 || ang > 150) horizontal.Add(seg);
        }

        double vFov = 2 * Math.Atan(baselineModel.Height / 2.0 / focalPixels);
        double hFov = 2 * Math.Atan(baselineModel.Width / 2.0 / focalPixels);
        // A vanishing point should never imply a tilt beyond what the photographer could
        // plausibly correct with perspective sliders.
        double maxTilt = Math.Max(8.0 * Math.PI / 180.0, 1.2 * vFov);
        double maxTiltH = Math.Max(8.0 * Math.PI / 180.0, 1.2 * hFov);
        Vec3? vpV = FindVanishingPoint(vertical, out int nv, maxTilt);
        Vec3? vpH = FindVanishingPoint(horizontal, out int nh, maxTiltH);

        // A vanishing point is used only when it has enough inliers; otherwise the
        // corresponding rotation component falls back to the image-based estimator, or to
        // zero.
        bool useV = vpV is not null && nv >= 3;
        bool useH = vpH is not null && nh >= 3;
        // Null is returned only when LSD found nothing at all. Otherwise the structure measure can
        // still give a roll.
        if (!useV && !useH && segments.Length == 0) return null;

        double roll = 0;
        double yaw = 0;
        double pitch = 0;
        // Roll fallback when neither vanishing point is usable (flat, nearly parallel-line
        // scenes such as aerial facades or isometric books): an image-based measure of
        // horizontal structure, used when the vertical vanishing point is too biased to
        // determine roll on its own.
        double structureRoll = AutoAdjust.AutoStraighten(pipeline, raw, baseline) * Math.PI / 180.0;
        double? rollVp = null, rollH = null;
        if (useV)
        {
            Vec3 nu = Normalize(vpV!.Value);
            // The sign is fixed so the point faces +Y (down in image space). A vertical point
            // straight below then reads as zero roll.
            if (nu.Y < 0) { nu = nu * -1.0; }
            rollVp = Math.Atan2(nu.X, nu.Y);
        }
        if (useH)
        {
            double vpHZ = Math.Abs(Normalize(vpH!.Value).Z);
            // Roll is read from the horizontal vanishing point only when it lies at
            // infinity; a finite one also carries yaw, which would be mis-attributed to roll.
            if (vpHZ < 1e-6)
            {
                Vec3 nu = Normalize(vpH!.Value);
                if (nu.X < 0) { nu = nu * -1.0; }
                rollH = -Math.Atan2(nu.Y, nu.X);
            }
        }

        const double maxTiltDeg = 20.0;
        const double maxRollTilt = maxTiltDeg * (Math.PI / 180.0);
        if (rollVp is not null && Math.Abs(rollVp.Value) > maxRollTilt) rollVp = null;
        const double maxStructTilt = 10.0 * (Math.PI / 180.0);
        if (rollH is not null && Math.Abs(rollH.Value) > maxStructTilt) rollH = null;
        bool structureOk = Math.Abs(structureRoll) <= maxStructTilt && nv + nh >= 6;

        // Preference order: a well-supported vertical point alone first, then averages of a
        // vanishing-point roll with the structure roll where they agree, then weaker single
        // sources.
        if (rollVp is not null && nv >= 6) roll = rollVp.Value;
        else if (rollH is not null && nh >= 6 && Math.Abs(rollH.Value - structureRoll) < 2.0 * (Math.PI / 180.0))
            roll = (rollH.Value + structureRoll) / 2.0;
        else if (rollVp is not null && Math.Abs(rollVp.Value - structureRoll) < 1.5 * (Math.PI / 180.0))
            roll = (rollVp.Value + structureRoll) / 2.0;
        else if (rollH is not null && nh >= 6) roll = rollH.Value;
        else if (structureOk) roll = structureRoll;
        else if (rollVp is not null) roll = rollVp.Value;
        else return new UprightResult(0, 0, 0, 0, nv, nh,
            $"not enough straight lines (V{nv} H{nh})");

        // Pitch and yaw: the vanishing points are measured again after roll has been
        // solved, in the camera frame with the roll (and then pitch) rotation applied.
        if (useV && nv >= 3)
        {
            Vec3 nu = Normalize(vpV!.Value);
            if (nu.Y < 0) { nu = nu * -1.0; }
            // CameraRotation takes degrees.
            Vec3 nuCam = Rotate(GeometryModel.CameraRotation(roll * 180.0 / Math.PI, 0, 0), nu);
            pitch = Math.Atan2(-nuCam.Z, nuCam.Y);
        }
        if (useH && useV)
        {
            Vec3 nu = Normalize(vpH!.Value);
            Vec3 nuCam = Rotate(GeometryModel.CameraRotation(roll * 180.0 / Math.PI, pitch * 180.0 / Math.PI, 0), nu);
            if (nuCam.X < 0) { nuCam = nuCam * -1.0; }
            yaw = Math.Atan2(nuCam.Z, nuCam.X);
        }

        double corrRoll = roll * 180.0 / Math.PI;
        double corrPitch = pitch * 180.0 / Math.PI;
        double corrYaw = yaw * 180.0 / Math.PI;
        double corrAspect = 0;

        switch (mode)
        {
            case UprightMode.Level:
                corrPitch = 0; corrYaw = 0;
                break;
            case UprightMode.Vertical:
                corrYaw = 0;
                break;
            case UprightMode.Auto:
                // Keep small pitch entirely; gentle ease-in beyond 5°.
                corrPitch = Math.Abs(corrPitch) <= 5 ? corrPitch : Math.Sign(corrPitch) * Math.Min(Math.Abs(corrPitch) * 0.75, 20.0);
                // Yaw beyond 6° is dropped entirely, not eased.
                corrYaw = Math.Abs(corrYaw) <= 6 ? corrYaw : 0;
                // Compensate the aspect change that the pitch correction leaves.
                double keep = Math.Cos(Math.Abs(corrPitch) * Math.PI / 180);
                // This reduces to -100·log2(cos pitch). 20° gives about 9.0, and 9° about 1.8.
                corrAspect = Math.Clamp(-0.5 * Math.Log2(keep) / 0.5 * 100.0, 0, 30);
                break;
            case UprightMode.Full:
                // Yaw is kept only when it is moderate and backed by at least 4 horizontal
                // inliers.
                if (Math.Abs(corrYaw) > 25 || nh < 4) corrYaw = 0;
                break;
        }

        corrRoll = Math.Clamp(corrRoll, -45, 45);
        corrPitch = Math.Clamp(corrPitch, -30, 30);
        corrYaw = Math.Clamp(corrYaw, -30, 30);
        string info = $"lines V{nv} H{nh}, roll {corrRoll:0.0}°, pitch {corrPitch:0.0}°, yaw {corrYaw:0.0}°";
        return new UprightResult(Math.Round(corrRoll, 2), Math.Round(corrPitch, 2), Math.Round(corrYaw, 2),
            Math.Round(corrAspect, 1), nv, nh, info);
    }

    /// <summary>Writes the result into the (clone) settings' geometry block.</summary>
    public static void Apply(GeometrySettings g, UprightResult r)
    {
        g.Angle = r.Roll;
        // 0.3° per slider unit, so 6° of pitch becomes 20.0.
        g.PerspectiveVertical = Math.Round(r.Pitch / 0.3, 1);
        g.PerspectiveHorizontal = Math.Round(r.Yaw / 0.3, 1);
        g.Aspect = r.Aspect;
    }
}
