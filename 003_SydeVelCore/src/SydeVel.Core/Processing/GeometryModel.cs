using SydeVel.Core.Color;
using SydeVel.Core.Lens;
using SydeVel.Core.Raw;
using SydeVel.Core.Settings;

namespace SydeVel.Core.Processing;

/// <summary>
/// The optical and display geometry of one render, shared by the GPU warp (Warp.hlsl, filled into
/// <see cref="WarpCB"/> by RenderPipeline.BuildWarp) and the CPU mappings <see cref="MapTToS"/> / <see cref="MapSToT"/>.
/// <para>
/// All positions are continuous pixel coordinates, y down: pixel (i, j) covers [i, i+1) × [j, j+1), its centre is
/// (i + 0.5, j + 0.5). Spaces:
/// S = sensor pixels as decoded (raw.Width × raw.Height, never rotated);
/// O = the recorded (distorted) image turned into the display orientation (sensor flip, Rotation90, flips), same pixel
/// size as S, lens centre at the frame centre (<see cref="CenterX"/>, <see cref="CenterY"/>);
/// C = the lens-corrected (undistorted) camera plane, same frame and units as O;
/// T = the output frame of the edited geometry (straighten, perspective, aspect, scale and auto-fill applied), uncropped,
/// <see cref="Width"/> × <see cref="Height"/> = the oriented sensor size; <see cref="CropPixels"/> is a rectangle in T.
/// With identity settings T = O = C = the oriented sensor pixels.
/// </para>
/// </summary>
public sealed class GeometryModel
{
    private const double FullFrameDiagonalMm = 43.2666; // √(36² + 24²)

    private static readonly Mat3 Cw = new(0, -1, 0, 1, 0, 0, 0, 0, 1);        // quarter turn clockwise (y down)
    private static readonly Mat3 MirrorX = Mat3.Diagonal(-1, 1, 1);
    private static readonly Mat3 MirrorY = Mat3.Diagonal(1, -1, 1);
    private static readonly Mat3 Transpose = new(0, 1, 0, 1, 0, 0, 0, 0, 1);

    private Mat3 _cToT;
    private Affine _sToO;

    private GeometryModel() { }

    /// <summary>T-frame size: the sensor size in display orientation.</summary>
    public int Width { get; private init; }
    public int Height { get; private init; }

    /// <summary>Crop rectangle in T pixels; (0, 0, Width, Height) when the crop is not applied.</summary>
    public (double X, double Y, double Width, double Height) CropPixels { get; private init; }

    /// <summary>Focal length in T pixels (the corrected camera's focal times the fill and user scale); estimated from a
    /// 35 mm lens when the EXIF has no focal length, so never 0.</summary>
    public double FocalPx { get; private set; }

    /// <summary>The lens profile found (override or auto-detected); null for unknown lenses and lens-corrected merges.</summary>
    public LensProfile? Lens { get; private init; }

    /// <summary>Zoom applied so that the warped frame has no empty corners (1 = none).</summary>
    public double FillScale { get; private set; } = 1;

    /// <summary>Homography T → C (column vectors: (cx, cy, cz) = TToC·(tx, ty, 1), then divide by cz).</summary>
    public Mat3 TToC { get; private set; }

    /// <summary>Affine O → S (the inverse of the orientation).</summary>
    public Affine OToS { get; private init; }

    /// <summary>Lens centre in O/C pixels.</summary>
    public double CenterX { get; private init; }
    public double CenterY { get; private init; }

    /// <summary>O/C pixel distance → lensfun normalised radius (r = 1 at half the short side of the calibration
    /// sensor, derated by its crop factor and aspect ratio).</summary>
    public double NormScale { get; private init; }

    public DistortionModel DistModel { get; private init; }

    /// <summary>poly3 (k1, 0, 0), poly5 (k1, k2, 0), ptlens (a, b, c), already times DistortionAmount / 100.</summary>
    public double[] DistTerms { get; private init; } = new double[3];

    /// <summary>Manual distortion: the radius is scaled by (1 + ManualK·ρ²), ρ = distance·InvHalfDiagonal;
    /// ManualDistortion +100 (corrects barrel) gives −0.15.</summary>
    public double ManualK { get; private init; }

