/*
 * Develops decoded sensor data into preview, export and analysis images through a chain of GPU
 * compute passes. Each render uploads the raw through SetRaw and builds a cached working-space
 * source: prepare, demosaic or downsample, camera-to-working color, then noise reduction. It then
 * applies retouch spots, warps the result through the geometry model, computes low-resolution
 * tonality bases, and runs the develop and output passes before reading pixels back. Textures stay
 * in fields between renders, and string keys built from the settings decide when the source,
 * reduced source, haze estimate, curves and LUT are rebuilt. Constant buffer slot 0 is rewritten
 * before each dispatch that reads it.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using SydeVel.Core.Color;
using SydeVel.Core.Gpu;
using SydeVel.Core.Lens;
using SydeVel.Core.Raw;
using SydeVel.Core.Settings;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace SydeVel.Core.Processing;

/// <summary>
/// The full GPU render path. One instance per active editor; textures are kept alive between renders
/// and reallocated only when the source or output size changes.
/// </summary>
public sealed class RenderPipeline : IDisposable
{
    /// <summary>
    /// Device, context, shader cache and texture helpers used by every pass; Dispose releases only
    /// the pipeline's own resources and leaves this context alive.
    /// </summary>
    private readonly GpuContext _gpu;

    // uploaded sensor data
    private RawImage? _raw;
    /// <summary>
    /// Sensor samples as uploaded by SetRaw: a single 16-bit channel for Bayer data, four 16-bit
    /// channels otherwise; replaced whenever a different RawImage object arrives.
    /// </summary>
    private GpuTexture? _rawTex;
    /// <summary>
    /// Structured buffer of per-position black levels read by the Bayer prepare shaders through
    /// _patternSrv; holds a single zero element when the raw has no pattern black table.
    /// </summary>
    private ID3D11Buffer? _patternBuf;
    private ID3D11ShaderResourceView? _patternSrv;

    // demosaicing scratch (reused between levels)
    private GpuTexture? _cfa, _hpf, _lpf, _dirs, _green, _partial, _cam;
    // level-reduced source scratch
    private GpuTexture? _half, _down, _down2;

    // working image (camera-linear RGB)
    private GpuTexture? _work;
    /// <summary>
    /// Working-space source after color conversion and noise reduction; reused while _srcKey still
    /// equals the key EnsureSource computes for the request.
    /// </summary>
    private GpuTexture? _src;
    /// <summary>
    /// Null forces EnsureSource to rebuild; cleared by SetRaw, by RenderCameraAnalysis (which
    /// overwrites _half) and around RenderLinearFrame.
    /// </summary>
    private string? _srcKey;
    /// <summary>
    /// Level the cached source was built at, recorded together with its key.
    /// </summary>
    private int _srcLevel;

    // noise reduction scratch
    private GpuTexture? _ycc0, _ycc1, _ycc2, _ycc3, _ycc4, _acc0, _acc1;

    // geometry warp and local bases
    private GpuTexture? _geo, _geoLow, _an0, _tmpA, _tmpB, _bases0, _bases1;

    // display image and per-frame outputs
    private GpuTexture? _disp;
    /// <summary>
    /// Export resize intermediates: the horizontal pass writes target width by source height, the
    /// vertical pass the final size.
    /// </summary>
    private GpuTexture? _resH, _resV;
    /// <summary>
    /// _out8 is the 8-bit preview target; _out16 and _out8e are the 16-bit and 8-bit export
    /// targets.
    /// </summary>
    private GpuTexture? _out8, _out16, _out8e;
    /// <summary>
    /// 1024 32-bit bins accumulated by the output shader, created once by EnsureHistogram and
    /// copied to _histStaging for CPU reads.
    /// </summary>
    private ID3D11Buffer? _histBuf;
    private ID3D11Buffer? _histStaging;
    private ID3D11UnorderedAccessView? _histUav;

    // curve and 3D LUT resources
    private string? _userCurveKey, _filmCurveKey;
    /// <summary>
    /// Curve lookup textures baked from the user levels and curves and from the film look; null
    /// when nothing was baked, which the develop constants report as a zero flag.
    /// </summary>
    private ID3D11Texture1D? _userCurveTex, _filmCurveTex;
    private ID3D11ShaderResourceView? _userCurveSrv, _filmCurveSrv;
    /// <summary>
    /// Path of the active 3D LUT or null; compared with the requested path so the .cube file is
    /// only loaded again when the path changes.
    /// </summary>
    private string? _lutPath;
    private ID3D11Texture3D? _lutTex;
    private ID3D11ShaderResourceView? _lutSrv;
    /// <summary>
    /// Edge length of the loaded 3D LUT passed to the develop shader; zero when no LUT is loaded.
    /// </summary>
    private int _lutSize;

    // scene haze estimate (cached per source + crop)
    private string? _atmosKey;
    /// <summary>
    /// Last atmospheric light estimate; (1,1,1) is neutral, and it is recomputed only when
    /// _atmosKey no longer matches.
    /// </summary>
    private Vector3 _atmos = new(1f);

    /// <summary>Exposure offset (EV) applied on top of the slider value.</summary>
    public double BaselineExposure { get; set; } = 0.3;

    /// <summary>Decoded sensor data currently on the GPU, or null.</summary>
    public RawImage? CurrentRaw => _raw;

    /// <summary>Shared GPU context.</summary>
    public GpuContext Gpu => _gpu;

    /// <summary>Lens profile database used by this pipeline.</summary>
    public LensDatabase LensDb { get; set; } = LensDatabase.Default;

    /// <summary>
    /// Auto white balance gains keyed by raw path plus object hash, so each raw is analyzed once
    /// per pipeline instance.
    /// </summary>
    private readonly Dictionary<string, Vec3> _autoWb = new();

    /// <summary>
    /// Only stores the context; every GPU resource is created lazily during the first render that
    /// needs it.
    /// </summary>
    public RenderPipeline(GpuContext gpu)
    {
        _gpu = gpu;
    }

    /// <summary>
    /// Uploads sensor data if it isn't already resident. Called at the start of every render.
    /// </summary>
    public void SetRaw(RawImage raw)
    {
        // Identity, not content, is compared: the same object means its textures are already
        // resident, while a new RawImage of the same file is uploaded again.
        if (ReferenceEquals(raw, _raw))
        {
            return;
        }

        // The previous upload and its pattern views are released before the new raw replaces them;
        // the views go before the buffer they point into.
        _rawTex?.Dispose();
        _patternSrv?.Dispose();
        _patternBuf?.Dispose();
        _patternSrv = null;
        _patternBuf = null;
        _raw = raw;
        // These keys describe the full source, the reduced source and the haze estimate, all
        // derived from the previous sensor data, so they are invalidated here.
        _srcKey = null;
        _lowKey = null;
        _atmosKey = null;

        // Bayer data is one 16-bit sample per pixel (row pitch Width*2 bytes); the other two
        // branches upload four 16-bit channels per pixel (pitch Width*8), as half floats when the
        // decoder produced them, otherwise as unsigned integers.
        if (raw.IsBayer)
        {
            _rawTex = _gpu.CreateTexture<ushort>(raw.Width, raw.Height, Format.R16_UInt,
                raw.Bayer!, raw.Width * 2);
        }
        else if (raw.RgbaHalf != null)
        {
            _rawTex = _gpu.CreateTexture<Half>(raw.Width, raw.Height, Format.R16G16B16A16_Float,
                raw.RgbaHalf, raw.Width * 8);
        }
        else
        {
            _rawTex = _gpu.CreateTexture<ushort>(raw.Width, raw.Height, Format.R16G16B16A16_UInt,
                raw.Rgba, raw.Width * 8);
        }

        // Without a pattern black table a one-element buffer is still created so the shader slot
        // always has a view; PrepareCB Pattern.y tells the shader whether the table is real.
        _patternBuf = _gpu.CreateStructuredBuffer(raw.PatternBlack ?? new float[1]);
        _patternSrv = _gpu.Device.CreateShaderResourceView(_patternBuf, new ShaderResourceViewDescription
        {
            Format = Format.Unknown,
            ViewDimension = Vortice.Direct3D.ShaderResourceViewDimension.Buffer,
            Buffer = new BufferShaderResourceView
            {
                FirstElement = 0,
                NumElements = (uint)Math.Max(raw.PatternBlack?.Length ?? 1, 1),
            },
        });
    }

    // ------------------------------------------------------------------
    // White balance
    // ------------------------------------------------------------------

    /// <summary>Resolves the full dcraw multiplier set for the current WB settings.</summary>
    public Vec3 ResolveWhiteBalance(RawImage raw, WhiteBalanceSettings wb)
    {
        // Returns dcraw-style channel multipliers. Custom and preset modes need the raw's
        // XYZ-to-camera matrix to turn a temperature and tint into multipliers; without a matrix
        // they fall back to the camera's as-shot multipliers.
        switch (wb.Mode)
        {
            case WhiteBalanceMode.AsShot:
                return raw.CameraMultipliers;
            case WhiteBalanceMode.Auto:
                return ComputeAutoWhiteBalance(raw);
            case WhiteBalanceMode.Custom:
                return raw.HasColorMatrix
                    ? ColorMath.MultipliersFromCct(raw.XyzToCam, wb.Temperature, wb.Tint)
                    : raw.CameraMultipliers;
            default:
                // Each preset mode maps to a fixed temperature and tint, then follows the same
                // conversion as Custom.
                var (cct, tint) = ColorMath.PresetCct(wb.Mode);
                return raw.HasColorMatrix
                    ? ColorMath.MultipliersFromCct(raw.XyzToCam, cct, tint)
                    : raw.CameraMultipliers;
        }
    }

    /// <summary>Gets the Kelvin / Tint slider values corresponding to a resolved WB state.</summary>
    public (double Cct, double Tint) DescribeWhiteBalance(RawImage raw, WhiteBalanceSettings wb)
    {
        // Custom already stores the slider values, so they are returned unchanged.
        if (wb.Mode == WhiteBalanceMode.Custom)
        {
            return (wb.Temperature, wb.Tint);
        }

        // Presets report their fixed temperature and tint without consulting the raw.
        if (wb.Mode is not (WhiteBalanceMode.AsShot or WhiteBalanceMode.Auto))
        {
            return ColorMath.PresetCct(wb.Mode);
        }

        // As-shot and auto cannot be expressed as a temperature without a color matrix, so a
        // neutral 5500 K with zero tint is shown.
        if (!raw.HasColorMatrix)
        {
            return (5500, 0);
        }

        // Otherwise the multipliers are resolved (auto may run the GPU analysis pass) and
        // converted back to temperature and tint.
        return ColorMath.CctFromMultipliers(raw.XyzToCam, ResolveWhiteBalance(raw, wb));
    }

    /// <summary>
    /// Automatic white balance. This estimates the scene illuminant from the signal itself: on a small proxy we
    /// exclude clipped and strongly chromatic pixels, weight the remainder by luminance, then iterate the
    /// channel gains a few times to settle on the true neutral. Result is cached per raw.
    /// </summary>
    public Vec3 ComputeAutoWhiteBalance(RawImage raw)
    {
        // Path plus object hash code means two RawImage instances of the same file get separate
        // cache entries.
        var key = raw.Path + "|" + raw.GetHashCode();
        if (_autoWb.TryGetValue(key, out var cached))
        {
            return cached;
        }

        // The analysis pass reads _rawTex, so this raw must be resident first; this may replace
        // the textures of whichever raw was active before.
        SetRaw(raw);
        // Unit-multiplier sensor RGB at most 512 px on the longer edge, four floats per pixel.
        var (lw, lh, analysis) = RenderCameraAnalysis(raw, 512);

        // Starts from the daylight multipliers. Each of four rounds re-filters the pixels with the
        // current gains, then sets the red and blue gains so their weighted sums match green;
        // green stays at 1.
        Vec3 gains = raw.DaylightMultipliers;
        for (var iter = 0; iter < 4; iter++)
        {
            double sr = 0, sg = 0, sb = 0, sw = 0;
            for (var i = 0; i < lw * lh; i++)
            {
                var r = analysis[i * 4 + 0];
                var g = analysis[i * 4 + 1];
                var b = analysis[i * 4 + 2];
                // Pixels with any channel near clipping are skipped, since clipped channels no
                // longer carry the illuminant's color.
                if (r > 0.95f || g > 0.95f || b > 0.95f)
                {
                    continue;
                }

                // Filtering is judged on balanced values, but the sums below use unbalanced
                // values, so each new gain is an absolute ratio rather than a correction on top of
                // the previous one.
                var dr = r * gains.X;
                var dg = g;
                var db = b * gains.Z;
                var luma = (dr + dg + db) / 3.0;
                // Very dark pixels are dominated by noise and are left out.
                if (luma < 0.02)
                {
                    continue;
                }

                // Chroma is the mean pairwise channel difference relative to luma. Example:
                // balanced (0.5, 0.4, 0.3) has luma 0.4 and differences 0.1+0.1+0.2=0.4, so
                // 0.4/1.2≈0.33: kept in the first round (limit 0.6), rejected in later rounds
                // (limit 0.25).
                var chroma = (Math.Abs(dr - dg) + Math.Abs(db - dg) + Math.Abs(dr - db)) / (3.0 * luma);
                var maxChroma = iter == 0 ? 0.6 : 0.25;
                if (chroma > maxChroma)
                {
                    continue;
                }

                // Square-root weighting counts brighter pixels more, but less than in proportion
                // to their luma.
                var weight = Math.Sqrt(luma);
                sr += r * weight;
                sg += g * weight;
                sb += b * weight;
                sw += weight;
            }

            // When no pixel survived or the red or blue sum is zero, the gains from the previous
            // round (or the daylight start) are kept.
            if (sw < 1e-6 || sr <= 0 || sb <= 0)
            {
                break;
            }

            // Example: weighted sums r=0.2, g=0.4, b=0.25 give gains (2.0, 1, 1.6).
            gains = new Vec3(sg / sr, 1.0, sg / sb);
        }

        _autoWb[key] = gains;
        return gains;
    }

    // ------------------------------------------------------------------
    // Camera analysis pass (for auto-WB): sensor data with unit multipliers, downsampled to at most
    // maxSize. No color transform, no geometry, no tone.
    // ------------------------------------------------------------------

    private (int Width, int Height, float[] Rgba) RenderCameraAnalysis(RawImage raw, int maxSize)
    {
        // Bayer data is first reduced to one RGB pixel per 2×2 block, so the size tracking starts
        // at half the sensor dimensions.
        var levelW = raw.IsBayer ? raw.Width / 2 : raw.Width;
        var levelH = raw.IsBayer ? raw.Height / 2 : raw.Height;
        // Unit multipliers leave the channels unbalanced so the auto white balance loop measures
        // the raw channel ratios.
        var mul = new Vec3(1, 1, 1);

        // sensor data at half size (Bayer) or full size (RGB)
        RunPrepare(raw, level: 1, mul, ref _half);
        // _half may also be the cached source of EnsureSource, and it was just overwritten, so the
        // source key is dropped to force a rebuild.
        _srcKey = null;
        var cur = _half!;
        // Halves until the longer edge fits, rounding odd sizes up. Example: a 6000×4000 Bayer raw
        // starts at 3000×2000 and goes 1500×1000, 750×500, 375×250.
        while (Math.Max(levelW, levelH) > maxSize)
        {
            var nw = (levelW + 1) / 2;
            var nh = (levelH + 1) / 2;
            // Each step allocates a fresh texture and frees the previous one, except the shared
            // _half scratch, which must outlive this method.
            var next = _gpu.CreateTexture(nw, nh, Format.R32G32B32A32_Float, uav: true, srv: true);
            _gpu.SetConstants(0, new PrepareCB { Size = new I4(nw, nh, levelW, levelH) });
            _gpu.Dispatch(_gpu.Shader("Prepare.hlsl", "CSDownsample2x"), nw, nh,
                [null, null, null, cur.Srv], [null, next.Uav]);
            if (!ReferenceEquals(cur, _half))
            {
                cur.Dispose();
            }

            cur = next;
            levelW = nw;
            levelH = nh;
        }

        // Sixteen bytes per pixel: four 32-bit floats.
        var data = new byte[levelW * levelH * 16];
        _gpu.Readback(cur, data, 16);
        if (!ReferenceEquals(cur, _half))
        {
            cur.Dispose();
        }

        var rgba = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(data).ToArray();
        return (levelW, levelH, rgba);
    }

    // ------------------------------------------------------------------
    // Processing pipeline
    // ------------------------------------------------------------------

    private void RunPrepare(RawImage raw, int level, Vec3 mul, ref GpuTexture? halfTarget, SourceRoi? roi = null)
    {
        // Shared constants: CFA layout code, a flag for the per-position black table, four
        // per-channel black levels, the reciprocal of each channel's black-to-white range for
        // normalization, and the multipliers with green repeated in the fourth slot.
        var cb = new PrepareCB
        {
            Pattern = new U4(raw.Filters, raw.PatternBlack != null ? 1u : 0, 0, 0),
            Black = new Vector4(raw.Black[0], raw.Black[1], raw.Black[2], raw.Black[3]),
            InvRange = new Vector4(
                1f / (raw.White - raw.Black[0]),
                1f / (raw.White - raw.Black[1]),
                1f / (raw.White - raw.Black[2]),
                1f / (raw.White - raw.Black[3])),
            WbMul = new Vector4((float)mul.X, (float)mul.Y, (float)mul.Z, (float)mul.Y),
        };

        // Non-Bayer data skips black subtraction and the pattern table: samples are scaled by
        // 1/65535 and written at full size whatever the level argument is.
        if (!raw.IsBayer)
        {
            cb.Size = new I4(raw.Width, raw.Height, raw.Width, raw.Height);
            cb.InvRange = new Vector4(1.0f / 65535);
            cb.Black = Vector4.Zero;
            var target = _gpu.Ensure(ref halfTarget, raw.Width, raw.Height, Format.R32G32B32A32_Float);
            _gpu.SetConstants(0, cb);
            // Half-float and integer inputs are bound to different SRV slots, matching the two
            // entry points.
            if (raw.RgbaHalf != null)
            {
                _gpu.Dispatch(_gpu.Shader("Prepare.hlsl", "CSLinearRgbFloat"), raw.Width, raw.Height,
                    [null, null, null, null, _rawTex!.Srv], [null, target.Uav]);
            }
            else
            {
                _gpu.Dispatch(_gpu.Shader("Prepare.hlsl", "CSLinearRgb"), raw.Width, raw.Height,
                    [null, null, _rawTex!.Srv], [null, target.Uav]);
            }
            return;
        }

        // Full resolution writes single-channel CFA samples for the requested region into _cfa,
        // which RunDemosaic then reads; halfTarget is left untouched on this path.
        if (level == 0)
        {
            var region = roi ?? SourceRoi.Full(raw);

            // Immutable source region. raw.Width and raw.Height remain the coordinate-system dimensions;
            // the output dimensions belong to this request.
            cb.Size = new I4(region.W, region.H, raw.Width, raw.Height);
            // The region origin lets the shader index the CFA layout and the black table in sensor
            // coordinates; pattern sizes are clamped to at least 1.
            cb.Offset = new I4(region.X, region.Y, Math.Max(raw.PatternWidth, 1), Math.Max(raw.PatternHeight, 1));
            var cfa = _gpu.Ensure(ref _cfa, region.W, region.H, Format.R32_Float);
            _gpu.SetConstants(0, cb);
            _gpu.Dispatch(_gpu.Shader("Prepare.hlsl", "CSPrepareCfa"), region.W, region.H,
                [_rawTex!.Srv, _patternSrv!], [cfa.Uav]);
            return;
        }

        // Reduced levels start from a half-size RGB image: one pixel per 2×2 sensor block.
        {
            // Every reduced Bayer level starts here; integer division drops a trailing odd row or
            // column.
            var nw = raw.Width / 2;
            var nh = raw.Height / 2;
            cb.Size = new I4(nw, nh, raw.Width, raw.Height);
            cb.Offset = new I4(0, 0, Math.Max(raw.PatternWidth, 1), Math.Max(raw.PatternHeight, 1));
            var target = _gpu.Ensure(ref halfTarget, nw, nh, Format.R32G32B32A32_Float);
            _gpu.SetConstants(0, cb);
            _gpu.Dispatch(_gpu.Shader("Prepare.hlsl", "CSHalfSize"), nw, nh,
                [_rawTex!.Srv, _patternSrv!], [null, target.Uav]);
        }
    }

    /// <summary>
    /// Turns _cfa, filled by the level-0 RunPrepare, into float RGB in _cam. Bilinear is one pass;
    /// otherwise five passes run, each reading the CFA plus earlier intermediates (high-pass,
    /// low-pass, directions, green, partial color), so their order must stay as written.
    /// </summary>
    private void RunDemosaic(RawImage raw, DemosaicMethod method, int w, int h)
    {
        var rgb = _gpu.Ensure(ref _cam, w, h, Format.R32G32B32A32_Float);
        _gpu.SetConstants(0, new DemosaicCB
        {
            Size = new I4(w, h, 0, 0),
            Pattern = new U4(raw.Filters, 0, 0, 0),
        });
        var cfaSrv = _cfa!.Srv;

        if (method == DemosaicMethod.Bilinear)
        {
            _gpu.Dispatch(_gpu.Shader("Demosaic.hlsl", "CSBilinear"), w, h, [cfaSrv], [rgb.Uav]);
            return;
        }

        // Scratch textures for the multi-pass method are kept in fields and reused while the size
        // stays the same.
        var hpf = _gpu.Ensure(ref _hpf, w, h, Format.R32G32B32A32_Float);
        var lpf = _gpu.Ensure(ref _lpf, w, h, Format.R32_Float);
        var dirs = _gpu.Ensure(ref _dirs, w, h, Format.R32G32_Float);
        var green = _gpu.Ensure(ref _green, w, h, Format.R32_Float);
        var partial = _gpu.Ensure(ref _partial, w, h, Format.R32G32B32A32_Float);

        _gpu.Dispatch(_gpu.Shader("Demosaic.hlsl", "CSRcdPass1"), w, h, [cfaSrv], [null, hpf.Uav, lpf.Uav]);
        _gpu.Dispatch(_gpu.Shader("Demosaic.hlsl", "CSRcdPass2"), w, h, [cfaSrv, hpf.Srv],
            [null, null, null, dirs.Uav]);
        _gpu.Dispatch(_gpu.Shader("Demosaic.hlsl", "CSRcdPass3"), w, h, [cfaSrv, null, lpf.Srv, dirs.Srv],
            [null, null, null, null, green.Uav]);
        _gpu.Dispatch(_gpu.Shader("Demosaic.hlsl", "CSRcdPass4"), w, h, [cfaSrv, null, null, dirs.Srv, green.Srv],
            [partial.Uav]);
        _gpu.Dispatch(_gpu.Shader("Demosaic.hlsl", "CSRcdPass5"), w, h,
            [cfaSrv, null, null, dirs.Srv, green.Srv, partial.Srv], [rgb.Uav]);
    }

    /// <summary>
    /// Source key: everything that is baked into the working-space source texture (file, level, source
    /// region, demosaic method, highlight mode, white balance and noise reduction settings).
    /// </summary>
    private static string SourceKey(RawImage raw, int level, EditSettings s, Vec3 mul, SourceRoi roi)
    {
        // Holds every setting that changes the pixels of _src; multipliers and noise values are
        // formatted with fixed precision so tiny float differences still hit the cache. Retouch,
        // geometry and tone are absent because they act after the source.
        var d = s.Detail;
        return string.Join('|', raw.Path, raw.GetHashCode(), level, roi,
            s.Raw.Demosaic, s.Raw.Highlights,
            mul.X.ToString("F5"), mul.Z.ToString("F5"),
            d.NoiseMethod, d.LumaStrength.ToString("F1"), d.LumaDetail.ToString("F1"), d.ChromaStrength.ToString("F1"));
    }

    /// <summary>
    /// Builds the working-space source: prepare → (Bayer at full resolution: demosaic) → downsample to the
    /// level → camera-to-working color → noise reduction. Cached by <see cref="SourceKey"/>.
    /// </summary>
    private GpuTexture EnsureSource(RawImage raw, EditSettings s, int level, SourceRoi? roiArg = null)
    {
        // Resolved on every call, so auto mode may trigger the analysis pass when _autoWb has no
        // entry yet.
        var mul = ResolveWhiteBalance(raw, s.WhiteBalance);
        // A region is honoured only for Bayer data at level 0; reduced levels use SourceRoi.Zero
        // and non-Bayer data the full frame. The chosen region enters the key and is stored in
        // _srcRoi for later coordinate mapping.
        var roi = level == 0 && raw.IsBayer && roiArg.HasValue ? roiArg.Value : SourceRoi.Full(raw);
        if (level > 0)
        {
            roi = SourceRoi.Zero;
        }
        var key = SourceKey(raw, level, s, mul, roi);
        if (key == _srcKey && _src != null)
        {
            return _src;
        }

        GpuTexture src;
        int w, h;

        // Non-Bayer data is prepared at full size and halved once per level, so level 2 gives a
        // quarter of each dimension.
        if (!raw.IsBayer)
        {
            RunPrepare(raw, 0, mul, ref _half);
            src = _half!;
            w = raw.Width;
            h = raw.Height;
            for (var lv = 0; lv < level; lv++)
            {
                src = Downsample(src, ref w, ref h, ref _down, ref _down2);
            }
        }
        else
        {
            // Level 0 Bayer demosaics only the requested region, so the source size equals the
            // region size.
            if (level == 0)
            {
                RunPrepare(raw, 0, mul, ref _half, roi);
                RunDemosaic(raw, s.Raw.Demosaic, roi.W, roi.H);
                src = _cam!;
                w = roi.W;
                h = roi.H;
            }
            else
            {
                // Each level is filtered from its parent level, starting at the half-size image.
                RunPrepare(raw, level, mul, ref _half);
                // Level 1 is the half-size image itself; each further level halves again, e.g.
                // level 3 of a 6000-wide sensor is 3000 → 1500 → 750.
                src = _half!;
                w = raw.Width / 2;
                h = raw.Height / 2;
                for (var lv = 1; lv < level; lv++)
                {
                    src = Downsample(src, ref w, ref h, ref _down, ref _down2);
                }
            }
        }

        // camera-linear → working RGB, then noise reduction (both full-crop, warp-independent)
        var work = _gpu.Ensure(ref _work, w, h, Format.R16G16B16A16_Float);
        // Color conversion writes into _work and noise reduction into _src; only _src is cached
        // and returned.
        RunCameraToWorking(raw, s, mul, src, work, w, h);
        _src = RunNoiseReduction(raw, s, work, w, h, level);
        _srcKey = key;
        _srcLevel = level;
        _srcRoi = roi;
        return _src;
    }

    /// <summary>Color-space normalization: camera native → rec.2020, with smooth-mode highlight reconstruction.</summary>
    private void RunCameraToWorking(RawImage raw, EditSettings s, Vec3 mul, GpuTexture cam, GpuTexture work, int w, int h)
    {
        // Camera-linear mode only divides out the white balance multipliers, leaving camera RGB;
        // otherwise camera RGB goes through the raw's camera-to-Rec.709 matrix and on to Rec.2020.
        var m = _cameraLinear
            ? Mat3.Diagonal(1 / mul.X, 1 / mul.Y, 1 / mul.Z)
            : ColorMath.Rec709ToRec2020 * raw.RgbCam;
        // The smallest multiplier is the shared clip level. Mode 2 is forced for camera-linear or
        // HDR sources; otherwise it is 1 when a highlight mode other than Clip is chosen, and 0
        // for Clip.
        var clip = (float)Math.Min(Math.Min(mul.X, mul.Y), mul.Z);
        _gpu.SetConstants(0, new ColorCB
        {
            Size = new I4(w, h, 0, 0),
            ClipLevels = new Vector4((float)mul.X, (float)mul.Y, (float)mul.Z, clip),
            M0 = m.Row(0), M1 = m.Row(1), M2 = m.Row(2),
            Mode = new U4(_cameraLinear || raw.IsHdr ? 2u : s.Raw.Highlights != HighlightMode.Clip ? 1u : 0u, 0, 0, 0),
        });
        _gpu.Dispatch(_gpu.Shader("Color.hlsl", "CSCameraToWorking"), w, h, [cam.Srv], [work.Uav]);
    }

    /// <summary>
    /// A reduced source bounded to ~1700 px on the longer edge, regardless of the display size. Used for
    /// the local bases and for analysis renders, where per-frame cost has to stay low.
    /// </summary>
    private (GpuTexture Source, int Level) EnsureLowSource(RawImage raw, EditSettings s)
    {
        // Picks the smallest level from 1 to 4 at which the longer sensor edge shifted right by
        // the level is at most 1700. Example: 6000 px gives 3000 at level 1 and 1500 at level 2,
        // so level 2.
        var mul = ResolveWhiteBalance(raw, s.WhiteBalance);
        var level = 1;
        while (Math.Max(raw.Width, raw.Height) >> level > 1700 && level < 4)
        {
            level++;
        }
        // The key omits demosaic and noise settings because this path never demosaics or denoises;
        // it holds only what changes these pixels.
        var key = string.Join('|', raw.Path, level, s.Raw.Highlights,
            mul.X.ToString("F5"), mul.Z.ToString("F5"));
        if (key == _lowKey && _lowSrc != null)
        {
            return (_lowSrc, _lowLevel);
        }

        // Like EnsureSource, downsample repeatedly from higher-resolution sensor/source data.
        GpuTexture src;
        int w, h;
        // Bayer data starts from the half-size image as level 1, other data from full size as
        // level 0; both then halve to the chosen level. Separate scratch fields keep this cache
        // independent of the display source.
        if (raw.IsBayer)
        {
            RunPrepare(raw, 1, mul, ref _lowHalf);
            src = _lowHalf!;
            w = raw.Width / 2;
            h = raw.Height / 2;
            for (var lv = 1; lv < level; lv++)
            {
                src = Downsample(src, ref w, ref h, ref _lowDownA, ref _lowDownB);
            }
        }
        else
        {
            RunPrepare(raw, 0, mul, ref _lowHalf);
            src = _lowHalf!;
            w = raw.Width;
            h = raw.Height;
            for (var lv = 0; lv < level; lv++)
            {
                src = Downsample(src, ref w, ref h, ref _lowDownA, ref _lowDownB);
            }
        }

        // The color-converted result stays in _lowSrc and is returned directly, without noise
        // reduction.
        var work = _gpu.Ensure(ref _lowSrc, w, h, Format.R16G16B16A16_Float);
        RunCameraToWorking(raw, s, mul, src, work, w, h);

        _lowKey = key;
        _lowLevel = level;
        return (work, level);
    }

    /// <summary>Retouch happens on the working image in source coordinates, before any warp.</summary>
    private GpuTexture ApplyRetouch(RawImage raw, EditSettings s, GpuTexture src, int level)
    {
        // Without spots the source passes through, and the retouch cache is left as it is.
        var spots = s.Retouch.Spots;
        if (spots.Count == 0)
        {
            return src;
        }

        // Chains the current source key with the serialized spot list, so a new source or any spot
        // edit reruns both retouch passes.
        var key = _srcKey + "|" + System.Text.Json.JsonSerializer.Serialize(spots);
        if (key == _retKey && _srcRet != null)
        {
            return _srcRet;
        }

        // Eight floats per spot: target center in sensor pixels, radius relative to width (at
        // least one pixel), feather clamped to 0.02..1, source center, opacity clamped to 0..1,
        // and 1 for clone mode, 0 otherwise.
        var data = new float[spots.Count * 8];
        for (var i = 0; i < spots.Count; i++)
        {
            var sp = spots[i];
            data[i * 8 + 0] = (float)(sp.X * raw.Width);
            data[i * 8 + 1] = (float)(sp.Y * raw.Height);
            data[i * 8 + 2] = (float)Math.Max(sp.Radius * raw.Width, 1);
            data[i * 8 + 3] = (float)Math.Clamp(sp.Feather, 0.02, 1);
            data[i * 8 + 4] = (float)(sp.SourceX * raw.Width);
            data[i * 8 + 5] = (float)(sp.SourceY * raw.Height);
            data[i * 8 + 6] = (float)Math.Clamp(sp.Opacity, 0, 1);
            data[i * 8 + 7] = sp.Mode == RetouchMode.Clone ? 1 : 0;
        }

        // The spot buffer is rebuilt on every cache miss.
        _spotSrv?.Dispose();
        _spotBuf?.Dispose();
        (_spotBuf, _spotSrv) = _gpu.CreateStructured(data, 8);

        // The ring buffer holds 32 float4 entries per spot and only grows, to at least 8192
        // entries, so small spot counts never reallocate it.
        var ringEntries = spots.Count * 32;
        if (ringEntries > _ringCapacity)
        {
            _ringUav?.Dispose();
            _ringSrv?.Dispose();
            _ringBuf?.Dispose();
            _ringCapacity = Math.Max(ringEntries, 8192);
            (_ringBuf, _ringSrv, _ringUav) = _gpu.CreateRwFloat4(_ringCapacity);
        }

        // Pixel positions are stored at full resolution; at reduced level they must be scaled down, and
        // source positions shift by the crop offset (the working image already starts at the crop origin).
        var mapScale = 1.0 / (1 << level);
        // At level 0 with a region starting at x=1024 the map is (1, 1024, …); at level 2 the
        // region is zero and the scale is 0.25.
        var roi = _srcRoi;
        _gpu.SetConstants(0, new RetouchCB
        {
            Size = new I4(src.Width, src.Height, spots.Count, 0),
            Map = new Vector4((float)mapScale, (float)(roi.X * mapScale), (float)(roi.Y * mapScale), 0),
        });
        // One thread group per spot fills the ring buffer from the source; the apply pass reads
        // it, so this dispatch must come first.
        _gpu.DispatchGroups(_gpu.Shader("Retouch.hlsl", "CSRing"), spots.Count, 1, [src.Srv, _spotSrv], [null, _ringUav]);

        // The result goes into _srcRet, separate from _src, so the unretouched source stays cached
        // for the next spot edit.
        var target = _gpu.Ensure(ref _srcRet, src.Width, src.Height, Format.R16G16B16A16_Float);
        _gpu.Dispatch(_gpu.Shader("Retouch.hlsl", "CSApply"), src.Width, src.Height,
            [src.Srv, _spotSrv, _ringSrv], [target.Uav]);
        _retKey = key;
        return target;
    }

    /// <summary>
    /// Ping-pongs between two scratch textures, writing into whichever one src is not, so a pass
    /// never overwrites its input. Sizes round up, e.g. 3001 becomes 1501, and w and h are updated
    /// in place for the caller's loop.
    /// </summary>
    private GpuTexture Downsample(GpuTexture src, ref int w, ref int h,
                                  ref GpuTexture? a, ref GpuTexture? b)
    {
        var nw = (w + 1) / 2;
        var nh = (h + 1) / 2;
        var target = ReferenceEquals(src, a)
            ? _gpu.Ensure(ref b, nw, nh, Format.R32G32B32A32_Float)
            : _gpu.Ensure(ref a, nw, nh, Format.R32G32B32A32_Float);
        _gpu.SetConstants(0, new PrepareCB { Size = new I4(nw, nh, w, h) });
        _gpu.Dispatch(_gpu.Shader("Prepare.hlsl", "CSDownsample2x"), nw, nh,
            [null, null, null, src.Srv], [null, target.Uav]);
        w = nw;
        h = nh;
        return target;
    }

    /// <summary>
    /// Works in a luma/chroma space: converts to ycc0, optionally denoises luma with non-local
    /// means or bilateral filtering, optionally runs an à-trous wavelet pass for chroma (and luma
    /// in Wavelet mode), then converts back using both the result and the original ycc0.
    /// </summary>
    private GpuTexture RunNoiseReduction(RawImage raw, EditSettings s, GpuTexture work, int w, int h, int level)
    {
        var d = s.Detail;
        var lumaOn = d.NoiseMethod != NoiseReductionMethod.Off && d.LumaStrength > 0;
        var chromaOn = d.ChromaStrength > 0 && d.NoiseMethod != NoiseReductionMethod.Off;
        var outTex = _gpu.Ensure(ref _src, w, h, Format.R16G16B16A16_Float);
        // With both parts off the working image is copied into _src unchanged, so callers receive
        // the same texture either way.
        if (!lumaOn && !chromaOn)
        {
            _gpu.Context.CopyResource(outTex.Texture, work.Texture);
            return outTex;
        }

        // Noise sigma scales with the square root of ISO relative to 800, limited to 0.35..3;
        // unknown ISO counts as 400. Example: ISO 3200 gives 2, ISO 50 gives 0.25 raised to 0.35.
        var iso = raw.Metadata.Iso > 0 ? raw.Metadata.Iso : 400f;
        var sigmaScale = Math.Clamp(Math.Sqrt(iso / 800.0), 0.35, 3.0);
        // This factor halves with each level; luma sigmas use it directly.
        var levelScale = Math.Pow(0.5, level);

        var ycc0 = _gpu.Ensure(ref _ycc0, w, h, Format.R16G16B16A16_Float);
        var ycc1 = _gpu.Ensure(ref _ycc1, w, h, Format.R16G16B16A16_Float);
        var ycc2 = _gpu.Ensure(ref _ycc2, w, h, Format.R16G16B16A16_Float);
        var ycc3 = _gpu.Ensure(ref _ycc3, w, h, Format.R16G16B16A16_Float);
        var ycc4 = _gpu.Ensure(ref _ycc4, w, h, Format.R16G16B16A16_Float);
        var detailA = _gpu.Ensure(ref _acc0, w, h, Format.R16G16B16A16_Float);
        var detailB = _gpu.Ensure(ref _acc1, w, h, Format.R16G16B16A16_Float);

        var cb = new DenoiseCB { Size = new I4(w, h, 0, 0) };
        _gpu.SetConstants(0, cb);

        _gpu.Dispatch(_gpu.Shader("Denoise.hlsl", "CSToYcc"), w, h, [work.Srv], [ycc0.Uav]);
        GpuTexture current = ycc0;

        // Sliders 0..100 map to 0..1; e.g. strength 50 at ISO 800 and level 0 gives a sigma of
        // 0.5×0.05×1×1 = 0.025.
        var lumaStrength = d.LumaStrength / 100.0;
        if (lumaOn && d.NoiseMethod == NoiseReductionMethod.NonLocalMeans)
        {
            cb.Params = new Vector4((float)(lumaStrength * 0.05 * sigmaScale * levelScale), 0, 0, 0);
            _gpu.SetConstants(0, cb);
            // wider search window at full resolution
            var nlm = level == 0
                ? _gpu.Shader("Denoise.hlsl", "CSNlm", ("NLM_SEARCH", "6"), ("NLM_PATCH", "1"))
                : _gpu.Shader("Denoise.hlsl", "CSNlm", ("NLM_SEARCH", "4"), ("NLM_PATCH", "1"));
            _gpu.Dispatch(nlm, w, h, [current.Srv], [ycc1.Uav]);
            current = ycc1;
        }
        else if (lumaOn && d.NoiseMethod == NoiseReductionMethod.Bilateral)
        {
            cb.Params = new Vector4((float)(lumaStrength * 0.05 * sigmaScale * levelScale), 0, 0, 0);
            _gpu.SetConstants(0, cb);
            _gpu.Dispatch(_gpu.Shader("Denoise.hlsl", "CSBilateral"), w, h, [current.Srv], [ycc1.Uav]);
            current = ycc1;
        }

        var doWavelet = lumaOn && d.NoiseMethod == NoiseReductionMethod.Wavelet;
        if (chromaOn || doWavelet)
        {
            // Luma sigma is nonzero only in Wavelet mode; chroma sigma falls with the square root
            // of the level factor rather than in proportion to it.
            var lumaSigma = doWavelet ? lumaStrength * 0.03 * sigmaScale * levelScale : 0.0;
            var chromaSigma = d.ChromaStrength / 100.0 * 0.035 * sigmaScale * Math.Sqrt(levelScale);
            // per-scale threshold multipliers; reduced levels run fewer scales
            double[] lumaThreshMul = [1.0, 0.45, 0.25, 0.15, 0.10];
            double[] chromaThreshMul = [1.0, 0.85, 0.65, 0.50, 0.35];
            // Five scales at level 0, four at level 1, three at level 2 and beyond.
            var scales = 5 - Math.Min(level, 2);

            var filterIn = current;
            var filterOut = ycc2;
            var detailIn = detailA;
            var detailOut = detailB;
            // Scale i uses a step of 2^i. The filtered image ping-pongs between ycc2 and ycc3 and
            // the detail between detailA and detailB; the first scale has no prior detail and sets
            // Params.w to 1.
            for (var i = 0; i < scales; i++)
            {
                cb.Size = new I4(w, h, 1 << i, i);
                cb.Params = new Vector4(0, 0, 0.05f, i == 0 ? 1 : 0);
                cb.Thresh = new Vector4(
                    (float)(lumaSigma * lumaThreshMul[i]),
                    (float)(chromaSigma * chromaThreshMul[i]),
                    0,
                    0);
                _gpu.SetConstants(0, cb);
                _gpu.Dispatch(_gpu.Shader("Denoise.hlsl", "CSAtrous"), w, h,
                    [filterIn.Srv, null, i == 0 ? null : detailIn.Srv], [filterOut.Uav, detailOut.Uav]);
                filterIn = filterOut;
                filterOut = ReferenceEquals(filterOut, ycc2) ? ycc3 : ycc2;
                var t = detailIn;
                detailIn = detailOut;
                detailOut = t;
            }

            // residual base + accumulated detail
            cb.Size = new I4(w, h, 0, 0);
            // The combine pass joins the last coarse residual with the accumulated detail.
            _gpu.SetConstants(0, cb);
            var combined = ycc4;
            _gpu.Dispatch(_gpu.Shader("Denoise.hlsl", "CSAtrousCombine"), w, h,
                [filterIn.Srv, null, detailIn.Srv], [combined.Uav]);
            current = combined;
        }

        // Luma detail is passed only when luma denoising ran; otherwise its amount is zero.
        cb.Size = new I4(w, h, 0, 0);
        cb.Params = new Vector4(0, lumaOn ? (float)(d.LumaDetail / 100.0 * 0.5) : 0, 0, 0);
        _gpu.SetConstants(0, cb);
        _gpu.Dispatch(_gpu.Shader("Denoise.hlsl", "CSFromYcc"), w, h, [current.Srv, ycc0.Srv], [outTex.Uav]);
        return outTex;
    }

    // ------------------------------------------------------------------
    // Geometry
    // ------------------------------------------------------------------

    private WarpCB BuildWarp(GeometryModel geo, Affine outToT, int outW, int outH, GpuTexture src, int level,
                             SourceRoi roi)
    {
        // The model computes positions in full-resolution source pixels; the working image is at 1/2^level.
        var s = 1.0 / (1 << level);
        // Packs two affines (output → T and O → S), the 3×3 T → C transform, distortion, TCA and
        // vignetting terms, and a source map holding the 1/2^level scale with the region origin at
        // that scale.
        var tToC = geo.TToC;

        // TCA: lens terms plus the user's red/blue sliders.
        var tca = geo.TcaTerms;
        // A geometry without vignetting terms passes zeros.
        var vig = geo.VigTerms ?? [0, 0, 0];

        // TCA terms are split by index parity: even indices go with red, odd ones with blue.
        return new WarpCB
        {
            OutSize = new I4(outW, outH, src.Width, src.Height),
            OutToT0 = outToT.Row0,
            OutToT1 = outToT.Row1,
            H0 = tToC.Row(0),
            H1 = tToC.Row(1),
            H2 = tToC.Row(2),
            Lens0 = new Vector4((float)geo.CenterX, (float)geo.CenterY, (float)geo.NormScale, (int)geo.DistModel),
            Lens1 = new Vector4((float)geo.DistTerms[0], (float)geo.DistTerms[1], (float)geo.DistTerms[2],
                (float)geo.ManualK),
            TcaR = new Vector4((int)geo.TcaModel, (float)tca[0], (float)tca[2], (float)tca[4]),
            TcaB = new Vector4((float)geo.ManualRed, (float)tca[1], (float)tca[3], (float)tca[5]),
            Vig = new Vector4((float)vig[0], (float)vig[1], (float)vig[2], (float)geo.VigAmount),
            OToS0 = geo.OToS.Row0,
            OToS1 = geo.OToS.Row1,
            SrcMap = new Vector4((float)s, 0, (float)(roi.X * s), (float)(roi.Y * s)),
            Misc = new Vector4((float)geo.ManualBlue, (float)geo.ManualVignetteEv, (float)geo.InvHalfDiagonal,
                (float)geo.SensorWidth),
            Misc2 = new Vector4((float)geo.SensorHeight, 0, 0, 0),
        };
    }

    /// <summary>
    /// Samples src through the geometry model into every pixel of target, whose size is the output
    /// size.
    /// </summary>
    private void RunWarp(GeometryModel geo, Affine outToT, GpuTexture target, GpuTexture src, int level,
                         SourceRoi roi)
    {
        _gpu.SetConstants(0, BuildWarp(geo, outToT, target.Width, target.Height, src, level, roi));
        _gpu.Dispatch(_gpu.Shader("Warp.hlsl", "CSWarp"), target.Width, target.Height, [src.Srv], [target.Uav]);
    }

    // ------------------------------------------------------------------
    // Local tonality bases
    // ------------------------------------------------------------------

    /// <summary>
    /// Maps a low-resolution texture (at most <paramref name="maxSide"/> on the longer edge) onto the crop,
    /// or onto the whole uncropped frame when <paramref name="fullFrame"/> is set.
    /// </summary>
    private (Affine LowToT, int W, int H) LowResMapping(GeometryModel geo, bool fullFrame,
                                                           int maxSide = 768)
    {
        // Example: a 6000×4000 crop with maxSide 768 gives a scale of 0.128, a 768×512 texture,
        // and 7.8125 T-units per low-res pixel.
        double cx, cy, cw, ch;
        if (fullFrame)
        {
            (cx, cy, cw, ch) = (0.0, 0.0, geo.Width, geo.Height);
        }
        else
        {
            (cx, cy, cw, ch) = geo.CropPixels;
        }
        var e = maxSide / Math.Max(cw, ch);
        // At least 8 pixels per side, so a very thin crop still yields a usable texture.
        var w = Math.Max(8, (int)Math.Round(cw * e));
        var h = Math.Max(8, (int)Math.Round(ch * e));
        var lowToT = new Affine(cw / w, 0, cx, 0, ch / h, cy);
        return (lowToT, w, h);
    }

    /// <summary>
    /// Box filter via two separable passes (horizontal, then vertical).
    /// </summary>
    private void Box(GpuTexture input, GpuTexture tmp, GpuTexture output, int radius)
    {
        // Input is read only by the first pass, so output may be the same texture as input (used
        // below); tmp must differ from both.
        var w = input.Width;
        var h = input.Height;
        _gpu.SetConstants(0, new LocalCB { Size = new I4(w, h, radius, 0) });
        _gpu.Dispatch(_gpu.Shader("Local.hlsl", "CSBoxH"), w, h, [input.Srv], [tmp.Uav]);
        _gpu.Dispatch(_gpu.Shader("Local.hlsl", "CSBoxV"), w, h, [tmp.Srv], [output.Uav]);
    }

    private GpuTexture ComputeBases(RawImage raw, GeometryModel geo, EditSettings s, double exposureMul,
                                    bool fullFrame, out Vector3 atmos)
    {
        // Bases come from the reduced source warped onto the low-res grid; SourceRoi.Zero because
        // that source always covers the full sensor.
        var (lowToT, w, h) = LowResMapping(geo, fullFrame);
        var low = _gpu.Ensure(ref _geoLow, w, h, Format.R16G16B16A16_Float);
        // Bases are coarse tonality estimates, so they are computed from the reduced source.
        var (src, srcLevel) = EnsureLowSource(raw, s);
        RunWarp(geo, lowToT, low, src, srcLevel, SourceRoi.Zero);

        atmos = new Vector3(1f);
        // Dehaze within half a slider step of zero counts as off.
        var dehaze = System.Math.Abs(s.Tone.Dehaze) > 0.5;
        if (dehaze)
        {
            // The warped low-res depends on exactly this (source + crop + symmetric geometry), not on output size.
            var key = _lowKey + "|" + string.Join(',', geo.CropPixels) + geo.TToC.M00.ToString("F6") +
                geo.TToC.M01.ToString("F6") + fullFrame;
            // The estimate needs a CPU readback, so it is refreshed only when the reduced source,
            // crop, first row of T→C or full-frame mode changes.
            if (key != _atmosKey)
            {
                _atmos = EstimateAtmosphericLight(low);
                _atmosKey = key;
            }

            atmos = _atmos;
        }

        var fmt = Format.R32G32B32A32_Float;
        var analysis = _gpu.Ensure(ref _an0, w, h, fmt);
        var tmpA = _gpu.Ensure(ref _tmpA, w, h, fmt);
        var tmpB = _gpu.Ensure(ref _tmpB, w, h, fmt);
        var bases0 = _gpu.Ensure(ref _bases0, w, h, fmt);
        var bases1 = _gpu.Ensure(ref _bases1, w, h, fmt);

        // The exposure multiplier and atmospheric light (neutral when dehaze is off) are handed to
        // the analysis shader.
        var cb = new LocalCB
        {
            Size = new I4(w, h, 0, 0),
            Params = new Vector4(0, 0.6f, 0, (float)exposureMul),
            Atmos = new Vector4(atmos, 0),
        };
        _gpu.SetConstants(0, cb);
        _gpu.Dispatch(_gpu.Shader("Local.hlsl", "CSAnalyze"), w, h, [low.Srv], [analysis.Uav]);

        // Bases ping-pong between bases0/bases1; start by clearing bases0.
        _gpu.Context.ClearUnorderedAccessView(bases0.Uav, new Vector4(0, 0, 0, 0));
        // Base channels are filled one pass at a time, each pass reading the current bases and
        // writing the other texture.
        GpuTexture cur = bases0;
        GpuTexture next = bases1;

        // Radii follow the longer low-res side; at 768 the guided radii are 30 and 9, the dehaze
        // radius 7 and the halation radius 12.
        var k = System.Math.Max(w, h);

        // Guided filter writing one channel of the bases.
        void Guided(int radius, float eps, int channel)
        {
            // Each call reuses tmpA and tmpB, overwriting the scratch of the previous call, and
            // swaps cur and next at the end.
            Box(analysis, tmpA, tmpB, radius); // spatial mean → meanG
            _gpu.SetConstants(0, new LocalCB { Size = new I4(w, h, radius, 0), Params = new Vector4(eps, 0, 0, 0) });
            _gpu.Dispatch(_gpu.Shader("Local.hlsl", "CSGuidedAB"), w, h, [tmpB.Srv], [tmpA.Uav]); // (a,b)
            Box(tmpA, tmpB, tmpA, radius); // mean_a, mean_b
            _gpu.SetConstants(0, new LocalCB { Size = new I4(w, h, radius, channel) });
            _gpu.Dispatch(_gpu.Shader("Local.hlsl", "CSGuidedOut"), w, h, [tmpA.Srv, analysis.Srv, cur.Srv], [next.Uav]);
            (cur, next) = (next, cur);
        }

        // r≈4% and r≈1.2% of the longer side
        Guided(System.Math.Max(2, k * 4 / 100), eps: 0.25f, channel: 0);
        Guided(System.Math.Max(1, k * 12 / 1000), eps: 0.08f, channel: 1);

        if (dehaze)
        {
            // Dark channel prior transmission: the spatial minimum (not mean) of the airlight-normalized
            // channels, at ~1% of the longer side. Feeds base channel 2.
            var r = System.Math.Max(1, k / 100);
            // The box smoothing that follows uses twice the minimum-filter radius.
            _gpu.SetConstants(0, new LocalCB { Size = new I4(w, h, r, 0) });
            _gpu.Dispatch(_gpu.Shader("Local.hlsl", "CSMinH"), w, h, [analysis.Srv], [tmpA.Uav]);
            _gpu.Dispatch(_gpu.Shader("Local.hlsl", "CSMinV"), w, h, [tmpA.Srv], [tmpB.Uav]);
            Box(tmpB, tmpA, tmpB, r * 2); // soften the blockiness
            _gpu.SetConstants(0, new LocalCB { Size = new I4(w, h, r, 2) });
            _gpu.Dispatch(_gpu.Shader("Local.hlsl", "CSCopyChannels"), w, h, [tmpB.Srv, null, cur.Srv], [next.Uav]);
            (cur, next) = (next, cur);
        }

        // Halation runs only for film looks with a positive Halation value.
        var film = FilmLooks.Find(s.Film.PresetId);
        if (film != null && film.Halation > 0)
        {
            // Highlight halo: triple box blur of the analysis image, copied into base channel 3.
            var r = System.Math.Max(1, k / 60);
            Box(analysis, tmpA, tmpB, r);
            Box(tmpB, tmpA, tmpB, r);
            Box(tmpB, tmpA, tmpB, r);
            _gpu.SetConstants(0, new LocalCB { Size = new I4(w, h, r, 3) });
            _gpu.Dispatch(_gpu.Shader("Local.hlsl", "CSCopyChannels"), w, h, [tmpB.Srv, null, cur.Srv], [next.Uav]);
            (cur, next) = (next, cur);
        }

        // Whichever of bases0 or bases1 the last pass wrote.
        return cur;
    }

    /// <summary>
    /// He et al. (2009) atmospheric light: the mean color of the brightest 0.1 % of the dark channel
    /// (channel minimum). Estimated on a CPU readback of the warped low-res texture.
    /// </summary>
    private Vector3 EstimateAtmosphericLight(GpuTexture low)
    {
        // Reads the R16G16B16A16 texture back at 8 bytes per pixel and reinterprets it as half
        // floats.
        var w = low.Width;
        var h = low.Height;
        var data = new byte[w * h * 8];
        _gpu.Readback(low, data, 8);
        var halves = MemoryMarshal.Cast<byte, Half>(data);

        var n = w * h;
        var dark = new float[n];
        for (var i = 0; i < n; i++)
        {
            dark[i] = Math.Min((float)halves[i * 4], Math.Min((float)halves[i * 4 + 1], (float)halves[i * 4 + 2]));
        }

        // Sorting a copy gives the 99.9th percentile. Example: 768×512 = 393216 pixels, index
        // 392822; ties at the threshold are all included, so slightly more than 0.1 % can be
        // averaged.
        var sorted = (float[])dark.Clone();
        Array.Sort(sorted);
        var threshold = sorted[Math.Clamp((int)(n * 0.999), 0, n - 1)];

        double r = 0, g = 0, b = 0;
        var count = 0;
        for (var i = 0; i < n; i++)
        {
            if (dark[i] < threshold)
            {
                continue;
            }

            r += (float)halves[i * 4 + 0];
            g += (float)halves[i * 4 + 1];
            b += (float)halves[i * 4 + 2];
            count++;
        }

        if (count == 0)
        {
            return new Vector3(1f);
        }

        var avg = new Vector3((float)(r / count), (float)(g / count), (float)(b / count));
        // Each channel is floored at 0.05, so a very dark frame still yields a positive airlight.
        return Vector3.Max(avg, new Vector3(0.05f));
    }

    // ------------------------------------------------------------------
    // Develop
    // ------------------------------------------------------------------

    private void EnsureCurveTextures(EditSettings s, FilmLook? film)
    {
        // Keyed on the serialized levels and curves, so any change rebakes; a null bake leaves no
        // texture and the develop constants flag the user curve as absent.
        var userKey = System.Text.Json.JsonSerializer.Serialize(new { s.Levels, s.Curves });
        if (userKey != _userCurveKey)
        {
            _userCurveSrv?.Dispose();
            _userCurveTex?.Dispose();
            _userCurveSrv = null;
            _userCurveTex = null;
            var baked = CurveBaker.BakeUser(s.Levels, s.Curves);
            if (baked != null)
            {
                (_userCurveTex, _userCurveSrv) = _gpu.CreateTexture1D(baked, CurveBaker.LutSize);
            }

            _userCurveKey = userKey;
        }

        // Film curves are keyed on the look id; having no look maps to an empty key.
        var filmKey = film?.Id ?? "";
        if (filmKey != _filmCurveKey)
        {
            _filmCurveSrv?.Dispose();
            _filmCurveTex?.Dispose();
            _filmCurveSrv = null;
            _filmCurveTex = null;
            if (film != null)
            {
                var baked = CurveBaker.BakeCurves(film.Master, film.Red, film.Green, film.Blue);
                (_filmCurveTex, _filmCurveSrv) = _gpu.CreateTexture1D(baked, CurveBaker.LutSize);
            }

            _filmCurveKey = filmKey;
        }

        // A LUT counts only when a path is set, strength is positive and the file exists;
        // otherwise the key becomes null and any loaded LUT is released.
        var lutPath = s.Lut.Path != null && s.Lut.Strength > 0 && File.Exists(s.Lut.Path) ? s.Lut.Path : null;
        if (lutPath != _lutPath)
        {
            _lutSrv?.Dispose();
            _lutTex?.Dispose();
            _lutSrv = null;
            _lutTex = null;
            _lutSize = 0;
            if (lutPath != null)
            {
                // A file that fails to load leaves the LUT unset but still records its path, so it
                // is not retried until the path changes.
                try
                {
                    var lut = CubeLut.Load(lutPath);
                    (_lutTex, _lutSrv) = _gpu.CreateTexture3D(lut.Rgba, lut.Size);
                    _lutSize = lut.Size;
                }
                catch (Exception)
                {
                    // bad LUT file: skip it, keep rendering without it
                }
            }

            _lutPath = lutPath;
        }
    }

    /// <summary>
    /// Tone curve parameters derived from the tone sliders: contrast exponent, white point, black pivot
    /// and blacks offset.
    /// </summary>
    public static (float Contrast, float White, float Black, float Blacks) ToneCurveParams(ToneSettings t)
    {
        // Contrast is 1.6 at slider 0, times 2^(0.7·slider/100): +100 gives about 2.6. White is
        // 2^(0.5·Whites/100), so 1 at slider 0.
        var contrast = 1.6 * Math.Pow(2, t.Contrast / 100 * 0.7);
        var white = Math.Pow(2, t.Whites / 100 * 0.5);
        // Black pivot 0.18·(white/0.18 − 1)^(1/contrast), with the base floored at 0.001; at
        // default sliders 0.18·4.556^0.625 ≈ 0.46.
        var black = 0.18 * Math.Pow(Math.Max(white / 0.18 - 1, 0.001), 1 / contrast);
        // Blacks +100 gives −0.03, −100 gives +0.03.
        var blacks = -t.Blacks / 100 * 0.03;
        return ((float)contrast, (float)white, (float)black, (float)blacks);
    }

    private DevelopCB BuildDevelop(EditSettings s, int w, int h, Affine outToT, GeometryModel geo,
                                   bool fullFrame, Vector3 atmos, double hdrHeadroom)
    {
        var tone = s.Tone;
        var (contrast, white, black, blacks) = ToneCurveParams(tone);

        // BaselineExposure is added here as well as in the exposure multiplier the render methods
        // pass to ComputeBases.
        var fullExposure = tone.Exposure + BaselineExposure;
        var film = FilmLooks.Find(s.Film.PresetId);
        double cx, cy, cw, ch;
        if (!fullFrame)
        {
            (cx, cy, cw, ch) = geo.CropPixels;
        }
        else
        {
            (cx, cy, cw, ch) = (0.0, 0.0, geo.Width, geo.Height);
        }

        // Maps output pixels to 0..1 across the crop or full frame. Example: a crop at x=1000,
        // width 4000, with 2 T-units per output pixel starting at 1000, gives ax=0.0005 and bx=0;
        // bases and vignette share this map.
        var ax = (float)(outToT.A / cw);
        var ay = (float)(outToT.E / ch);
        var bx = (float)((outToT.C - cx) / cw);
        var by = (float)((outToT.F - cy) / ch);

        var cb = new DevelopCB
        {
            Size = new I4(w, h, 0, 0),
            BaseMap = new Vector4(ax, ay, bx, by),
            Tone0 = new Vector4((float)fullExposure, (float)(tone.Shadows / 100), (float)(tone.Highlights / 100),
                (float)(tone.Clarity / 100)),
            Tone1 = new Vector4((float)(tone.Dehaze / 100), contrast, white, blacks),
            Tone2 = new Vector4((float)(s.Color.Vibrance / 100), (float)(s.Color.Saturation / 100),
                (float)(s.Film.Strength / 100), black),
            Atmos = new Vector4(atmos, Math.Abs(tone.Dehaze) > 0.5 ? 1 : 0),
            VignetteMap = new Vector4(ax, ay, bx, by),
            Misc = new Vector4((float)(cw / ch), film != null ? 1 : 0, 0, 0),
        };

        // Eight HSL bands; at slider ±100 hue becomes ±0.52, saturation ±1 and luminance ±0.5.
        for (var i = 0; i < 8; i++)
        {
            cb.SetHsl(i,
                (float)(s.Color.HslHue[i] / 100 * 0.52),
                (float)(s.Color.HslSaturation[i] / 100),
                (float)(s.Color.HslLuminance[i] / 100 * 0.5));
        }

        // The look supplies a row-major 3×3 matrix, split-tone tints with balance and saturation,
        // a monochrome mix and a halation tint with 0.35 of its strength.
        if (film != null)
        {
            var m = film.Matrix;
            cb.FilmMat0 = new Vector4((float)m[0], (float)m[1], (float)m[2], 0);
            cb.FilmMat1 = new Vector4((float)m[3], (float)m[4], (float)m[5], 0);
            cb.FilmMat2 = new Vector4((float)m[6], (float)m[7], (float)m[8], 0);
            cb.SplitShadow = new Vector4((float)film.ShadowTint[0], (float)film.ShadowTint[1], (float)film.ShadowTint[2],
                (float)film.Balance);
            cb.SplitHigh = new Vector4((float)film.HighlightTint[0], (float)film.HighlightTint[1],
                (float)film.HighlightTint[2], (float)film.Saturation);
            cb.Mono = new Vector4((float)film.MonoMix[0], (float)film.MonoMix[1], (float)film.MonoMix[2],
                film.Monochrome ? 1 : 0);
            cb.Bloom = new Vector4((float)film.HalationTint[0], (float)film.HalationTint[1],
                (float)film.HalationTint[2], (float)(film.Halation * 0.35));
        }
        else
        {
            // Without a look: identity matrix, and SplitHigh.w (the saturation slot in the film
            // branch) set to 1.
            cb.FilmMat0 = new Vector4(1, 0, 0, 0);
            cb.FilmMat1 = new Vector4(0, 1, 0, 0);
            cb.FilmMat2 = new Vector4(0, 0, 1, 0);
            cb.SplitHigh = new Vector4(0, 0, 0, 1);
        }

        var fx = s.Effects;
        // Roundness −100..100 maps to 0..1; feather 0..100 maps to 0.05..0.95.
        cb.Vignette = new Vector4(
            (float)(fx.VignetteAmount / 100),
            (float)(fx.VignetteMidpoint / 100),
            (float)((fx.VignetteRoundness / 100 + 1) / 2),
            (float)(fx.VignetteFeather / 100 * 0.9 + 0.05));

        // Film grain scales with film strength and combines with user grain as a root sum of
        // squares: user 30 and film 40 give 50.
        var grainFilm = film != null ? film.Grain * s.Film.Strength / 100 : 0;
        var grainStrength = System.Math.Sqrt(fx.GrainAmount * fx.GrainAmount + grainFilm * grainFilm);
        if (grainStrength > 0.5)
        {
            // Grain size comes from whichever source is stronger, and from the user when no look
            // is set.
            var size = fx.GrainAmount >= grainFilm || film == null ? fx.GrainSize : film.GrainSize;
            var gScale = 1.0 + size / 100 * 3.0;
            var scale = outToT.A / gScale;   // pixels per grain cell
            var amp = (float)(grainStrength / 100 * 0.08);
            // With more than one T-unit per grain cell, grain is hashed per pixel and its
            // amplitude divided by that ratio; otherwise the grain grid follows output → T.
            // Example: outToT.A=4 and size 0 give scale 4, so amplitude is divided by 4.
            if (scale > 1)
            {
                cb.GrainMap = new Vector4(1, 1, 0, 0); // integer cells: hash per src pixel
                amp /= (float)scale;
            }
            else
            {
                cb.GrainMap = new Vector4((float)(outToT.A / gScale), (float)(outToT.E / gScale),
                    (float)(outToT.C / gScale), (float)(outToT.F / gScale)); // stable while panning
            }
            cb.Grain = new Vector4(amp, (float)(fx.GrainRoughness / 100), 1234, 1); // fixed seed
        }

        // LUT strength and size, then presence flags for the user and film curves
        cb.Luts = new Vector4(
            _lutSrv != null ? (float)(s.Lut.Strength / 100) : 0,
            _lutSize,
            _userCurveSrv != null ? 1 : 0,
            _filmCurveSrv != null ? 1 : 0);

        // HDR output only; SDR keeps Hdr at zero.
        if (hdrHeadroom > 0)
        {
            cb.Hdr = new Vector4((float)hdrHeadroom, 1f, 1.6f, 1f);
        }

        return cb;
    }

    private void RunDevelop(EditSettings s, GpuTexture geoTex, GpuTexture bases, GpuTexture target,
                            Affine outToT, GeometryModel geo, bool fullFrame, Vector3 atmos, double hdr)
    {
        // Curve and LUT textures must be current before BuildDevelop, which reads their presence
        // and size into the constants.
        var film = FilmLooks.Find(s.Film.PresetId);
        EnsureCurveTextures(s, film);
        _gpu.SetConstants(0, BuildDevelop(s, target.Width, target.Height, outToT, geo, fullFrame, atmos, hdr));
        _gpu.Dispatch(_gpu.Shader("Develop.hlsl", "CSDevelop"), target.Width, target.Height,
            [geoTex.Srv, bases.Srv, _userCurveSrv, _filmCurveSrv, _lutSrv], [target.Uav]);
    }

    // ------------------------------------------------------------------
    // Output + readback
    // ------------------------------------------------------------------

    private void EnsureHistogram()
    {
        // Created once and reused; each preview clears the bins before its output pass.
        if (_histBuf != null)
        {
            return;
        }

        // Raw (byte-address) view so the output shader can accumulate the bins with atomic adds.
        _histBuf = _gpu.Device.CreateBuffer(new BufferDescription(
            1024 * 4, BindFlags.UnorderedAccess, ResourceUsage.Default, CpuAccessFlags.None,
            ResourceOptionFlags.BufferAllowRawViews, 0));
        _histUav = _gpu.Device.CreateUnorderedAccessView(_histBuf, new UnorderedAccessViewDescription
        {
            Format = Format.R32_Typeless,
            ViewDimension = UnorderedAccessViewDimension.Buffer,
            Buffer = new BufferUnorderedAccessView { FirstElement = 0, NumElements = 1024, Flags = BufferUnorderedAccessViewFlags.Raw },
        });
        _histStaging = _gpu.Device.CreateBuffer(new BufferDescription(
            1024 * 4, BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read, ResourceOptionFlags.None, 0));
    }

    private unsafe uint[] ReadHistogram()
    {
        // Copies the bins to the staging buffer, then maps it for reading; Map waits for the copy,
        // so this call blocks until the output pass has finished.
        _gpu.Context.CopyResource(_histStaging!, _histBuf!);
        var map = _gpu.Context.Map(_histStaging!, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        ReadOnlySpan<uint> src = new(map.DataPointer.ToPointer(), 1024);
        var result = new uint[1024];
        src.CopyTo(result);
        _gpu.Context.Unmap(_histStaging!, 0);
        return result;
    }

    private OutputCB BuildOutput(EditSettings s, int w, int h, int kind, int flags, double outScale,
                                 OutputColorSpace cs, bool linear, double hdr)
    {
        // sharpen radii are in source pixels; clamp so tiny output sizes don't blow them up
        var radius = s.Detail.SharpenRadius * Math.Max(outScale, 0.6);
        var amount = (float)(s.Detail.SharpenAmount / 100 * 1.5);
        if (outScale < 0.6)
        {
            amount *= (float)Math.Max(outScale / 0.6, 0.3);
        }

        // Develop output is treated as sRGB and converted into the requested space; a linear
        // request selects transfer code 2 instead of the space's own.
        var space = ColorMath.Get(cs);
        var srgbToOut = ColorMath.SrgbToSpace(space);
        return new OutputCB
        {
            Size = new I4(w, h, kind, flags),
            Sharpen = new Vector4(amount, (float)radius, (float)(s.Detail.SharpenThreshold / 100 * 0.03),
                (float)(s.Detail.SharpenMasking / 100)),
            // sRGB → output color space
            Out0 = srgbToOut.Row(0),
            Out1 = srgbToOut.Row(1),
            Out2 = srgbToOut.Row(2),
            Trc = new Vector4((float)(linear ? 2 : space.Transfer), (float)space.Gamma, 0,
                (float)Math.Max(hdr, 0.001)),
            Background = new Vector4(0.12f, 0.12f, 0.12f, 1),
        };
    }

    // ------------------------------------------------------------------

    /// <summary>
    /// Maps the visible region plus a margin back to source coordinates and returns the sensor window to
    /// process at full resolution. Returns null when the window is too small or covers most of the sensor.
    /// </summary>
    private static SourceRoi? ComputeRoi(RawImage raw, GeometryModel geo, PreviewView view, EditSettings s)
    {
        // margin around the visible region
        double mx = view.Width * 0.35, my = view.Height * 0.35;
        // Grows the visible T-space rectangle by 35 % of its size on each side, then maps 13
        // points along each of its four edges through MapTToS to bound the sensor area they reach.
        double minSx = view.X - mx, minSy = view.Y - my, maxSx = view.X + view.Width + mx, maxSy = view.Y + view.Height + my;
        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;
        var n = 12;
        for (var i = 0; i <= n; i++)
        {
            var x = minSx + (maxSx - minSx) * i / n;
            var y = minSy + (maxSy - minSy) * i / n;
            foreach (var (u, v) in new[]
            {
                (x, minSy),
                (x, maxSy),
                (minSx, y),
                (maxSx, y),
            })
            {
                var (sx, sy) = geo.MapTToS(u, v);
                minX = Math.Min(minX, sx);
                maxX = Math.Max(maxX, sx);
                minY = Math.Min(minY, sy);
                maxY = Math.Max(maxY, sy);
            }
        }

        // spots touching the window extend it by their source area
        foreach (var sp in s.Retouch.Spots)
        {
            // A spot is tested with 1.5× its radius; when it overlaps the window, its source area
            // is added so the clone source lies inside the processed region.
            var r = sp.Radius * raw.Width * 1.5;
            var cx0 = sp.X * raw.Width;
            var cy0 = sp.Y * raw.Height;
            if (cx0 + r < minX || cx0 - r > maxX || cy0 + r < minY || cy0 - r > maxY)
            {
                continue;
            }

            var nx = sp.SourceX * raw.Width;
            var ny = sp.SourceY * raw.Height;
            minX = Math.Min(minX, nx - r);
            maxX = Math.Max(maxX, nx + r);
            minY = Math.Min(minY, ny - r);
            maxY = Math.Max(maxY, ny + r);
        }

        // align on 256 px
        var x0 = Math.Max(0, (int)Math.Floor((minX - 48) / 256) * 256);
        var y0 = Math.Max(0, (int)Math.Floor((minY - 48) / 256) * 256);
        var x1 = Math.Min(raw.Width, (int)Math.Ceiling((maxX + 48) / 256) * 256);
        var y1 = Math.Min(raw.Height, (int)Math.Ceiling((maxY + 48) / 256) * 256);
        // Windows under 64 px on a side return null, and the full sensor is processed instead.
        if (x1 - x0 < 64 || y1 - y0 < 64)
        {
            return null;
        }

        // Above 60 % of the sensor, cropping doesn't pay off.
        if ((double)(x1 - x0) * (y1 - y0) / ((double)raw.Width * raw.Height) > 0.6)
        {
            return null;
        }

        // Even origin and size keep the region aligned to 2×2 CFA blocks.
        x0 &= ~1;
        y0 &= ~1;
        return new SourceRoi(x0, y0, (x1 - x0) & ~1, (y1 - y0) & ~1);
    }

    /// <summary>
    /// Preview render levels are purely a function of how many source pixels feed each output pixel.
    /// </summary>
    private static int ChooseLevel(double srcPerOut, RawImage raw) => srcPerOut switch
    {
        >= 8 => 3,
        >= 4 => 2,
        >= 2 => 1,
        _ => 0,
    };


    /// <summary>The exact optical/display geometry used by the editor render pipeline.</summary>
    public GeometryModel CreateGeometry(RawImage raw, EditSettings s, bool applyCrop = true, bool includeUserStraighten = true) =>
        GeometryModel.Create(raw, s, LensDb, applyCrop, includeUserStraighten, !DisableAutoFill);

    /// <summary>When true, geometry is created without automatic fill.</summary>
    public bool DisableAutoFill { get; set; }

    /// <summary>Test-only per-stage GPU wall-clock profiling (barriers stall the pipeline; never on by default).</summary>
    public static bool Profile { get; set; }
    /// <summary>
    /// Stage timings recorded by Mark, cleared at the start of each render.
    /// </summary>
    private readonly List<(string Stage, double Ms)> _profile = new();
    private System.Diagnostics.Stopwatch? _profSw;

    private void Mark(string stage)
    {
        if (!Profile)
        {
            return;
        }
        // Waiting for the GPU makes each stage's time include its own dispatches; with Profile off
        // both the wait and the recording are skipped.
        _gpu.WaitIdle();
        _profile.Add((stage, _profSw!.Elapsed.TotalMilliseconds));
        _profSw.Restart();
    }

    /// <summary>Last profiled render, "stage ms·…" pairs.</summary>
    public string LastProfile => string.Join("  ", _profile.Select(p => $"{p.Stage} {p.Ms:0.0}"));

    /// <summary>
    /// Renders one frame for the preview: camera-space chain, warp, bases, tone, then output
    /// conversion + readback. Downsampling factor follows how many source pixels feed each output pixel.
    /// </summary>
    public RenderedImage RenderPreview(RawImage raw, EditSettings s, PreviewView view)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        _profile.Clear();
        _profSw = System.Diagnostics.Stopwatch.StartNew();
        SetRaw(raw);
        var geo = CreateGeometry(raw, s, applyCrop: !view.FullFrame);
        Mark("geo");

        // Source units per output pixel choose the level: 2 gives level 1, 5 gives level 2,
        // anything under 2 full resolution.
        var srcPerOut = view.Width / view.OutputWidth;
        var level = ChooseLevel(srcPerOut, raw);
        // Only full-resolution previews restrict processing to the visible region.
        var roi = level == 0 ? ComputeRoi(raw, geo, view, s) : null;
        // Retouch runs on the cached source, so a spot edit does not rebuild demosaic or noise
        // reduction.
        var srcTex = ApplyRetouch(raw, s, EnsureSource(raw, s, level, roi), level);
        Mark("src");

        // Maps output pixel (x, y) into T space: scaled by source units per output pixel and
        // offset by the view origin.
        var transform = new Affine(
            view.Width / view.OutputWidth, 0,
            view.X, 0,
            view.Height / view.OutputHeight, view.Y);

        var w = view.OutputWidth;
        var h = view.OutputHeight;
        var warped = _gpu.Ensure(ref _geo, w, h, Format.R16G16B16A16_Float);
        // _srcRoi was just set by EnsureSource, so the warp places the processed region correctly
        // in sensor coordinates.
        RunWarp(geo, transform, warped, srcTex, level, _srcRoi);
        Mark("warp");

        // EV to linear, e.g. a total of +0.7 EV gives 2^0.7 ≈ 1.62.
        var exposureMul = Math.Pow(2, s.Tone.Exposure + BaselineExposure);
        var bases = ComputeBases(raw, geo, s, exposureMul, view.FullFrame, out var atmos);
        Mark("bases");

        var dev = _gpu.Ensure(ref _disp, w, h, Format.R16G16B16A16_Float);
        // Headroom 0 keeps the preview in SDR.
        RunDevelop(s, warped, bases, dev, transform, geo, view.FullFrame, atmos, 0);
        Mark("develop");

        var output = _gpu.Ensure(ref _out8, w, h, Format.R8G8B8A8_UNorm);
        EnsureHistogram();
        // Bins are cleared every frame because the output shader only adds to them.
        _gpu.Context.ClearUnorderedAccessView(_histUav!, new Int4(0, 0, 0, 0));
        // Flag bits: 1 clip warning, 2 histogram, 4 spot visualization.
        var flags = (view.ClipWarning ? 1 : 0) | (view.Histogram ? 2 : 0) | (view.VisualizeSpots ? 4 : 0);
        // outScale is output pixels per source unit; it shrinks sharpening at small zoom.
        _gpu.SetConstants(0, BuildOutput(s, w, h, kind: 0, flags, outScale: 1.0 / srcPerOut,
            cs: OutputColorSpace.SRgb, linear: false, hdr: 0));
        _gpu.Dispatch(_gpu.Shader("Output.hlsl", "CSOutput"), w, h, [dev.Srv], [output.Uav, null, _histUav]);
        Mark("output");

        var bgra = new byte[w * h * 4];
        _gpu.Readback(output, bgra, 4);
        Mark("readback");

        // Read back only when requested; the bins are accumulated either way.
        var hist = view.Histogram ? ReadHistogram() : null;
        Mark("hist");
        return new RenderedImage
        {
            Width = w, Height = h, Bgra = bgra, Histogram = hist, Milliseconds = sw.Elapsed.TotalMilliseconds,
        };
    }

    /// <summary>
    /// Renders the export image, resampled to the requested dimensions when they are given.
    /// </summary>
    public RenderedImage RenderExport(RawImage raw, EditSettings s, ExportRenderOptions o)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        _profile.Clear();
        _profSw = System.Diagnostics.Stopwatch.StartNew();
        SetRaw(raw);
        Mark("upload");
        var geo = CreateGeometry(raw, s);
        Mark("geo");
        // Export always uses level 0 with no region, i.e. the full demosaiced sensor.
        var srcTex = ApplyRetouch(raw, s, EnsureSource(raw, s, 0), 0);
        Mark("source");

        var (cx, cy, cw, ch) = geo.CropPixels;
        // One output pixel per crop unit, at least 1 and at most 16384 per side; a larger crop is
        // sampled more coarsely through the transform below.
        var w = Math.Max(1, (int)Math.Round(cw));
        var h = Math.Max(1, (int)Math.Round(ch));
        // texture size limit
        w = Math.Min(w, 16384);
        h = Math.Min(h, 16384);

        // Example: a 20000-wide crop clamped to 16384 samples 20000/16384 ≈ 1.22 units per pixel.
        var transform = new Affine(cw / w, 0, cx, 0, ch / h, cy);
        var warped = _gpu.Ensure(ref _geo, w, h, Format.R16G16B16A16_Float);
        RunWarp(geo, transform, warped, srcTex, 0, _srcRoi);
        Mark("warp");

        var exposureMul = Math.Pow(2, s.Tone.Exposure + BaselineExposure);
        // Bases cover the crop, matching fullFrame=false in the develop pass.
        var bases = ComputeBases(raw, geo, s, exposureMul, false, out var atmos);
        Mark("bases");
        var dev = _gpu.Ensure(ref _disp, w, h, Format.R16G16B16A16_Float);
        RunDevelop(s, warped, bases, dev, transform, geo, false, atmos, o.HdrHeadroom);
        Mark("develop");
        var source = dev;
        var srcW = w;
        var srcH = h;

        // Resizing runs only when both target sizes are positive and differ from the developed
        // size; its constants go to slot 1, leaving slot 0 for the output pass.
        if (o.Width is { } tw && o.Height is { } th && (tw != w || th != h) && tw > 0 && th > 0)
        {
            // Separable resize: horizontal pass, then vertical pass.
            _resH = _gpu.Ensure(ref _resH, tw, srcH, Format.R16G16B16A16_Float);
            _resV = _gpu.Ensure(ref _resV, tw, th, Format.R16G16B16A16_Float);
            var res = _gpu.Shader("Output.hlsl", "CSResize");
            // The horizontal pass scales only width by srcW/tw; the vertical pass then scales
            // height by srcH/th.
            _gpu.SetConstants(1, new ResizeCB
            {
                RSize = new I4(tw, srcH, srcW, srcH),
                RScale = new Vector4((float)srcW / tw, 1, 0, 0),
            });
            _gpu.Dispatch(res, tw, srcH, [null, source.Srv], [null, null, null, _resH.Uav]);
            _gpu.SetConstants(1, new ResizeCB
            {
                RSize = new I4(tw, th, tw, srcH),
                RScale = new Vector4((float)srcH / th, 0, 0, 0),
            });
            _gpu.Dispatch(res, tw, th, [null, _resH.Srv], [null, null, null, _resV.Uav]);
            source = _resV;
            srcW = tw;
            srcH = th;
        }

        var final = o.EightBit
            ? _gpu.Ensure(ref _out8e, srcW, srcH, Format.R8G8B8A8_UNorm)
            : _gpu.Ensure(ref _out16, srcW, srcH, Format.R16G16B16A16_UNorm);
        EnsureHistogram();
        // The resize ratio drives sharpening, e.g. 6000 → 1500 gives 0.25.
        var outScale = (double)srcW / w;
        _gpu.SetConstants(0, BuildOutput(s, srcW, srcH, 1, 0, outScale, o.ColorSpace,
            o.LinearTransfer, o.HdrHeadroom));
        // Export writes through the second UAV slot and leaves the preview slot empty; the
        // histogram buffer is bound but not read back here.
        _gpu.Dispatch(_gpu.Shader("Output.hlsl", "CSOutput"), srcW, srcH, [source.Srv], [null, final.Uav, _histUav]);
        Mark("output");

        if (o.EightBit)
        {
            var rgba = GC.AllocateUninitializedArray<byte>(srcW * srcH * 4); // fully written by the readback
            _gpu.Readback(final, rgba, 4);
            Mark("readback");
            return new RenderedImage
            {
                Width = srcW, Height = srcH, Rgba8 = rgba, Milliseconds = sw.Elapsed.TotalMilliseconds,
                HdrHeadroom = o.HdrHeadroom, ColorSpace = o.ColorSpace, LinearTransfer = o.LinearTransfer,
            };
        }

        // Sixteen-bit export: four ushort channels, 8 bytes per pixel.
        var data = GC.AllocateUninitializedArray<ushort>(srcW * srcH * 4);
        _gpu.Readback(final, System.Runtime.InteropServices.MemoryMarshal.AsBytes(data.AsSpan()), 8);
        return new RenderedImage
        {
            Width = srcW, Height = srcH, Rgba16 = data, Milliseconds = sw.Elapsed.TotalMilliseconds,
            HdrHeadroom = o.HdrHeadroom, ColorSpace = o.ColorSpace, LinearTransfer = o.LinearTransfer,
        };
    }

    /// <summary>
    /// Renders the full frame at source resolution in camera-linear RGB (white balance undone, no display
    /// transform, no manual lens corrections, no noise reduction), optionally with the lens profile.
    /// Returns RGBA half floats and the geometry used.
    /// </summary>
    public (int Width, int Height, System.Half[] Rgba, GeometryModel Geo) RenderLinearFrame(
        RawImage raw, EditSettings s, bool lensCorrection)
    {
        SetRaw(raw);
        // Works on a clone so the caller's settings stay untouched: identity geometry, lens
        // profile only when both requested and enabled, no manual lens corrections, no noise
        // reduction.
        var rs = s.Clone();
        rs.Geometry = new GeometrySettings(); // identity display transform (no rotate/straighten/keystone)
        rs.Lens.ProfileEnabled = lensCorrection && rs.Lens.ProfileEnabled;
        rs.Lens.ManualDistortion = 0;
        rs.Lens.ManualVignetting = 0;
        rs.Detail.NoiseMethod = NoiseReductionMethod.Off;

        var previousDisableAutoFill = DisableAutoFill;
        DisableAutoFill = true;
        // Camera-linear mode changes the color matrix without changing the source key, so the keys
        // are dropped before and after to keep this render out of the normal caches.
        _cameraLinear = true;
        _srcKey = null;
        _retKey = null;
        try
        {
            var geo = CreateGeometry(raw, rs, applyCrop: false);
            var src = ApplyRetouch(raw, rs, EnsureSource(raw, rs, 0), 0);
            var width = geo.Width;   // internal space == source pixels when applyCrop:false
            var height = geo.Height;
            GpuTexture? tex = null;
            // A temporary texture owned by this call and disposed after the readback.
            tex = _gpu.Ensure(ref tex, width, height, Format.R16G16B16A16_Float);
            // Identity transform: output pixels are internal-space pixels.
            RunWarp(geo, Affine.Identity, tex, src, 0, _srcRoi);

            var data = GC.AllocateUninitializedArray<System.Half>(width * height * 4);
            _gpu.Readback(tex, System.Runtime.InteropServices.MemoryMarshal.AsBytes(data.AsSpan()), 8);
            tex.Dispose();
            return (width, height, data, geo);
        }
        finally
        {
            // The finally block restores normal mode even when the render throws.
            _cameraLinear = false;
            _srcKey = null;
            _retKey = null;
            DisableAutoFill = previousDisableAutoFill;
        }
    }

    /// <summary>
    /// Returns white-balanced sensor RGB without geometry, color transform or tone: half size for Bayer
    /// sensors, full size otherwise, as WxH float4 plus the scale relative to the sensor.
    /// </summary>
    public (int Width, int Height, float[] Rgba, double Scale) RenderSensorRgb(RawImage raw,
                                                                                EditSettings s)
    {
        SetRaw(raw);
        // Unlike the auto white balance analysis, the resolved multipliers are applied here.
        var mul = ResolveWhiteBalance(raw, s.WhiteBalance);
        // A temporary texture rather than _half, so the cached source stays valid.
        GpuTexture? tex = null;
        int w, h;
        double scale;
        if (raw.IsBayer)
        {
            // Level 1 yields the half-size image for Bayer data; level 0 on non-Bayer data yields
            // full size.
            RunPrepare(raw, 1, mul, ref tex);
            w = raw.Width / 2;
            h = raw.Height / 2;
            scale = 0.5;
        }
        else
        {
            RunPrepare(raw, 0, mul, ref tex);
            w = raw.Width;
            h = raw.Height;
            scale = 1.0;
        }

        // Sixteen bytes per pixel: four 32-bit floats.
        var data = new byte[w * h * 16];
        _gpu.Readback(tex!, data, 16);
        tex!.Dispose();

        return (w, h, System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(data).ToArray(), scale);
    }

    /// <summary>
    /// A low-resolution image for geometry analysis: the same warped low-res source the bases pass reads.
    /// `fullFrame = true` covers the whole uncropped frame instead of the current crop.
    /// Returns RGBA floats.
    /// </summary>
    public (int Width, int Height, float[] Rgba) RenderAnalysis(RawImage raw, EditSettings s,
                                                                bool fullFrame = false, int maxSide = 768)
    {
        SetRaw(raw);
        var geo = CreateGeometry(raw, s, applyCrop: !fullFrame);

        // Same reduced source and low-res mapping as the bases pass.
        var (source, level) = EnsureLowSource(raw, s);
        var (lowToT, w, h) = LowResMapping(geo, fullFrame, maxSide);
        GpuTexture? ownLow = null;
        var low = maxSide == 768 // default size → reuse the bases scratch
            ? _gpu.Ensure(ref _geoLow, w, h, Format.R16G16B16A16_Float)
            : _gpu.Ensure(ref ownLow, w, h, Format.R16G16B16A16_Float);
        // SourceRoi.Zero because the reduced source covers the full sensor.
        RunWarp(geo, lowToT, low, source, level, SourceRoi.Zero);
        var data = new byte[w * h * 8];
        _gpu.Readback(low, data, 8);
        ownLow?.Dispose();

        // Half floats widen to floats, four per pixel.
        var halves = MemoryMarshal.Cast<byte, Half>(data);
        var f = new float[halves.Length];
        for (var i = 0; i < f.Length; i++)
        {
            f[i] = (float)halves[i];
        }

        return (w, h, f);
    }

    public void Dispose()
    {
        // Every cached GpuTexture, including the reduced-source scratch, is released.
        foreach (var tex in new[] { _rawTex, _cfa, _hpf, _lpf, _dirs, _green, _partial, _cam, _half, _down, _down2,
                     _lowHalf, _lowDownA, _lowDownB, _lowSrc,
                     _work, _src, _ycc0, _ycc1, _ycc2, _ycc3, _ycc4, _acc0, _acc1, _geo, _geoLow, _an0, _tmpA, _tmpB,
                     _bases0, _bases1, _disp, _resH, _resV, _out8, _out16, _out8e })
        {
            tex?.Dispose();
        }

        // Buffers and views not wrapped in GpuTexture are released one by one.
        _patternSrv?.Dispose();
        _patternBuf?.Dispose();
        _histUav?.Dispose();
        _histBuf?.Dispose();
        _histStaging?.Dispose();
        _userCurveSrv?.Dispose();
        _userCurveTex?.Dispose();
        _filmCurveSrv?.Dispose();
        _filmCurveTex?.Dispose();
        _lutSrv?.Dispose();
        _lutTex?.Dispose();
        _srcRet?.Dispose();
        _spotSrv?.Dispose();
        _spotBuf?.Dispose();
        _ringUav?.Dispose();
        _ringSrv?.Dispose();
        _ringBuf?.Dispose();
    }

    // Retouch working image (source coordinates)
    private GpuTexture? _srcRet;
    /// <summary>
    /// Source key plus serialized spots of the cached retouch result in _srcRet.
    /// </summary>
    private string? _retKey;
    private ID3D11Buffer? _spotBuf;
    private ID3D11Buffer? _ringBuf;
    private ID3D11ShaderResourceView? _spotSrv, _ringSrv;
    private ID3D11UnorderedAccessView? _ringUav;
    /// <summary>
    /// Ring buffer size in float4 entries; it only grows.
    /// </summary>
    private int _ringCapacity;

    private SourceRoi _srcRoi; // source coordinates of _src (current cache key)

    // When true, the source stays in camera-linear RGB with the white balance undone (RenderLinearFrame).
    private bool _cameraLinear;

    // Reduced source cache bounded to ~1700 px on the longer edge, independent of the display-driven level;
    // used for the local bases and analysis renders.
    private GpuTexture? _lowHalf, _lowDownA, _lowDownB, _lowSrc;
    /// <summary>
    /// Key of _lowSrc: path, level, highlight mode and the red and blue multipliers.
    /// </summary>
    private string? _lowKey;
    /// <summary>
    /// Level of the cached reduced source, returned together with it on a cache hit.
    /// </summary>
    private int _lowLevel;
}
