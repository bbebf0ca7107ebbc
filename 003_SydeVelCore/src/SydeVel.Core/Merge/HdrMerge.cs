/*
 * Fuses a bracket of differently exposed raw frames into one linear half-float RGBA image. Merge
 * develops each raw into a LinearFrame and hands the list to MergeFrames. MergeFrames works on
 * downsampled copies to align every frame to the median-exposure reference, warps the
 * full-resolution frames, re-estimates exposure ratios and builds ghost maps, then blends per
 * pixel. The helpers below are the small-image building blocks: plausibility checks, a rotation
 * refit, ECC fallback, luminance planes, sampling, dilation and blurring.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using SydeVel.Core.Color;
using SydeVel.Core.Processing;
using SydeVel.Core.Raw;
using SydeVel.Core.Settings;
using Sdcb.LibRaw;
using OpenCvSharp;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace SydeVel.Core.Merge;

/// <summary>
/// Merges differently-exposed frames of the same scene into one image.
///
/// Each frame is aligned to the reference (the median exposure): feature matches give a
/// homography, refitted as a pure rotation when the focal length is known; without a
/// plausible homography an ECC alignment over the well-exposed overlap is tried. The
/// exposure ratios are then refined on the aligned frames, ghost maps are built from
/// luminance disagreement with the reference, and the frames are blended with weights
/// that favour well-exposed, longer exposures.
/// </summary>
public static class HdrMerge
{
    /// <summary>
    /// Develops each raw with the given settings (without lens correction), checks that
    /// all frames share one focal length and merges them with <see cref="MergeFrames"/>.
    /// The result is <see cref="RawImage.IsHdr"/> and carries the median exposure's
    /// metadata and colour data.
    /// </summary>
    public static (RawImage image, string info) Merge(RenderPipeline p,
        IReadOnlyList<RawImage> raws, EditSettings settings, HdrMergeOptions o, IProgress<string>? progress = null)
    {
        // A single frame has nothing to merge with; two is the minimum bracket.
        if (raws.Count < 2) throw new ArgumentException("At least two frames are needed");
        var focals = raws.Select(r => r.Metadata.FocalLength).Where(f => f > 0).ToList();
        // Frames with unknown focal length (0) are ignored here; a 5% spread is tolerated, so 24
        // mm and 26 mm fail because 26 > 24 × 1.05 = 25.2.
        if (focals.Count > 1 && focals.Max() > focals.Min() * 1.05)
            throw new InvalidOperationException(
                $"The frames were taken at different focal lengths ({focals.Min():0}-{focals.Max():0} mm). "
                + "An HDR bracket needs identical framing.");
        var frames = new List<LinearFrame>();
        for (int i = 0; i < raws.Count; i++)
        {
            progress?.Report($"Developing frame {i + 1}/{raws.Count}");
            var (w, h, pix, geo) = p.RenderLinearFrame(raws[i], settings, false);
            frames.Add(new LinearFrame
            {
                Width = w, Height = h, Rgba = pix,
                Exposure = MergeUtil.Exposure(raws[i].Metadata), Metadata = raws[i].Metadata,
                Source = raws[i], Name = Path.GetFileName(raws[i].Path),
                FocalPx = geo.FocalPx
            });
        }
        var (rgba, info) = MergeFrames(frames, o, progress);
        // The middle exposure serves as proxy raw for metadata, white balance and camera matrix
        var src = frames.OrderBy(f => f.Exposure).ElementAt(frames.Count / 2).Source!;
        var raw = new RawImage
        {
            Path = src.Path, Width = frames[0].Width, Height = frames[0].Height, IsBayer = false,
            RgbaHalf = rgba, IsHdr = true,
            Black = new float[4], White = 1f,
            CameraMultipliers = src.CameraMultipliers, DaylightMultipliers = src.DaylightMultipliers,
            RgbCam = src.RgbCam, XyzToCam = src.XyzToCam, Metadata = src.Metadata
        };
        return (raw, info);
    }

    public static (Half[] rgba, string info) MergeFrames(IReadOnlyList<LinearFrame> frames,
        HdrMergeOptions o, IProgress<string>? progress = null)
    {
        int w = frames[0].Width, h = frames[0].Height;
        if (frames.Any(f => f.Width != w || f.Height != h))
            throw new InvalidOperationException("All frames must have the same size and orientation");
        int n = frames.Count;
        // Reference: the exposure closest to the middle of the sequence
        int refIdx = frames.Select((f, i) => (f.Exposure, i)).OrderBy(x => x.Exposure).ElementAt(n / 2).i;
        // Ratios relative to the reference, so the reference is 1 and a frame two stops brighter
        // is 4.
        var exposure = frames.Select(f => f.Exposure / frames[refIdx].Exposure).ToArray();
        // Working resolution
        int k = Math.Max(1, Math.Max(w, h) / 1600);
        List<(int w, int h, float[] rgb, float[] alpha)> small = frames.Select(f => MergeUtil.Downsample(f, k)).ToList();
        int lw = small[0].w, lh = small[0].h;
        // The range comes from the reference only and is reused for every grey conversion, so all
        // frames are tone-mapped identically before feature detection.
        var (lo, hi) = MergeUtil.LogRange(small[refIdx].rgb, small[refIdx].alpha, 1.0);

        var log = new List<string>();
        var warped = new Half[n][];
        var aligns = new string[n];
        var smallProc = new (float[] rgb, float[] alpha)[n];
        // The reference defines the output geometry, so its full-resolution buffer is used without
        // warping.
        warped[refIdx] = frames[refIdx].Rgba;
        smallProc[refIdx] = (small[refIdx].rgb, small[refIdx].alpha);

        using var refGray = MergeUtil.ToGray8(small[refIdx].rgb, small[refIdx].alpha, lw, lh, 1, lo, hi);
        using var refFeatures = o.AutoAlign ? MergeUtil.Detect(refGray) : null;
        for (int i = 0; i < n; i++)
        {
            if (i == refIdx) continue;
            // Identity homography; it survives when alignment is off or every method fails, and
            // then the frame is used as is.
            double[] m = [1, 0, 0, 0, 1, 0, 0, 0, 1];
            string how = "none";
            if (o.AutoAlign)
            {
                progress?.Report("Aligning " + frames[i].Name);
                // Scaling by 1/exposure brings the moving frame to the reference's brightness so
                // both grey images look alike to the detector.
                using var mg = MergeUtil.ToGray8(small[i].rgb, small[i].alpha, lw, lh, 1 / exposure[i], lo, hi);
                using var mf = MergeUtil.Detect(mg);
                var (a, c) = MergeUtil.Match(mf, refFeatures!);
                (double[] m, bool[] inliers)? hom = MergeUtil.Homography(a, c, 2.5, 20);
                // The mask is built from the reference at this frame's exposure and is consumed
                // only by the ECC branch below.
                using var overlap = OverlapMask(small[refIdx].rgb, small[refIdx].alpha, lw, lh, exposure[i], out var coverage);
                if (hom != null && Plausible(hom.Value.m, lw, lh))
                {
                    double[] cand = hom.Value.m;
                    int cin = hom.Value.inliers.Count(x => x);
                    how = $"features ({cin} inliers)";
                    // Focal length known (converted to working pixels): refit as a pure
                    // rotation and keep it when it explains nearly as many matches as the
                    // full homography.
                    double fPx = frames[i].FocalPx > 0 ? frames[i].FocalPx : frames[refIdx].FocalPx;
                    if (fPx > 0)
                    {
                        // Divides by k so the focal length matches the downsampled coordinates the
                        // matches live in.
                        var rot = RotationFit(a, c, hom.Value.inliers, fPx / k, lw, lh, 2.5);
                        // The rotation model must keep at least 85% of the homography's inliers,
                        // for example 170 of 200, and pass the same plausibility test.
                        if (rot != null && rot.Value.inliers >= cin * 0.85
                            && Plausible(rot.Value.m, lw, lh))
                        {
                            cand = rot.Value.m;
                            how = $"features ({rot.Value.inliers} inliers, rotation model)";
                        }
                    }
                    // Scales the working-resolution model up to full-resolution coordinates for
                    // WarpFrame.
                    m = MergeUtil.ScaleHomography(cand, k);
                }
                else
                {
                    // No usable feature model: ECC alignment, restricted to the overlap region
                    // when it is large enough; failure keeps the frame unaligned.
                    var ecc = EccEuclidean(mg, refGray, coverage > 0.03 ? overlap : null);
                    if (ecc != null)
                    {
                        m = MergeUtil.ScaleHomography(ecc, k);
                        how = "ECC";
                    }
                }
            }
            if (how != "none")
            {
                // Reports how the full-resolution image centre moves under m; a pure translation
                // with m[2] = 10 gives a shift of +10.0 px, and the angle comes from the first
                // column.
                double preX = w / 2.0, preY = h / 2.0;
                double d = m[6] * preX + m[7] * preY + m[8];
                double dx = (m[0] * preX + m[1] * preY + m[2]) / d - preX;
                double dy = (m[3] * preX + m[4] * preY + m[5]) / d - preY;
                how += $", shift {dx:+0.0;-0.0} {dy:+0.0;-0.0} px, rotation {Math.Atan2(m[3], m[0]) * 180 / Math.PI:+0.00;-0.00} deg";
            }
            aligns[i] = how;
            // Sum of deviations from the identity; when the model is still identity the frame's
            // own buffer is shared instead of resampled.
            bool identity = Math.Abs(m[0] - 1) + Math.Abs(m[1]) + Math.Abs(m[2]) + Math.Abs(m[3])
                + Math.Abs(m[4] - 1) + Math.Abs(m[5]) + Math.Abs(m[6]) + Math.Abs(m[7]) < 1e-9;
            progress?.Report("Warping " + frames[i].Name);
            warped[i] = identity ? frames[i].Rgba : MergeUtil.WarpFrame(frames[i], m, w, h);
            (int w, int h, float[] rgb, float[] alpha) wp = MergeUtil.Downsample(new LinearFrame { Width = w, Height = h, Rgba = warped[i] }, k);
            smallProc[i] = (wp.rgb, wp.alpha);
        }

        // Exposure refined on the aligned frames
        for (int i = 0; i < n; i++)
        {
            if (i == refIdx) continue;
            var r = new List<double>();
            var (rgbI, alpI) = smallProc[i];
            var (rgbR, alpR) = smallProc[refIdx];
            // Steps three pixels at a time, sampling every third pixel of the working image.
            for (int px = 0; px < lw * lh; px += 3)
            {
                // Only pixels fully valid in both frames count, so warped borders do not bias the
                // ratio.
                if (alpI[px] < 0.99 || alpR[px] < 0.99) continue;
                double mi = Max3(rgbI, px), mr = Max3(rgbR, px);
                // The brightest channel must be between 0.03 and 0.8 in both frames, excluding
                // noisy shadows and clipped highlights.
                if (mi < 0.03 || mi > 0.8 || mr < 0.03 || mr > 0.8) continue;
                double iy = Lum(rgbI, px), ry = Lum(rgbR, px);
                if (iy > 1e-4 && ry > 1e-4) r.Add(iy / ry);
            }
            // At least 501 samples are needed; the median is accepted only within a factor 2 of
            // the metadata ratio, so an estimate of 4 accepts 3.6 but rejects 9.
            if (r.Count > 500)
            {
                r.Sort();
                double med = r[r.Count / 2];
                if (med > exposure[i] / 2 && med < exposure[i] * 2) exposure[i] = med;
            }
        }
        for (int i = 0; i < n; i++)
            if (i != refIdx) log.Add($"{frames[i].Name}: {Math.Log2(exposure[i]):+0.00;-0.00} EV, align {aligns[i]}");

        // Ghost maps: where a frame's exposure-normalized luminance disagrees with the
        // reference by more than the threshold, its weight is reduced.
        float[][] ghost = new float[n][];
        {
            // Threshold on the absolute log2 luminance ratio; Low tolerates the largest
            // difference, and any other level gives 0, leaving every ghost map null.
            double thr = o.Deghost switch { DeghostLevel.Low => 0.8, DeghostLevel.Medium => 0.5, DeghostLevel.High => 0.3, _ => 0 };
            if (thr > 0)
            {
                progress?.Report("De-ghosting");
                // Reference luminance, lightly blurred
                float[] flatBase = Blur(LumPlane(smallProc[refIdx].rgb, lw * lh, 1), lw, lh, 1);
                for (int i = 0; i < n; i++)
                {
                    if (i == refIdx) continue;
                    float[] covered = new float[lw * lh];
                    var (rgbI, alpI) = smallProc[i];
                    var (rgbR, alpR) = smallProc[refIdx];
                    // The moving frame's luminance is scaled by 1/exposure to the reference level
                    // before comparison.
                    float[] movedBase = Blur(LumPlane(rgbI, lw * lh, 1 / exposure[i]), lw, lh, 1);
                    // The noise floor grows for frames more than two stops darker than the
                    // reference: exposure 1/16 gives 0.004 × 16/4 = 0.016.
                    double bright = 0.004 * Math.Max(1, (1 / exposure[i]) / 4);
                    for (int px = 0; px < lw * lh; px++)
                    {
                        double mi = Max3(rgbI, px), mr = Max3(rgbR, px);
                        // Invalid or near-clipped pixels keep ghost weight 0, because their
                        // luminance says nothing reliable about motion.
                        if (alpI[px] < 0.5 || mi > 0.9 || mr > 0.9) continue;
                        double floorED = Math.Max(0.004, bright);
                        double flatness = Math.Abs(Math.Log2((movedBase[px] + floorED) / (flatBase[px] + floorED)));
                        // Ramps from 0 at the threshold to 1 at twice it; with thr 0.5 and a 1.6×
                        // ratio, log2 is about 0.68 and the ghost value about 0.36.
                        covered[px] = (float)Math.Clamp((flatness - thr) / thr, 0, 1);
                    }
                    // Dilation by 2 then blurring by 3 widens the ghost region and softens its
                    // edges so weight changes do not leave seams.
                    ghost[i] = Blur(Dilate(covered, lw, lh, 2), lw, lh, 3);
                }
            }
        }

        // Merge
        progress?.Report("Merging");
        // Uninitialised is enough because the loop below writes all four channels of every pixel.
        var outp = GC.AllocateUninitializedArray<Half>(w * h * 4);
        // First index of the smallest exposure; this frame decides where highlights are truly
        // blown.
        int darkest = Array.IndexOf(exposure, exposure.Min());
        var white = (frames[refIdx].Source?.CameraMultipliers
                     ?? frames[darkest].Source?.CameraMultipliers
                     ?? new Vec3(1, 1, 1));
        // Per-channel reciprocals of the camera multipliers, normalized so the largest is 1:
        // multipliers (2, 1, 1.5) give (0.5, 1, 0.667).
        double nr = 1 / Math.Max(white.X, 1e-6), ng = 1 / Math.Max(white.Y, 1e-6), nb = 1 / Math.Max(white.Z, 1e-6);
        double mxn = Math.Max(nr, Math.Max(ng, nb));
        nr /= mxn; ng /= mxn; nb /= mxn;
        // Rows run in parallel; each iteration writes only its own row of outp and reads the
        // shared arrays.
        Parallel.For(0, h, y =>
        {
            var ew = new double[n];
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                double rs = 0, gs = 0, bs = 0, ws = 0;
                for (int j = 0; j < n; j++)
                {
                    var px = warped[j];
                    // Pixels outside a warped frame's valid area contribute nothing.
                    if ((float)px[i * 4 + 3] < 0.5f) { ew[j] = 0; continue; }
                    double r = (float)px[i * 4], g = (float)px[i * 4 + 1], b = (float)px[i * 4 + 2];
                    double m = Math.Max(r, Math.Max(g, b));
                    // Exposure-sequence weighting: noise-appropriate weight for each contribution
                    double wgt = SmoothStep(0, 0.02, m) * (1 - SmoothStep(0.70, 0.92, m)) * exposure[j] + 1e-9;
                    if (ghost[j] != null)
                        wgt *= 1 - SampleLow(ghost[j], lw, lh, (x + 0.5) / k, (y + 0.5) / k);
                    double inv = 1 / exposure[j];
                    // Dividing by exposure puts every contribution on the reference's radiometric
                    // scale before averaging.
                    rs += wgt * r * inv; gs += wgt * g * inv; bs += wgt * b * inv; ws += wgt;
                    ew[j] = wgt;
                }
                double R, G, B;
                // When no frame gives meaningful weight, the pixel is taken from the darkest frame
                // if it is valid there, otherwise from the reference.
                if (ws > 1e-6) { R = rs / ws; G = gs / ws; B = bs / ws; }
                else
                {
                    var src = (float)warped[darkest][i * 4 + 3] > 0.5f ? warped[darkest] : warped[refIdx];
                    int src2 = src == warped[darkest] ? darkest : refIdx;
                    double sc = 1 / exposure[src2];
                    R = (float)src[i * 4] * sc; G = (float)src[i * 4 + 1] * sc; B = (float)src[i * 4 + 2] * sc;
                }
                // Near-clipped reference pixels: the result does not fall below the
                // reference's own exposure-normalized value
                {
                    var rp = warped[refIdx];
                    double rr = (float)rp[i * 4], gg = (float)rp[i * 4 + 1], bb = (float)rp[i * 4 + 2];
                    double m = Math.Max(rr, Math.Max(gg, bb));
                    // Between 0.9 and 0.97 the floor fades in, so a near-clipped reference is
                    // never darkened by frames that disagree.
                    if (m > 0.9)
                    {
                        double s = SmoothStep(0.9, 0.97, m);
                        double inv = 1 / exposure[refIdx];
                        R = Math.Max(R, rr * inv * s);
                        G = Math.Max(G, gg * inv * s);
                        B = Math.Max(B, bb * inv * s);
                    }
                }
                // Blown highlights: where even the darkest frame clips, blend towards
                // neutral white at the brightest normalized channel level
                var dp = warped[darkest];
                double maxDark = Math.Max((float)dp[i * 4], Math.Max((float)dp[i * 4 + 1], (float)dp[i * 4 + 2]));
                // Weight of the white blend, rising from 0 at 0.9 to 1 at 0.99 of the darkest
                // frame's brightest channel; invalid darkest pixels give 0.
                double wHi = (float)dp[i * 4 + 3] > 0.5f ? SmoothStep(0.9, 0.99, maxDark) : 0;
                if (wHi > 0)
                {
                    // Level of the brightest channel relative to the white colour; with nr = ng =
                    // nb = 1, wHi = 1 and (2, 1.5, 1) the pixel becomes (2, 2, 2).
                    double mx = Math.Max(R / nr, Math.Max(G / ng, B / nb));
                    R += (mx * nr - R) * wHi;
                    G += (mx * ng - G) * wHi;
                    B += (mx * nb - B) * wHi;
                }
                // Output alpha is always 1, since every pixel has a value from the blend or the
                // fallback.
                outp[i * 4] = (Half)R; outp[i * 4 + 1] = (Half)G; outp[i * 4 + 2] = (Half)B; outp[i * 4 + 3] = (Half)1;
            }
        });
        // Exposures 0.25 to 4 give log2(16) = 4 EV.
        double range = Math.Log2(exposure.Max() / exposure.Min());
        log.Insert(0, $"{n} frames, exposure range {range:0.0} EV, reference {frames[refIdx].Name}");
        return (outp, string.Join("\n", log));
    }

    /// <summary>Rejects homographies with too much scale change, shift or perspective.</summary>
    static bool Plausible(double[] m, int w, int h)
    {
        // Lengths of the two columns of the linear part measure scale along each axis.
        double sx = Math.Sqrt(m[0] * m[0] + m[3] * m[3]);
        double sy = Math.Sqrt(m[1] * m[1] + m[4] * m[4]);
        // Accepts scale within 8%, translation within 15% of the image size and perspective terms
        // below 0.001.
        return Math.Abs(sx - 1) < 0.08 && Math.Abs(sy - 1) < 0.08
            && Math.Abs(m[2]) < w * 0.15 && Math.Abs(m[5]) < h * 0.15
            && Math.Abs(m[6]) < 0.001 && Math.Abs(m[7]) < 0.001;
    }

    /// <summary>
    /// Mask of pixels that are well exposed both in the reference and at the moving
    /// frame's exposure; <paramref name="coverage"/> is the masked fraction of the image.
    /// </summary>
    static Mat OverlapMask(float[] rgb, float[] alpha, int w, int h, double exposure, out double coverage)
    {
        var mask = new byte[w * h];
        int count = 0;
        for (int i = 0; i < w * h; i++)
        {
            double m = Max3(rgb, i);
            double me = m * exposure;
            // Requires the reference pixel and its value predicted at the moving exposure to both
            // lie between 0.01 and 0.85, so ECC only sees detail present in both frames.
            if (alpha[i] > 0.99 && m > 0.01 && m < 0.85 && me > 0.01 && me < 0.85)
            {
                mask[i] = 255;
                count++;
            }
        }
        coverage = (double)count / (w * h);
        var mat = new Mat(h, w, MatType.CV_8UC1);
        // A freshly created Mat is continuous, so the byte mask can be copied in one block.
        Marshal.Copy(mask, 0, mat.Data, mask.Length);
        return mat;
    }

    /// <summary>Rotation-only refit of the candidate set (see <see cref="Panorama.Kabsch"/>).</summary>
    static (double[] m, int inliers)? RotationFit(Point2f[] pa, Point2f[] pb,
        bool[] start, double f, int w, int h, double thr)
    {
        // The principal point is assumed at the image centre.
        double cx = (w - 1) / 2.0, cy = (h - 1) / 2.0;
        Vec3 Ray(Point2f p)
        {
            // Back-projects a pixel through the pinhole model and normalizes it to a unit ray.
            double x = (p.X - cx) / f, y = (p.Y - cy) / f, z = 1;
            double l = Math.Sqrt(x * x + y * y + 1);
            return new Vec3(x / l, y / l, z / l);
        }
        bool[] inl = (bool[])start.Clone();
        // K·R·K⁻¹ turns the rotation from Panorama.Kabsch into a pixel homography.
        var k = new Mat3(f, 0, cx, 0, f, cy, 0, 0, 1);
        var kInv = k.Inverse();
        double[]? best = null;
        int bestK = 0;
        // Four rounds of fitting and reselecting inliers; the last round's model and count are
        // returned.
        for (int it = 0; it < 4; it++)
        {
            var r = new List<Vec3>();
            var rp = new List<Vec3>();
            for (int i = 0; i < pa.Length; i++)
                if (inl[i]) { r.Add(Ray(pa[i])); rp.Add(Ray(pb[i])); }
            // Fewer than 8 inlier pairs make the fit unreliable, so no rotation model is offered.
            if (r.Count < 8) return null;
            var rot = k * Panorama.Kabsch(r, rp) * kInv;
            var v = new[] { rot.M00, rot.M01, rot.M02, rot.M10, rot.M11, rot.M12, rot.M20, rot.M21, rot.M22 };
            // Divides by M22 so the matrix matches the homography convention with m[8] = 1.
            for (int i = 0; i < 9; i++) v[i] /= rot.M22;
            best = v;
            bestK = 0;
            for (int i = 0; i < pa.Length; i++)
            {
                var (gx, gy) = Apply(v, pa[i].X, pa[i].Y);
                double er = (gx - pb[i].X) * (gx - pb[i].X) + (gy - pb[i].Y) * (gy - pb[i].Y);
                // Squared reprojection error against the squared threshold; 2.5 px gives 6.25.
                inl[i] = er < thr * thr;
                if (inl[i]) bestK++;
            }
        }
        return (best!, bestK);
    }

    static (double, double) Apply(double[] m, double x, double y)
    {
        // Projective division by the third row.
        double d = m[6] * x + m[7] * y + m[8];
        return ((m[0] * x + m[1] * y + m[2]) / d, (m[3] * x + m[4] * y + m[5]) / d);
    }

    /// <summary>
    /// ECC rigid (Euclidean) alignment of the moving frame to the reference, optionally
    /// restricted to a mask. Returns the moving→reference homography, or null when the
    /// estimate fails.
    /// </summary>
    static double[]? EccEuclidean(Mat moving, Mat reference, Mat? mask)
    {
        try
        {
            // ECC starts from the identity warp and refines it iteratively.
            using var warp = Mat.Eye(2, 3, MatType.CV_32FC1).ToMat();
            using var refMat = new Mat();
            using var movMat = new Mat();
            reference.ConvertTo(refMat, MatType.CV_32FC1);
            moving.ConvertTo(movMat, MatType.CV_32FC1);
            // The reference is the template, so the resulting warp maps reference coordinates into
            // the moving frame; 5 is the Gaussian prefilter size.
            Cv2.FindTransformECC(refMat, movMat, warp, MotionTypes.Euclidean,
                new TermCriteria(CriteriaTypes.Count | CriteriaTypes.Eps, 100, 1e-5), mask, 5);
            double a00 = warp.At<float>(0, 0), a01 = warp.At<float>(0, 1), a02 = warp.At<float>(0, 2);
            double a10 = warp.At<float>(1, 0), a11 = warp.At<float>(1, 1), a12 = warp.At<float>(1, 2);
            // moving→reference: invert the affine
            double det = a00 * a11 - a01 * a10;
            if (Math.Abs(det) < 1e-9) return null;
            // Inverse of the 2×2 part; the translation becomes −A⁻¹t.
            double i00 = a11 / det, i01 = -a01 / det, i10 = -a10 / det, i11 = a00 / det;
            return new double[] { i00, i01, -(i00 * a02 + i01 * a12), i10, i11, -(i10 * a02 + i11 * a12), 0, 0, 1 };
        }
        catch { return null; }
    }

    static float[] LumPlane(float[] rgb, int count, double scale)
    {
        var o = new float[count];
        // The scale lets a moving frame's luminance be expressed at the reference exposure.
        for (int i = 0; i < count; i++) o[i] = (float)(Lum(rgb, i) * scale);
        return o;
    }

    static double Max3(float[] rgb, int i) => Math.Max(rgb[i * 3], Math.Max(rgb[i * 3 + 1], rgb[i * 3 + 2]));
    /// <summary>
    /// Cheap luminance with weights 1/4, 1/2, 1/4.
    /// </summary>
    static double Lum(float[] rgb, int i) => 0.25 * rgb[i * 3] + 0.5 * rgb[i * 3 + 1] + 0.25 * rgb[i * 3 + 2];
    static double SmoothStep(double a, double b, double x)
    {
        // Cubic ease between a and b; SmoothStep(0, 0.02, 0.01) gives t = 0.5 and result 0.5.
        double t = Math.Clamp((x - a) / (b - a), 0, 1);
        return t * t * (3 - 2 * t);
    }

    static double SampleLow(float[] img, int w, int h, double x, double y)
    {
        // Shifts to pixel-centre coordinates and clamps to w − 1.001 so x0 + 1 stays inside the
        // row.
        x = Math.Clamp(x - 0.5, 0, w - 1.001);
        y = Math.Clamp(y - 0.5, 0, h - 1.001);
        int x0 = (int)x, y0 = (int)y;
        double fx = x - x0, fy = y - y0;
        return (img[y0 * w + x0] * (1 - fx) + img[y0 * w + x0 + 1] * fx) * (1 - fy)
             + (img[(y0 + 1) * w + x0] * (1 - fx) + img[(y0 + 1) * w + x0 + 1] * fx) * fy;
    }

    /// <summary>Square max filter of radius <paramref name="r"/>, clamped at the edges.</summary>
    static float[] Dilate(float[] src, int w, int h, int r)
    {
        var dst = new float[src.Length];
        Parallel.For(0, h, y =>
        {
            for (int x = 0; x < w; x++)
            {
                // Starting at 0 assumes non-negative input, which holds for ghost values.
                float mx = 0;
                for (int dy = -r; dy <= r; dy++)
                    for (int dx = -r; dx <= r; dx++)
                    {
                        int sx = Math.Clamp(x + dx, 0, w - 1);
                        int sy = Math.Clamp(y + dy, 0, h - 1);
                        mx = Math.Max(mx, src[sy * w + sx]);
                    }
                dst[y * w + x] = mx;
            }
        });
        return dst;
    }

    /// <summary>Two passes of a separable box blur of radius <paramref name="r"/>.</summary>
    static float[] Blur(float[] src, int w, int h, int r)
    {
        var tmp = new float[src.Length];
        var dst = new float[src.Length];
        for (int pass = 0; pass < 2; pass++)
        {
            // The second pass reads dst horizontally into tmp before its vertical step overwrites
            // dst, so reusing the buffer is sound.
            var from = pass == 0 ? src : dst;
            Parallel.For(0, h, y =>
            {
                for (int x = 0; x < w; x++)
                {
                    double sum = 0;
                    for (int d = -r; d <= r; d++)
                        sum += from[y * w + Math.Clamp(x + d, 0, w - 1)];
                    tmp[y * w + x] = (float)(sum / (2 * r + 1));
                }
            });
            Parallel.For(0, h, y =>
            {
                for (int x = 0; x < w; x++)
                {
                    double sum = 0;
                    for (int d = -r; d <= r; d++)
                        sum += tmp[Math.Clamp(y + d, 0, h - 1) * w + x];
                    dst[y * w + x] = (float)(sum / (2 * r + 1));
                }
            });
        }
        return dst;
    }
}
