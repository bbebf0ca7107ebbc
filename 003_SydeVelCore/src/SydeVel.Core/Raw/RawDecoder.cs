/*
 * Turns a camera raw file into a RawImage through LibRaw, and also offers a metadata-only read and
 * an embedded-preview read. The library's internal data block is reached by reflection
 * (RawDataProperty, then Field<T> per struct) after opening, and every public entry point opens
 * and disposes its own RawContext. Bayer files keep the visible mosaic in native sensor levels,
 * along with black levels, a pattern black and a white level. Other layouts go through the
 * library's own processing into four-channel linear camera RGB. Paths ending in .aphdr skip LibRaw
 * entirely and are read by LinearImageFile.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SydeVel.Core.Color;
using Sdcb.LibRaw;

namespace SydeVel.Core.Raw;

public static class RawDecoder
{
    /// <summary>
    /// IsRawFile lowercases the extension before looking it up, so every entry here must be
    /// lowercase with its leading dot.
    /// </summary>
    public static readonly string[] Extensions =
    [
        ".cr2", ".cr3", ".crw", ".nef", ".nrw", ".arw", ".srf", ".sr2", ".dng", ".raf", ".orf", ".rw2", ".pef",
        ".srw", ".x3f", ".3fr", ".fff", ".iiq", ".mos", ".mef", ".mrw", ".erf", ".kdc", ".dcr", ".rwl", ".raw", ".gpr",
        ".aphdr",
    ];

    /// <summary>
    /// Resolved once in the static initializer. If the property is absent, the exception escapes as
    /// a TypeInitializationException on the first use of RawDecoder.
    /// </summary>
    private static readonly PropertyInfo RawDataProperty = typeof(RawContext).GetProperty(
                                                               "RawData",
                                                               BindingFlags.Instance | BindingFlags.NonPublic) ??
                                                           throw new InvalidOperationException(
                                                               "Unsupported Sdcb.LibRaw version: RawData not found");

    public static bool IsRawFile(string path) => Extensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>
    /// Reads a public instance field by name and unboxes it. Each struct comes back as a copy, so
    /// writing to it does not touch the library's data.
    /// </summary>
    private static T Field<T>(object o, string name) => (T)o.GetType().GetField(name)!.GetValue(o)!;

    /// <summary>Decode a RAW file (or an internal .aphdr linear merge).</summary>
    public static RawImage Decode(string path, CancellationToken ct = default)
    {
        if (path.EndsWith(".aphdr", StringComparison.OrdinalIgnoreCase))
        {
            return SydeVel.Core.Merge.LinearImageFile.Read(path);
        }

        using var ctx = RawContext.OpenFile(path);
        // Cancellation is only checked around Unpack. The copy and black-level steps that follow
        // always run to completion.
        ct.ThrowIfCancellationRequested();
        ctx.Unpack();
        ct.ThrowIfCancellationRequested();

        var data = RawDataProperty.GetValue(ctx)!;
        var sizes = Field<Natives.LibRawImageSizes>(data, "ImageSizes");
        var iparams = Field<Natives.LibRawImageParams>(data, "ImageParams");
        var color = Field<Natives.LibRawColorData>(data, "Color");
        var rd = Field<Natives.LibRawRawData>(data, "RawData");

        var meta = ReadMetadata(data, iparams);
        var filters = iparams.Filters;
        // Only a three-colour file with a raw buffer and a Filters value above 1000 takes the
        // mosaic path. Everything else is handed to DecodeFallback.
        bool isBayer = rd.RawImage != IntPtr.Zero && filters > 1000 && iparams.Colors == 3;

        // Both sets of multipliers are divided by green. If as-shot red or blue is missing or not
        // positive, the daylight set is used in its place.
        var camMul = Normalize(color.CamMul);
        var daylight = Normalize(color.PreMul);
        if (camMul.X <= 0 || camMul.Z <= 0)
        {
            camMul = daylight; // foveon/leaf
        }

        // RgbCam is read as rows of four, so indices 3, 7 and 11 are skipped. CamXyz is read as
        // rows of three, using its first nine entries.
        var rgbCam = new Mat3(color.RgbCam[0], color.RgbCam[1], color.RgbCam[2], color.RgbCam[4], color.RgbCam[5],
            color.RgbCam[6], color.RgbCam[8], color.RgbCam[9], color.RgbCam[10]);
        var xyzToCam = new Mat3(color.CamXyz[0], color.CamXyz[1], color.CamXyz[2], color.CamXyz[3], color.CamXyz[4],
            color.CamXyz[5], color.CamXyz[6], color.CamXyz[7], color.CamXyz[8]);

        if (!isBayer)
        {
            return DecodeFallback(ctx, path, sizes, rgbCam, xyzToCam, camMul, daylight, meta);
        }

        int w = sizes.Width;
        int h = sizes.Height;
        // Pitch is converted from bytes to ushort elements, because CopyVisible multiplies it back
        // by 2 when it computes byte offsets.
        int pitch = (int)sizes.RawPitch / 2; // row stride is bytes for the full raw buffer
        // The array must be pinned because CopyVisible writes to it through a raw pointer. Leaving
        // it uninitialized is fine since every row is overwritten.
        var dst = GC.AllocateUninitializedArray<ushort>(w * h, pinned: true);
        var maxiAll = CopyVisible(rd.RawImage, pitch, sizes.LeftMargin, sizes.TopMargin, w, h, dst);

        // Black levels in native (un-normalized) sensor levels.
        var black = new float[4];
        for (int i = 0; i < 4; i++)
        {
            // The per-channel black is the global black plus CBlack[0..3], which are indexed by
            // CFA colour.
            black[i] = color.Black + color.CBlack[i];
        }

        float[]? blackPattern = null;
        // CBlack[4] and CBlack[5] hold the pattern width and height, and the pattern itself starts
        // at index 6. For example, a 2×2 pattern reads CBlack[6..9]. The bound check keeps the
        // pattern inside the array.
        int pw = (int)color.CBlack[4], ph = (int)color.CBlack[5];
        if (pw > 0 && ph > 0 && pw * ph <= color.CBlack.Length - 6)
        {
            blackPattern = new float[pw * ph];
            for (int i = 0; i < blackPattern.Length; i++)
            {
                blackPattern[i] = (float)color.CBlack[6 + i];
            }

            if (blackPattern.All(v => v == 0f))
            {
                // An all-zero pattern is dropped and its size reset to 0×0, so consumers see no
                // pattern at all.
                blackPattern = null;
                pw = ph = 0;
            }
        }
        else
        {
            pw = ph = 0;
        }

        float white = color.Maximum;
        // White is lowered to the scanned maximum only when that maximum lies strictly between 75%
        // and 100% of the reported level. For example, with a reported 16383, a scanned 15000
        // becomes the white level, while 10000 leaves 16383 in place.
        if (maxiAll > 0 && maxiAll < white && maxiAll > white * 0.75f)
        {
            white = maxiAll; // scan can report a lower usable highlight ceiling
        }

        return new RawImage
        {
            Path = path,
            Width = w,
            Height = h,
            IsBayer = true,
            Bayer = dst,
            Filters = filters,
            Black = black,
            White = white,
            PatternBlack = blackPattern,
            PatternWidth = pw,
            PatternHeight = ph,
            CameraMultipliers = camMul,
            DaylightMultipliers = daylight,
            RgbCam = rgbCam.IsZero ? Mat3.Identity : rgbCam,
            XyzToCam = xyzToCam,
            Flip = sizes.Flip,
            Metadata = meta,
        };
    }

    private static unsafe RawImage DecodeFallback(RawContext ctx, string path, Natives.LibRawImageSizes sizes,
        Mat3 rgbCam, Mat3 xyzToCam, Vec3 camMul, Vec3 preMul, RawMetadata meta)
    {
        // Asks for linear, 16-bit, unbalanced camera-colour output without rotation. White balance
        // and orientation are left to the pipeline, which uses the multipliers and Flip stored
        // below.
        ctx.DcrawProcess(p =>
        {
            p.OutputColor = LibRawColorSpace.Raw;
            p.Gamma[0] = 1;
            p.Gamma[1] = 1;
            p.OutputBps = 16;
            p.Brightness = 1f;
            p.HighlightMode = 1;
            p.UserMultipliers[0] = p.UserMultipliers[1] = p.UserMultipliers[2] = p.UserMultipliers[3] = 1f;
            p.UseCameraWb = false;
            p.UseAutoWb = false;
            p.UserFlip = 0;
        });
        using var img = ctx.MakeDcrawMemoryImage();
        int w = img.Width, h = img.Height, ch = img.Channels;
        var dst = new ushort[w * h * 4];
        var src = (ushort*)img.DataPointer;
        // For a single-channel source, the Math.Min index repeats channel 0 into G and B. Alpha is
        // always full.
        for (int i = 0; i < w * h; i++)
        {
            dst[i * 4 + 0] = src[i * ch + 0];
            dst[i * 4 + 1] = src[i * ch + Math.Min(1, ch - 1)];
            dst[i * 4 + 2] = src[i * ch + Math.Min(2, ch - 1)];
            dst[i * 4 + 3] = 65535;
        }

        return new RawImage
        {
            Path = path,
            Width = w,
            Height = h,
            IsBayer = false,
            Rgba = dst,
            Black = new float[4],
            White = 65535,
            CameraMultipliers = camMul,
            DaylightMultipliers = preMul,
            RgbCam = rgbCam.IsZero ? Mat3.Identity : rgbCam,
            XyzToCam = xyzToCam,
            Flip = sizes.Flip,
            Metadata = meta,
        };
    }

    /// <summary>Copy the sensor-visible area into the destination and find its max.</summary>
    private static unsafe ushort CopyVisible(IntPtr rawImage, int pitch, int left, int top, int w, int h,
        ushort[] dstPinned)
    {
        // Rows are copied in parallel. The source offset multiplies by pitch·2 because arithmetic
        // on IntPtr counts bytes, while the left margin is added in 16-bit elements.
        var dstBase = (IntPtr)Unsafe.AsPointer(ref dstPinned[0]);
        int maxAll = 0;
        object gate = new();
        // Each worker keeps a local maximum that starts at 0. The final delegate merges these
        // under the lock, so the shared maximum is never written by two threads at once.
        Parallel.For(0, h, () => 0, (y, _, localMax) =>
        {
            var s = (short*)(rawImage + ((nint) (y + top) * pitch * 2)) + left;
            var d = (ushort*)(dstBase + ((nint) y * w * 2));
            Buffer.MemoryCopy(s, d, w * 2L, w * 2L);
            int rowMax = MaxOf(new Span<ushort>(d, w));
            return Math.Max(localMax, rowMax);
        }, localMax =>
        {
            lock (gate) maxAll = Math.Max(maxAll, localMax);
        });
        return (ushort)maxAll;
    }

    private static int MaxOf(ReadOnlySpan<ushort> span)
    {
        // Vectorized max.
        var vmax = Vector<ushort>.Zero;
        int i = 0;
        int step = Vector<ushort>.Count;
        // Covers whole vectors first, folds their lanes, then finishes the remainder one value at
        // a time. For example, 100 values with 16 lanes means 96 vectorized and 4 scalar. An empty
        // span returns 0.
        for (; i <= span.Length - step; i += step)
        {
            vmax = Vector.Max(vmax, new Vector<ushort>(span.Slice(i, step)));
        }

        int m = 0;
        for (int k = 0; k < step; k++)
        {
            m = Math.Max(m, vmax[k]);
        }

        for (; i < span.Length; i++) m = Math.Max(m, span[i]);
        return m;
    }

    private static Vec3 Normalize(float[] m)
    {
        // If there are fewer than three entries, or green is not positive, the result is neutral
        // (1, 1, 1). Otherwise, for example, [2000, 1000, 1500] becomes (2, 1, 1.5).
        if (m.Length < 3 || m[1] <= 0)
        {
            return new Vec3(1, 1, 1);
        }

        return new Vec3(m[0] / m[1], 1, m[2] / m[1]);
    }

    private static RawMetadata ReadMetadata(object data, Natives.LibRawImageParams iparams)
    {
        var lens = Field<Natives.LibRawLensInfo>(data, "LensInfo");
        var other = Field<Natives.LibRawImageOtherParams>(data, "OtherParams");

        string lensName = (lens.Lens ?? "").Trim();
        // The lens name falls back to the maker-note value when empty, and the focal limits fall
        // back the same way when they are not positive.
        if (string.IsNullOrEmpty(lensName))
        {
            lensName = (lens.MakerNotes.Lens ?? "").Trim();
        }

        float minf = lens.MinFocal > 0 ? lens.MinFocal : lens.MakerNotes.MinFocal;
        float maxf = lens.MaxFocal > 0 ? lens.MaxFocal : lens.MakerNotes.MaxFocal;

        double? lat = null, lon = null, alt = null;
        var gps = other.ParsedGPS;
        if (gps.GPSParsed != 0)
        {
            // Converts degrees, minutes and seconds to decimal degrees, with S and W made
            // negative. For example, 40°30'36" becomes 40.51. An altitude reference of 1 means
            // below the reference level, so the altitude is negated.
            lat = gps.LatitudeDegrees + gps.LatitudeMinutes / 60d + gps.LatitudeSeconds / 3600d;
            if (gps.LatitudeReference == (byte)'S') lat = -lat;
            lon = gps.LongitudeDegrees + gps.LongitudeMinutes / 60d + gps.LongitudeSeconds / 3600d;
            if (gps.LongitudeReference == (byte)'W') lon = -lon;
            alt = gps.AltitudeReference == 1 ? -gps.Altitude : gps.Altitude;
        }

        return new RawMetadata
        {
            Make = (iparams.NormalizedMake ?? iparams.Make ?? "").Trim(),
            Model = (iparams.NormalizedModel ?? iparams.Model ?? "").Trim(),
            Software = (iparams.Software ?? "").Trim(),
            LensMake = (lens.LensMake ?? "").Trim(),
            Lens = lensName,
            LensMinFocal = minf,
            LensMaxFocal = maxf,
            Iso = other.IsoSpeed,
            Shutter = other.Shutter,
            Aperture = other.Aperture,
            FocalLength = other.FocalLength,
            FocalLength35 = lens.FocalLengthIn35mmFormat,
            Timestamp = other.Timestamp > 0
                ? DateTimeOffset.FromUnixTimeSeconds(other.Timestamp).LocalDateTime
                : null,
            Artist = (other.Artist ?? "").Trim(),
            Description = (other.Description ?? "").Trim(),
            Latitude = lat,
            Longitude = lon,
            Altitude = alt,
        };
    }

    /// <summary>Cheap metadata-only read (no pixel data).</summary>
    public static RawMetadata ReadMetadata(string path)
    {
        if (path.EndsWith(".aphdr", StringComparison.OrdinalIgnoreCase))
        {
            return SydeVel.Core.Merge.LinearImageFile.ReadHeader(path).Header.Metadata;
        }

        // Opens the file but never calls Unpack, so no pixel data is decoded.
        using var ctx = RawContext.OpenFile(path);
        var data = RawDataProperty.GetValue(ctx)!;
        return ReadMetadata(data, Field<Natives.LibRawImageParams>(data, "ImageParams"));
    }

    /// <summary>Extract the camera's embedded JPEG preview (full-size) plus metadata, best effort.</summary>
    public static unsafe EmbeddedPreview? ExtractPreview(string path)
    {
        if (path.EndsWith(".aphdr", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var (header, jpeg) = SydeVel.Core.Merge.LinearImageFile.ReadHeader(path);
                // A merged file has no orientation of its own, so Flip is 0. An empty stored JPEG
                // or any read error gives null.
                return jpeg.Length > 0
                    ? new EmbeddedPreview
                    {
                        Data = jpeg, IsJpeg = true, Flip = 0, Metadata = header.Metadata,
                        SensorWidth = header.Width, SensorHeight = header.Height,
                    }
                    : null;
            }
            catch
            {
                return null;
            }
        }

        try
        {
            using var ctx = RawContext.OpenFile(path);
            var data = RawDataProperty.GetValue(ctx)!;
            var sizes = Field<Natives.LibRawImageSizes>(data, "ImageSizes");
            var meta = ReadMetadata(data, Field<Natives.LibRawImageParams>(data, "ImageParams"));

            var thumbs = Field<Natives.LibRawThumbnailList>(data, "ThumbnailList");
            int best = 0;
            long bestScore = -1;
            // The loop is bounded by both the reported count and the array length. Score is pixel
            // area, and JPEG gets a 4/3 bonus. For example, a 1920×1280 JPEG scores 3,276,800 and
            // beats a 2,800,000-pixel bitmap. On a tie the earlier entry wins.
            for (int i = 0; i < Math.Min(thumbs.ThumbCount, thumbs.ThumbList?.Length ?? 0); i++)
            {
                var item = thumbs.ThumbList![i];
                long score = (long)item.Width * item.Height;
                if (item.Format.ToString().Contains("Jpeg", StringComparison.OrdinalIgnoreCase))
                {
                    score = score * 4 / 3;
                }

                if (score > bestScore)
                {
                    bestScore = score;
                    best = i;
                }
            }

            ctx.UnpackThumbnail(best);
            using var thumb = ctx.ExportThumbnail(best);
            // The bytes are copied into a managed array before the thumbnail is disposed at the
            // end of the block.
            var bytes = new ReadOnlySpan<byte>((void*)thumb.DataPointer, thumb.DataSize).ToArray();
            return new EmbeddedPreview
            {
                Data = bytes,
                IsJpeg = thumb.ImageType == ProcessedImageType.Jpeg,
                Width = thumb.Width,
                Height = thumb.Height,
                Flip = sizes.Flip,
                Metadata = meta,
                SensorWidth = sizes.Width,
                SensorHeight = sizes.Height,
            };
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// An init-only record of shot metadata. Its strings default to empty rather than null, so the text
/// helpers below can use them directly.
/// </summary>
public sealed class RawMetadata
{
    public string Make { get; init; } = "";
    public string Model { get; init; } = "";
    public string LensMake { get; init; } = "";
    public string Lens { get; init; } = "";
    public float LensMinFocal { get; init; }
    public float LensMaxFocal { get; init; }
    public float Iso { get; init; }
    public float Shutter { get; init; }
    public float Aperture { get; init; }
    public float FocalLength { get; init; }
    public float FocalLength35 { get; init; }
    public DateTime? Timestamp { get; init; }
    public string Artist { get; init; } = "";
    public string Description { get; init; } = "";
    public string Software { get; init; } = "";
    public double? Latitude { get; init; }
    public double? Longitude { get; init; }
    public double? Altitude { get; init; }

    /// <summary>
    /// The make is not prefixed when the model already starts with it. An empty make also matches,
    /// so the model alone is returned.
    /// </summary>
    public string CameraName
        => Model.StartsWith(Make, StringComparison.OrdinalIgnoreCase) ? Model : $"{Make} {Model}".Trim();

    /// <summary>
    /// Durations of 0.3 s or longer print in seconds with one decimal, so 0.5 shows as "0.5s".
    /// Shorter ones print as a rounded reciprocal, so 0.004 shows as "1/250s". Zero or a negative
    /// value gives an empty string.
    /// </summary>
    public string ShutterText => Shutter <= 0 ? "" : Shutter >= 0.3
        ? $"{Shutter:0.#}s"
        : $"1/{Math.Round(1f / Shutter)}s";

    public string ApertureText => Aperture <= 0 ? "" : $"f/{Aperture:0.#}";

    public string FocalText => FocalLength <= 0 ? "" : $"{FocalLength:0.#}mm";

    public string IsoText => Iso <= 0 ? "" : $"ISO {Iso:0}";
}