    /// <summary>None when the profile has no TCA or ProfileChromaticAberration is off.</summary>
    public TcaModel TcaModel { get; private init; }

    /// <summary>(vr, vb, cr, cb, br, bb); linear (kr, kb, 0, 0, 0, 0); none (1, 1, 0, 0, 0, 0).</summary>
    public double[] TcaTerms { get; private init; } = [1, 1, 0, 0, 0, 0];

    /// <summary>Added to the red / blue radius factor: ManualCaRed/Blue × 2·10⁻⁵.</summary>
    public double ManualRed { get; private init; }
    public double ManualBlue { get; private init; }

    /// <summary>pa (k1, k2, k3) over r = distance·InvHalfDiagonal (rescaled from the calibration crop), or null.</summary>
    public double[]? VigTerms { get; private init; }

    /// <summary>VignettingAmount / 100.</summary>
    public double VigAmount { get; private init; }

    /// <summary>ManualVignetting / 100: EV added at the corners, growing with r².</summary>
    public double ManualVignetteEv { get; private init; }

    /// <summary>1 / half the sensor diagonal in pixels.</summary>
    public double InvHalfDiagonal { get; private init; }

    public double SensorWidth { get; private init; }
    public double SensorHeight { get; private init; }

    /// <summary>
    /// Builds the geometry of one render: the lens profile (<see cref="LensSettings.LensOverride"/>, else auto-detected
    /// from the metadata, interpolated at the shot's focal length and aperture), the sensor flip combined with the
    /// geometry settings, and with <paramref name="autoFill"/> the zoom that keeps the frame free of empty corners.
    /// <paramref name="includeUserStraighten"/> = false leaves the straighten angle out.
    /// </summary>
    public static GeometryModel Create(RawImage raw, EditSettings s, LensDatabase db, bool applyCrop,
                                       bool includeUserStraighten, bool autoFill)
    {
        var g = s.Geometry;
        var ls = s.Lens;
        var meta = raw.Metadata;
        bool hasMake = meta.Make.Length > 0;

        LensProfile? lens = raw.LensCorrected ? null
            : ls.LensOverride is { } id ? db.FindById(id)
            : hasMake ? db.AutoDetect(meta.Lens, meta.LensMake, meta.Make, meta.Model, meta.LensMinFocal,
                meta.LensMaxFocal, 0, meta.Aperture)
            : null;
        double crop = (hasMake ? db.FindCamera(meta.Make, meta.Model)?.CropFactor : null)
            ?? (meta.FocalLength35 > 0 && meta.FocalLength > 0 ? meta.FocalLength35 / meta.FocalLength
                : lens?.CropFactor ?? 1.0);
        var corr = lens != null && ls.ProfileEnabled
            ? LensDatabase.Interpolate(lens, crop, meta.FocalLength, meta.Aperture)
            : null;

        int w = raw.Width, h = raw.Height;
        double halfDiag = 0.5 * Math.Sqrt((double)w * w + (double)h * h);
        double imageAspect = (double)Math.Max(w, h) / Math.Min(w, h);
        double calibAspect = corr?.CalibAspect ?? imageAspect;
        double calibCrop = corr?.CalibCrop ?? crop;

        // Orientation: O = D·(S − sensor centre) + O centre, D orthogonal.
        var d = Orientation(raw.Flip, g);
        bool swap = Math.Abs(d.M00) < 0.5;
        int ow = swap ? h : w, oh = swap ? w : h;
        double ocx = ow / 2.0, ocy = oh / 2.0;
        var oToS = new Affine(d.M00, d.M10, w / 2.0 - d.M00 * ocx - d.M10 * ocy,
                              d.M01, d.M11, h / 2.0 - d.M01 * ocx - d.M11 * ocy);

        double amount = ls.DistortionAmount / 100;
        double vq = corr != null ? corr.VignettingCalibCrop / crop : 1;
        var model = new GeometryModel
        {
            Width = ow,
            Height = oh,
            CropPixels = applyCrop
                ? (g.Crop.X * ow, g.Crop.Y * oh, g.Crop.Width * ow, g.Crop.Height * oh)
                : (0, 0, ow, oh),
            Lens = lens,
            OToS = oToS,
            CenterX = ocx,
            CenterY = ocy,
            NormScale = calibCrop / crop * Math.Sqrt(calibAspect * calibAspect + 1) / halfDiag,
            DistModel = corr?.DistortionModel ?? DistortionModel.None,
            DistTerms = corr?.DistortionTerms.Select(t => t * amount).ToArray() ?? new double[3],
            ManualK = -0.15 * ls.ManualDistortion / 100,
            TcaModel = ls.ProfileChromaticAberration ? corr?.TcaModel ?? TcaModel.None : TcaModel.None,
            TcaTerms = ls.ProfileChromaticAberration && corr is { TcaModel: not TcaModel.None }
                ? (double[])corr.TcaTerms.Clone() : [1, 1, 0, 0, 0, 0],
            ManualRed = ls.ManualCaRed * 2e-5,
            ManualBlue = ls.ManualCaBlue * 2e-5,
            VigTerms = corr?.VignettingTerms is { } v
                ? [v[0] * vq * vq, v[1] * Math.Pow(vq, 4), v[2] * Math.Pow(vq, 6)] : null,
            VigAmount = ls.VignettingAmount / 100,
            ManualVignetteEv = ls.ManualVignetting / 100,
            InvHalfDiagonal = 1 / halfDiag,
            SensorWidth = w,
            SensorHeight = h,
        };
        model._sToO = Invert(oToS);

        // Focal length of C in pixels: real focal in 35 mm terms over the full-frame diagonal.
        double focalMm = corr?.RealFocal > 0 ? corr.RealFocal : meta.FocalLength;
        double focal35 = focalMm > 0 ? focalMm * crop : meta.FocalLength35 > 0 ? meta.FocalLength35 : 35;
        double fC = focal35 / FullFrameDiagonalMm * 2 * halfDiag;
        var rot = CameraRotation(includeUserStraighten ? g.Angle : 0, g.PerspectiveVertical * 0.3,
            g.PerspectiveHorizontal * 0.3);
        var k = Mat3.Diagonal(fC, fC, 1);
        var back = new Mat3(1, 0, ocx, 0, 1, ocy, 0, 0, 1) * k * rot.Transpose() * k.Inverse();
        double ax = Math.Pow(2, g.Aspect / 200);
        void SetZoom(double z)
        {
            // T → centred, undo zoom and aspect (x·2^(a/200), y·2^(−a/200)), undo the camera rotation, → C.
            model.TToC = back * new Mat3(1 / (z * ax), 0, -ocx / (z * ax), 0, ax / z, -ocy * ax / z, 0, 0, 1);
            model._cToT = model.TToC.Inverse();
        }

        double fill = 1;
        if (autoFill)
        {
            SetZoom(1);
            if (!model.FrameInside())
            {
                double lo = 1, hi = 2;
                for (SetZoom(hi); !model.FrameInside() && hi < 64; SetZoom(hi))
                {
                    lo = hi;
                    hi *= 2;
                }
                for (int i = 0; i < 40; i++)
                {
                    double mid = (lo + hi) / 2;
                    SetZoom(mid);
                    if (model.FrameInside()) hi = mid; else lo = mid;
                }
                fill = hi;
            }
        }

        double zoom = fill * g.Scale / 100;
        SetZoom(zoom);
        model.FillScale = fill;
        model.FocalPx = fC * zoom;
        return model;
    }

    /// <summary>
    /// Rotation applied to camera rays (x right, y down, z forward): roll about z, then pitch about x, then yaw about y,
    /// R = Ry(yaw)·Rx(pitch)·Rz(roll), each positive angle turning +x towards +y, +y towards +z, +z towards +x. The
    /// corrected view of a pixel p is K·R·K⁻¹·p; a positive roll turns the picture clockwise on screen.
    /// </summary>
    public static Mat3 CameraRotation(double rollDeg, double pitchDeg, double yawDeg)
    {
        double r = rollDeg * Math.PI / 180, p = pitchDeg * Math.PI / 180, y = yawDeg * Math.PI / 180;
        var rz = new Mat3(Math.Cos(r), -Math.Sin(r), 0, Math.Sin(r), Math.Cos(r), 0, 0, 0, 1);
        var rx = new Mat3(1, 0, 0, 0, Math.Cos(p), -Math.Sin(p), 0, Math.Sin(p), Math.Cos(p));
        var ry = new Mat3(Math.Cos(y), 0, Math.Sin(y), 0, 1, 0, -Math.Sin(y), 0, Math.Cos(y));
        return ry * rx * rz;
    }

    /// <summary>
    /// The display orientation as clockwise quarter turns applied after an optional left-right mirror: the LibRaw
    /// flip (bit 4 transpose, 2 mirror rows, 1 mirror columns: 3 = 180°, 5 = 90° counter-clockwise, 6 = 90° clockwise)
    /// followed by Rotation90 (clockwise), FlipHorizontal and FlipVertical. An odd turn count swaps width and height.
    /// </summary>
    public static (int QuarterTurns, bool Mirrored) TotalOrientation(int sensorFlip, GeometrySettings g)
    {
        var m = Orientation(sensorFlip, g);
        bool mirrored = m.Determinant < 0;
        if (mirrored)
        {
            m = m * MirrorX;
        }

        int turns = m.M00 > 0.5 ? 0 : m.M10 > 0.5 ? 1 : m.M00 < -0.5 ? 2 : 3;
        return (turns, mirrored);
    }

    /// <summary>
    /// T → S for one point: the CPU form of the per-pixel warp in Warp.hlsl (CSWarp). The shader follows these steps,
    /// with the <see cref="WarpCB"/> fields RenderPipeline.BuildWarp fills from this model:
    /// <list type="number">
    /// <item>p = output pixel centre (DTid.xy + 0.5); t = (dot(OutToT0.xyz, (p, 1)), dot(OutToT1.xyz, (p, 1))) in T px.</item>
    /// <item>h = (dot(H0.xyz, (t, 1)), dot(H1.xyz, (t, 1)), dot(H2.xyz, (t, 1))); c = h.xy / h.z (C px; H = TToC rows).</item>
    /// <item>d = c − Lens0.xy (centre); ρ = |d|·Misc.z (InvHalfDiagonal, 1 at the sensor corner);
    ///   r = |d|·Lens0.z (NormScale, lensfun normalised undistorted radius).</item>
    /// <item>lensfun distortion from the corrected radius r to the recorded one, factor f(r) by Lens0.w:
    ///   0 none: 1; 1 poly3: 1 − k1 + k1·r²; 2 poly5: 1 + k1·r² + k2·r⁴; 3 ptlens: a·r³ + b·r² + c·r + 1 − a − b − c,
    ///   with (k1, k2, ·) or (a, b, c) = Lens1.xyz; then the manual term: f ·= 1 + Lens1.w·ρ² (ManualK).
    ///   o = Lens0.xy + d·f is the green sample position in O px (the point returned here, after step 6).</item>
    /// <item>TCA about the centre, on the recorded normalised radius rd = r·f: red at Lens0.xy + (o − Lens0.xy)·kR,
    ///   kR = TcaR.y + TcaR.z·rd + TcaR.w·rd² + TcaB.x (ManualRed); blue likewise with
    ///   kB = TcaB.y + TcaB.z·rd + TcaB.w·rd² + Misc.x (ManualBlue). The linear model has zero c/b terms and no model
    ///   carries (1, 1, 0, 0, 0, 0), so the formula needs no branch on TcaR.x.</item>
    /// <item>Each of the three positions to S: s = (dot(OToS0.xyz, (o, 1)), dot(OToS1.xyz, (o, 1))) in full-resolution
    ///   sensor px; texel position = s·SrcMap.x − SrcMap.zw, sampled bilinearly at (texel)/OutSize.zw (s0); R from the red
    ///   position, G from o, B from the blue position.</item>
    /// <item>Vignetting at the recorded position, ρo = |o − Lens0.xy|·Misc.z: v = Vig.x·ρo² + Vig.y·ρo⁴ + Vig.z·ρo⁶,
    ///   gain = pow(max(1 + v, 0.05), −Vig.w) (Vig.w = VigAmount; lensfun pa: recorded = true·(1 + v)),
    ///   times exp2(Misc.y·ρo²) (ManualVignetteEv). RGB ·= gain.</item>
    /// <item>When the green position s lies outside [0, Misc.w] × [0, Misc2.x] (SensorWidth × SensorHeight) or h.z ≤ 0,
    ///   write (0, 0, 0, 0); otherwise (rgb, 1). No tone: the output stays linear.</item>
    /// </list>
    /// </summary>
    public (double X, double Y) MapTToS(double x, double y)
    {
        var c = TToC.Mul(new Vec3(x, y, 1));
        double dx = c.X / c.Z - CenterX, dy = c.Y / c.Z - CenterY;
        double f = Factor(Math.Sqrt(dx * dx + dy * dy));
        return OToS.Map(CenterX + dx * f, CenterY + dy * f);
    }

    /// <summary>S → T, the inverse of <see cref="MapTToS"/>; the distortion is inverted by Newton iteration.</summary>
    public (double X, double Y) MapSToT(double x, double y)
    {
        var (ox, oy) = _sToO.Map(x, y);
        double dx = ox - CenterX, dy = oy - CenterY;
        double rd = Math.Sqrt(dx * dx + dy * dy);
        double r = rd;
        for (int i = 0; i < 30 && rd > 0; i++)
        {
            const double e = 1e-3;
            double err = r * Factor(r) - rd;
            double slope = ((r + e) * Factor(r + e) - (r - e) * Factor(r - e)) / (2 * e);
            r -= err / slope;
            if (Math.Abs(err) < 1e-9)
            {
                break;
            }
        }

        double k = rd > 0 ? r / rd : 1 / Factor(0);
        var t = _cToT.Mul(new Vec3(CenterX + dx * k, CenterY + dy * k, 1));
        return (t.X / t.Z, t.Y / t.Z);
    }

    /// <summary>Recorded / corrected radius at a corrected distance (px) from the centre: profile times manual term.</summary>
    private double Factor(double dist)
    {
        double r = dist * NormScale, r2 = r * r;
        double[] k = DistTerms;
        double f = DistModel switch
        {
            DistortionModel.Poly3 => 1 - k[0] + k[0] * r2,
            DistortionModel.Poly5 => 1 + k[0] * r2 + k[1] * r2 * r2,
            DistortionModel.PtLens => k[0] * r2 * r + k[1] * r2 + k[2] * r + 1 - k[0] - k[1] - k[2],
            _ => 1,
        };
        double rho = dist * InvHalfDiagonal;
        return f * (1 + ManualK * rho * rho);
    }

    /// <summary>True when the whole T border maps inside the sensor.</summary>
    private bool FrameInside()
    {
        const int n = 32;
        for (int i = 0; i <= n; i++)
        {
            double u = Width * (double)i / n, v = Height * (double)i / n;
            foreach (var (x, y) in new[] { (u, 0.0), (u, (double)Height), (0.0, v), ((double)Width, v) })
            {
                if (TToC.Mul(new Vec3(x, y, 1)).Z <= 0)
                {
                    return false;
                }

                var (sx, sy) = MapTToS(x, y);
                if (sx < -1e-6 || sy < -1e-6 || sx > SensorWidth + 1e-6 || sy > SensorHeight + 1e-6)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>Sensor-centred → display-centred orientation matrix (2×2 in the upper left).</summary>
    private static Mat3 Orientation(int flip, GeometrySettings g)
    {
        var sensor = ((flip & 4) != 0 ? Transpose : Mat3.Identity) * ((flip & 2) != 0 ? MirrorY : Mat3.Identity)
            * ((flip & 1) != 0 ? MirrorX : Mat3.Identity);
        var m = sensor;
        for (int i = 0; i < (g.Rotation90 & 3); i++)
        {
            m = Cw * m;
        }

        if (g.FlipVertical)
        {
            m = MirrorY * m;
        }

        if (g.FlipHorizontal)
        {
            m = MirrorX * m;
        }

        return m;
    }

    private static Affine Invert(Affine a)
    {
        double det = a.A * a.E - a.B * a.D;
        double ia = a.E / det, ib = -a.B / det, id = -a.D / det, ie = a.A / det;
        return new Affine(ia, ib, -(ia * a.C + ib * a.F), id, ie, -(id * a.C + ie * a.F));
    }
}
