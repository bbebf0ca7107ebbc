/*
 * Encodes a rendered RGBA image, held at 8 or 16 bits per channel, into the chosen export format,
 * picking one of several encoders per format. Write is the entry point. Unwatermarked JPEG goes
 * through a WIC encoder, whose output is re-segmented to add Exif and ICC data. Unwatermarked TIFF
 * and PNG go to WicWriter. HEIC variants go through an HEVC encoder (the external libheif process
 * or WIC) and are then packed by HeifGainMap. Ultra HDR pairs a base JPEG with a gray gain map
 * built from the alpha channel. Every other case goes through ImageMagick. The static Heic* and
 * Software properties are process-wide settings that are read at encode time.
 */
using SydeVel.Core.Color;
using SydeVel.Core.Processing;
using SydeVel.Core.Raw;
using ImageMagick;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SydeVel.Core.Export;

public static class ImageExporter
{
    /// <summary>
    /// Written into the Exif Software tag of every export whose metadata mode is not None.
    /// </summary>
    public static string Software { get; set; } = "SYDEVEL Converter";

    public static bool IsFormatAvailable(ExportFormat f)
    {
        // Both HEIC variants depend on the HEVC encoder check, not on ImageMagick.
        if (f is ExportFormat.HeicGainMap or ExportFormat.Heic) return HeicAvailable.Value;
        // Formats not named in the switch (TIFF, PNG, plain JPEG, Ultra HDR) all query
        // ImageMagick's JPEG writer. Any exception from the query counts as unavailable.
        try { var info = MagickFormatInfo.Create(f switch { ExportFormat.Avif => MagickFormat.Avif, ExportFormat.Jxl => MagickFormat.Jxl, ExportFormat.WebP => MagickFormat.WebP, _ => MagickFormat.Jpeg }); return info?.SupportsWriting == true; }
        catch { return false; }
    }

    static readonly byte[] ExifHeader = [0x45, 0x78, 0x69, 0x66, 0, 0];
    static readonly byte[] IccHeader = System.Text.Encoding.ASCII.GetBytes("ICC_PROFILE\0");

    static readonly Guid WicHeifContainer = new("e1e62521-6787-405b-a339-500715b5763f");
    /// <summary>
    /// Probes the WIC HEIF encoder once per process by encoding a 64x64 all-black frame. A throw or
    /// an empty result caches false.
    /// </summary>
    static readonly Lazy<bool> WicHeifAvailable = new(() =>
    {
        try { return WicHeif(new byte[64 * 64 * 3], 64, 64).Length > 0; }
        catch { return false; }
    });
    /// <summary>
    /// HEIC counts as available if either backend works. The Lazy caches the answer, so a backend
    /// installed later is not seen until restart.
    /// </summary>
    static readonly Lazy<bool> HeicAvailable = new(() => HeifEncoderProcess.IsAvailable || WicHeifAvailable.Value);
    public static string HeicPreset { get; set; } = "medium";
    public static int HeicMatrix { get; set; } = 1;
    public static int HeicTileSize { get; set; } = 512;

    /// <summary>
    /// Runs once, before the first use of the class, so the limits are in place before any
    /// ImageMagick encode.
    /// </summary>
    static ImageExporter()
    {
        // Raise ImageMagick's resource limits so very large images can be written.
        try
        {
            // Math.Max only ever raises the limits: memory to at least 8 GiB in bytes, and area to
            // at least 4 Gi pixels. A failure here leaves the library defaults untouched.
            ResourceLimits.Memory = Math.Max(ResourceLimits.Memory, 8ul << 30);
            ResourceLimits.Area = Math.Max(ResourceLimits.Area, 4ul << 30);
        }
        catch { }
    }

    /// <summary>
    /// Returns the same path it was given, after the encoded file has been moved into place.
    /// GetDirectoryName is non-null for any full file path, so the directory exists before the temp
    /// file is created.
    /// </summary>
    public static string Write(RenderedImage img, RawMetadata meta, ExportSettings s, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Encode into a sibling temp file and move it into place only when finished, so an
        // interrupted/failed write never leaves a truncated image at the destination path.
        var tmp = path + ".tmp";
        // Each format is checked in order. A watermark sends JPEG, TIFF and PNG to the ImageMagick
        // branch below, because only that branch draws text. The HEIC and Ultra HDR encoders
        // handle watermarks themselves.
        if (s.Format == ExportFormat.JpegUltraHdr) File.WriteAllBytes(tmp, EncodeUltraHdr(img, meta, s));
        else if (s.Format == ExportFormat.HeicGainMap) File.WriteAllBytes(tmp, EncodeHeicGainMap(img, meta, s));
        else if (s.Format == ExportFormat.Heic) File.WriteAllBytes(tmp, EncodeHeic(img, meta, s));
        else if (s.Format == ExportFormat.Jpeg && string.IsNullOrWhiteSpace(s.WatermarkText)) File.WriteAllBytes(tmp, EncodeJpegFast(img, meta, s));
        else if (s.Format == ExportFormat.Tiff && string.IsNullOrWhiteSpace(s.WatermarkText)) WicWriter.WriteTiff(img, meta, s, tmp);
        else if (s.Format == ExportFormat.Png && string.IsNullOrWhiteSpace(s.WatermarkText)) WicWriter.WritePng(img, meta, s, tmp);
        else
        {
            // 16-bit depth is kept only for TIFF and PNG with BitDepth 16. Every other ImageMagick
            // format is written at 8 bits.
            using var image = CreateImage(img, s.Format is ExportFormat.Tiff or ExportFormat.Png && s.BitDepth == 16 ? 16 : 8);
            ApplyWatermark(image, s);
            ApplyMetadata(image, meta, s, img);
            image.Format = s.Format switch { ExportFormat.Tiff => MagickFormat.Tiff, ExportFormat.Png => MagickFormat.Png, ExportFormat.WebP => MagickFormat.WebP, ExportFormat.Avif => MagickFormat.Avif, ExportFormat.Heic => MagickFormat.Heif, ExportFormat.Jxl => MagickFormat.Jxl, _ => MagickFormat.Jpeg };
            // Quality is clamped to 1..100; for example, 0 becomes 1 and 150 becomes 100.
            image.Quality = (uint)Math.Clamp(s.Quality, 1, 100);
            if (s.Format == ExportFormat.Tiff)
                image.Settings.Compression = s.TiffCompression switch { TiffCompression.Lzw => CompressionMethod.LZW, TiffCompression.Zip => CompressionMethod.Zip, _ => CompressionMethod.NoCompression };
            if (s.Format == ExportFormat.Jpeg)
            {
                // Quality 90 or above turns off chroma subsampling (1x1). Below 90 the chroma
                // planes are halved in both directions (2x2).
                image.Settings.SetDefine(MagickFormat.Jpeg, "sampling-factor", s.Quality >= 90 ? "1x1" : "2x2");
                image.Settings.Interlace = Interlace.NoInterlace;
            }
            // A moderate PNG compression level keeps export time down for a slightly larger file.
            if (s.Format == ExportFormat.Png)
                image.Settings.SetDefine(MagickFormat.Png, "compression-level",
                    s.BitDepth == 16 ? "2" : "5");
            // ImageMagick writes to the temp path, so the destination is only replaced once the
            // stream has been written.
            using var outFs = File.Create(tmp);
            image.Write(outFs);
        }
        // The existing file is deleted first so that the move succeeds when the destination
        // already exists.
        if (File.Exists(path)) File.Delete(path);
        File.Move(tmp, path);
        return path;
    }

    /// <summary>
    /// Builds an ImageMagick image from exactly one of the two RGBA buffers and drops alpha. The
    /// caller owns the returned image and must dispose it.
    /// </summary>
    static MagickImage CreateImage(RenderedImage img, int depth)
    {
        int w = img.Width, h = img.Height;
        var image = new MagickImage();
        // Rgba8 takes priority. Rgba16 is assumed to be non-null whenever Rgba8 is null.
        if (img.Rgba8 is { } src8)
        {
            // Tight RGB (no alpha) for ImageMagick
            var rgb8 = GC.AllocateUninitializedArray<byte>(w * h * 3, pinned: false);
            Parallel.For(0, h, y =>
            {
                int si = y * w * 4, di = y * w * 3;
                // Copies the R, G and B bytes out of each 4-byte pixel and skips alpha. Rows are
                // independent, so they are converted in parallel.
                for (int x = 0; x < w; x++) { rgb8[di + x * 3] = src8[si + x * 4]; rgb8[di + x * 3 + 1] = src8[si + x * 4 + 1]; rgb8[di + x * 3 + 2] = src8[si + x * 4 + 2]; }
            });
            image.ReadPixels(rgb8, new PixelReadSettings((uint)w, (uint)h, StorageType.Char, PixelMapping.RGB));
        }
        else
        {
            var src = img.Rgba16!;
            var rgb = GC.AllocateUninitializedArray<ushort>(w * h * 3, pinned: false);
            Parallel.For(0, h, y =>
            {
                int si = y * w * 4, di = y * w * 3;
                for (int x = 0; x < w; x++) { rgb[di + x * 3] = src[si + x * 4]; rgb[di + x * 3 + 1] = src[si + x * 4 + 1]; rgb[di + x * 3 + 2] = src[si + x * 4 + 2]; }
            });
            // The ushort array is reinterpreted as bytes in machine byte order, which is what
            // StorageType.Short reads back as 16-bit samples.
            image.ReadPixels(MemoryMarshal.AsBytes(rgb.AsSpan()).ToArray(), new PixelReadSettings((uint)w, (uint)h, StorageType.Short, PixelMapping.RGB));
        }
        // Depth is set after reading, so 16-bit source pixels are stored at 8 bits when depth is
        // 8. The embedded ICC profile matches the render's color space and transfer.
        image.Depth = (uint)depth; image.ColorSpace = ColorSpace.sRGB;
        image.SetProfile(new ColorProfile(IccProfile.Get(img.ColorSpace, img.LinearTransfer)));
        return image;
    }

    /// <summary>
    /// Draws white text with a faint black outline at one of five anchor positions. It does nothing
    /// when the text is blank.
    /// </summary>
    static void ApplyWatermark(MagickImage image, ExportSettings s)
    {
        if (string.IsNullOrWhiteSpace(s.WatermarkText)) return;
        // The font size is a percentage of the shorter side, at least 8. For example, on 6000x4000
        // at WatermarkSize 3 it is 120 pt, with a 96 px margin and a stroke width of 4.
        var size = Math.Max(8, Math.Min(image.Width, image.Height) * s.WatermarkSize / 100.0);
        var margin = size * 0.8;
        Gravity g = s.WatermarkPosition switch { WatermarkPosition.TopLeft => Gravity.Northwest, WatermarkPosition.TopRight => Gravity.Northeast, WatermarkPosition.BottomLeft => Gravity.Southwest, WatermarkPosition.Center => Gravity.Center, _ => Gravity.Southeast };
        // An opacity of 50 gives 127.5, which the byte cast truncates to 127. The stroke then uses
        // 127/3 = 42.
        var op = (byte)Math.Clamp(s.WatermarkOpacity / 100.0 * 255, 0, 255);
        // ImageMagick has no default font outside Windows: take a sans font that fontconfig lists.
        if (!OperatingSystem.IsWindows()) image.Settings.Font = MagickNET.FontNames.FirstOrDefault(f => f.Contains("Sans")) ?? MagickNET.FontNames.FirstOrDefault();
        var drawables = new ImageMagick.Drawing.Drawables()
            .FontPointSize(size).Gravity(g)
            .FillColor(MagickColor.FromRgba(255, 255, 255, op)).StrokeColor(MagickColor.FromRgba(0, 0, 0, (byte)(op / 3))).StrokeWidth(Math.Max(1, size / 30))
            .Text(g == Gravity.Center ? 0 : margin, g == Gravity.Center ? 0 : margin, s.WatermarkText);
        drawables.Draw(image);
    }

    /// <summary>
    /// Rounds to a fixed denominator. For example, R(5.6, 10) is 56/10, and the default denominator
    /// gives millisecond-level precision.
    /// </summary>
    static Rational R(double v, uint den = 1000) => new((uint)Math.Round(v * den), den);

    static void ApplyMetadata(MagickImage image, RawMetadata meta, ExportSettings s, RenderedImage img)
    {
        var exif = BuildExif(meta, s);
        if (exif is not null) image.SetProfile(exif);
    }

    static ExifProfile? BuildExif(RawMetadata meta, ExportSettings s)
    {
        if (s.Metadata == MetadataMode.None) return null;
        var e = new ExifProfile();
        e.SetValue(ExifTag.Software, Software);
        // The renderer bakes orientation into the pixels, so never carry the raw Orientation tag through.
        e.SetValue(ExifTag.Orientation, (ushort)1);

        // Artist is copyright info, so it's embedded in every metadata mode but None.
        // The explicit Artist setting takes precedence; otherwise fall back to the camera's own Artist tag.
        var artist = !string.IsNullOrWhiteSpace(s.Artist) ? s.Artist : meta.Artist;
        if (!string.IsNullOrWhiteSpace(artist)) e.SetValue(ExifTag.Artist, artist);

        if (!string.IsNullOrWhiteSpace(s.Copyright)) e.SetValue(ExifTag.Copyright, s.Copyright);

        if (s.Metadata != MetadataMode.CopyrightOnly)
        {
            if (meta.Make.Length > 0) e.SetValue(ExifTag.Make, meta.Make);
            // The Model tag takes CameraName rather than the raw Model string, but only when Model
            // is non-empty.
            if (meta.Model.Length > 0) e.SetValue(ExifTag.Model, meta.CameraName);
            if (meta.Lens.Length > 0) e.SetValue(ExifTag.LensModel, meta.Lens);
            // Express fractional exposure times as 1/n (e.g. 1/250).
            // Seconds-and-longer values use a fixed 1/10 s denominator (e.g. 30 s -> 300/10).
            if (meta.Shutter > 0f)
            {
                // For example, 0.004 s gives 1/250 and 0.3 s gives 1/3. Values of 1 s or more go
                // through R with denominator 10, so 2.5 s becomes 25/10.
                if (meta.Shutter < 1f)
                    e.SetValue(ExifTag.ExposureTime, new Rational(1, (uint)Math.Round(1f / meta.Shutter)));
                else
                    e.SetValue(ExifTag.ExposureTime, R(meta.Shutter, 10));
            }
            if (meta.Aperture > 0f) e.SetValue(ExifTag.FNumber, R(meta.Aperture, 10));
            if (meta.FocalLength > 0f) e.SetValue(ExifTag.FocalLength, R(meta.FocalLength, 10));
            // FocalLengthIn35mmFilm is an integer tag.
            if (meta.FocalLength35 > 0f) e.SetValue(ExifTag.FocalLengthIn35mmFilm, (ushort)meta.FocalLength35);
            // ISO is capped at the largest value the 16-bit tag can hold.
            if (meta.Iso > 0f) e.SetValue(ExifTag.ISOSpeedRatings, new[] { (ushort)Math.Min(meta.Iso, 65535) });
            if (meta.Timestamp is { } ts)
            {
                // Uses the Exif date layout with colons, formatted in the invariant culture so
                // that local date settings cannot change it.
                var t = ts.ToString("yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture);
                e.SetValue(ExifTag.DateTimeOriginal, t); e.SetValue(ExifTag.DateTimeDigitized, t); e.SetValue(ExifTag.DateTime, t);
            }
            if (meta.Description.Length > 0) e.SetValue(ExifTag.ImageDescription, meta.Description);
            // GPS is written only in All mode, and only when both coordinates exist. Hemisphere
            // goes in the Ref tags and the magnitude in degrees-minutes-seconds.
            if (s.Metadata == MetadataMode.All && meta.Latitude is { } lat && meta.Longitude is { } lon)
            {
                e.SetValue(ExifTag.GPSLatitudeRef, lat >= 0 ? "N" : "S"); e.SetValue(ExifTag.GPSLatitude, Dms(Math.Abs(lat)));
                e.SetValue(ExifTag.GPSLongitudeRef, lon >= 0 ? "E" : "W"); e.SetValue(ExifTag.GPSLongitude, Dms(Math.Abs(lon)));
            }
        }
        return e;
    }

    // Windows WIC JPEG encoder, used instead of ImageMagick for the fast JPEG path.
    static byte[] WicJpeg(byte[] pixels, int w, int h, PixelFormat fmt, int bytesPerPixel, int quality)
    {
        // The stride is the width times bytes per pixel, so the pixel array must contain tightly
        // packed rows in the given pixel format.
        var source = BitmapSource.Create(w, h, 96, 96, fmt, null, pixels, w * bytesPerPixel);
        var enc = new JpegBitmapEncoder { QualityLevel = Math.Clamp(quality, 1, 100) };
        enc.Frames.Add(BitmapFrame.Create(source));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Converts to tightly packed BGR, the byte order that WIC's Bgr24 format expects, by swapping
    /// R and B and dropping alpha.
    /// </summary>
    static byte[] ToBgr24(RenderedImage img)
    {
        int w = img.Width, h = img.Height;
        var dst = GC.AllocateUninitializedArray<byte>(w * h * 3, false);
        var s8 = img.Rgba8;
        var s16 = img.Rgba16;
        Parallel.For(0, h, y =>
        {
            int si = y * w * 4, di = y * w * 3;
            if (s8 is not null)
            {
                for (int x = 0; x < w; x++)
                {
                    dst[di + x * 3] = s8[si + x * 4 + 2];
                    dst[di + x * 3 + 1] = s8[si + x * 4 + 1];
                    dst[di + x * 3 + 2] = s8[si + x * 4];
                }
            }
            else
            {
                for (int x = 0; x < w; x++)
                {
                    // Scales 16-bit samples to 8 bits with rounding. For example, 65535 gives
                    // 65663/257 = 255, and 32896 gives 33024/257 = 128.
                    dst[di + x * 3] = (byte)((s16![si + x * 4 + 2] + 128) / 257);
                    dst[di + x * 3 + 1] = (byte)((s16![si + x * 4 + 1] + 128) / 257);
                    dst[di + x * 3 + 2] = (byte)((s16![si + x * 4] + 128) / 257);
                }
            }
        });
        return dst;
    }

    // WIC's encoder emits none of the metadata segments we need, so add them:
    // APP1 Exif + APP2 ICC after the APP0 segment, followed by the remaining non-APP segments and the scan.
    static byte[] AddJpegMetadata(byte[] jpeg, RawMetadata meta, ExportSettings s, RenderedImage img)
    {
        // The output is SOI, then the JFIF APP0, Exif APP1, ICC APP2, the other non-APP segments
        // and the scan. Any other APPn segments from the encoder are dropped.
        var segments = UltraHdr.SplitJpeg(jpeg, out var scan);
        // The capacity is a size hint that leaves room for the added Exif and ICC segments.
        using var o = new MemoryStream(jpeg.Length + 70_000);
        o.Write([0xFF, 0xD8]);
        // The APP0 (JFIF) segment stays first, directly after SOI
        foreach (var seg in segments.Where(x => x.Marker == 0xE0)) WriteSegment(o, seg.Marker, seg.Payload);
        var exif = BuildExif(meta, s);
        if (exif is not null)
        {
            var exifBytes = exif.ToByteArray();
            if (exifBytes is { Length: > 0 })
            {
                // ImageMagick's ToByteArray may already start with "Exif\0\0"; adding it again would
                // produce a doubled header that strict readers decode as junk.
                var payload = exifBytes.Length > 6 && exifBytes.AsSpan(0, 6).SequenceEqual(ExifHeader)
                    ? exifBytes : ExifHeader.Concat(exifBytes).ToArray();
                // Exif payloads of 65000 bytes or more are dropped, because a segment's 16-bit
                // length field cannot hold them.
                if (payload.Length < 65000) WriteSegment(o, 0xE1, payload);
            }
        }
        var icc = IccProfile.Get(img.ColorSpace, img.LinearTransfer);
        var app2 = new byte[14 + icc.Length];
        // The 12-byte identifier is followed by chunk number 1 of 1 total, so the whole profile
        // travels in a single APP2 segment.
        IccHeader.CopyTo(app2, 0); app2[12] = 1; app2[13] = 1; icc.CopyTo(app2, 14);
        WriteSegment(o, 0xE2, app2);
        // The range 0xE0 to 0xEF covers every APPn marker, so none is written twice.
        foreach (var seg in segments.Where(x => !(x.Marker >= 0xE0 && x.Marker <= 0xEF))) WriteSegment(o, seg.Marker, seg.Payload);
        o.Write(scan);
        return o.ToArray();
    }

    static void WriteSegment(Stream st, byte marker, byte[] payload)
    {
        st.WriteByte(0xFF); st.WriteByte(marker);
        // The big-endian length counts its own two bytes plus the payload. For example, a 100-byte
        // payload is written as 00 66.
        st.WriteByte((byte)((payload.Length + 2) >> 8)); st.WriteByte((byte)((payload.Length + 2) & 0xFF));
        st.Write(payload);
    }

    /// <summary>
    /// Bgr32 reads 4 bytes per pixel and ignores the fourth byte, so the input can be BGRA. No
    /// metadata is added.
    /// </summary>
    public static byte[] EncodeJpegBgra(byte[] bgra, int w, int h, int quality)
        => WicJpeg(bgra, w, h, PixelFormats.Bgr32, 4, quality);

    public static byte[] EncodeJpegFast(RenderedImage img, RawMetadata meta, ExportSettings s)
        => AddJpegMetadata(WicJpeg(ToBgr24(img), img.Width, img.Height, PixelFormats.Bgr24, 3, s.Quality), meta, s, img);

    static Rational[] Dms(double deg)
    {
        // Splits decimal degrees into whole degrees, whole minutes and fractional seconds. For
        // example, 51.5 gives 51, 30 and 0/1000.
        var d = Math.Floor(deg); var m = Math.Floor((deg - d) * 60); var sec = (deg - d - m / 60) * 3600;
        return [new((uint)d, 1), new((uint)m, 1), R(sec)];
    }

    /// <summary>Ultra HDR JPEG: SDR base image + MPF-linked gain-map JPEG (Android jpegr style).</summary>
    public static byte[] EncodeUltraHdr(RenderedImage img, RawMetadata meta, ExportSettings s)
    {
        // Watermarks need the ImageMagick draw path; the gain map below still goes through WIC.
        byte[] baseJpeg;
        // Without a watermark the base is the fast WIC JPEG with Exif and ICC spliced in. With
        // one, ImageMagick encodes it, and ApplyMetadata and CreateImage attach the same metadata.
        if (string.IsNullOrWhiteSpace(s.WatermarkText))
            baseJpeg = EncodeJpegFast(img, meta, s);
        else
        {
            using var image = CreateImage(img, 8);
            ApplyWatermark(image, s);
            ApplyMetadata(image, meta, s, img);
            image.Format = MagickFormat.Jpeg;
            image.Quality = (uint)Math.Clamp(s.Quality, 1, 100);
            image.Settings.SetDefine(MagickFormat.Jpeg, "sampling-factor", s.Quality >= 90 ? "1x1" : "2x2");
            baseJpeg = image.ToByteArray();
        }
        // The gain map comes from the alpha channel, downscaled by GainMapScale.
        var (plane, gw, gh) = GainMapPlane(img, s);
        // The gain map is a single-channel JPEG at fixed quality 90, independent of the export
        // quality.
        var gainJpeg = WicJpeg(plane, gw, gh, PixelFormats.Gray8, 1, 90);
        return UltraHdr.Assemble(baseJpeg, gainJpeg, GainMetadata(s));
    }

    static GainMapMetadata GainMetadata(ExportSettings s)
    {
        // Headroom is floored at 0.1, so zero or negative settings still produce positive gain
        // metadata.
        double head = Math.Max(s.HdrHeadroom, 0.1);
        return new GainMapMetadata(0, head, 1.0, 1 / 64.0, 1 / 64.0, 0, head);
    }

    // The gain map is built from the renderer's alpha channel, box-averaged over scale x scale blocks.
    static (byte[] plane, int w, int h) GainMapPlane(RenderedImage img, ExportSettings s)
    {
        // A scale outside 1..8 is clamped. For example, 0 becomes 1, which gives a full-resolution
        // map.
        int scale = Math.Clamp(s.GainMapScale, 1, 8);
        // Integer division drops trailing pixels. For example, a width of 1001 at scale 4 gives
        // 250 columns covering x 0..999.
        int gw = Math.Max(1, img.Width / scale), gh = Math.Max(1, img.Height / scale);
        var gray = new byte[gw * gh];
        var src16 = img.Rgba16;
        var src8 = img.Rgba8;
        double alphaScale = src8 is not null ? 1.0 : 1.0 / 257.0;
        Parallel.For(0, gh, gy =>
        {
            for (int gx = 0; gx < gw; gx++)
            {
                double sum = 0; int n = 0;
                for (int dy = 0; dy < scale; dy++)
                {
                    int y = Math.Min(gy * scale + dy, img.Height - 1);
                    for (int dx = 0; dx < scale; dx++)
                    {
                        // Clamping matters only when the image is smaller than one block. For
                        // example, a width of 3 at scale 4 gives one column, and x = 2 is sampled
                        // twice.
                        int x = Math.Min(gx * scale + dx, img.Width - 1);
                        int idx = (y * img.Width + x) * 4 + 3;
                        sum += src8 is not null ? src8[idx] : src16![idx];
                        n++;
                    }
                }
                // 16-bit alpha is averaged and then divided by 257 to map it to 0..255. 8-bit
                // alpha is used as is.
                gray[gy * gw + gx] = (byte)Math.Clamp(Math.Round(sum / n * alphaScale), 0, 255);
            }
        });
        return (gray, gw, gh);
    }

    public static string? HeicEncoderOverride { get; set; } // null=auto, "libheif", "wic"
    public static bool HeicRawQuality { get; set; } // bypass the LibHeifQuality mapping
    /// <summary>
    /// The override can force libheif even when HeifEncoderProcess reports it as unavailable. Any
    /// other value, null included, falls back to libheif-if-available.
    /// </summary>
    static bool UseLibHeif => HeicEncoderOverride switch { "libheif" => true, "wic" => false, _ => HeifEncoderProcess.IsAvailable };
    public static bool HeicQualityAdjustable => UseLibHeif;
    /// <summary>
    /// Returns null when libheif is not selected and the WIC encoder probe failed.
    /// </summary>
    public static string? HeicEncoderVersion => UseLibHeif ? HeifEncoderProcess.Version ?? "libheif (not available)" : WicHeifAvailable.Value ? "Windows HEIF encoder (WIC)" : null;

    /// <summary>
    /// Expects tightly packed RGB with 3 bytes per pixel. The container GUID selects WIC's HEIF
    /// encoder.
    /// </summary>
    static byte[] WicHeif(byte[] rgb, int w, int h)
    {
        var source = BitmapSource.Create(w, h, 96, 96, PixelFormats.Rgb24, null, rgb, w * 3);
        var enc = BitmapEncoder.Create(WicHeifContainer);
        enc.Frames.Add(BitmapFrame.Create(source));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Chooses libheif first, then WIC, and otherwise throws. The WIC branch receives only pixels
    /// and size, so quality and primaries reach libheif alone, which is why HeicQualityAdjustable
    /// follows UseLibHeif.
    /// </summary>
    static byte[] EncodeHevc(byte[] rgb, int w, int h, int quality, int primaries)
    {
        // Unless HeicRawQuality is set, the quality is remapped by LibHeifQuality. For example, 90
        // becomes round(54.7) = 55, 95 becomes 58, and 100 becomes 90.
        if (UseLibHeif) return LibHeifTiled(rgb, w, h, HeicRawQuality ? quality : LibHeifQuality(quality), primaries);
        if (WicHeifAvailable.Value) return WicHeif(rgb, w, h);
        throw new NotSupportedException("HEIC encoding is not available: install the Windows \"HEIF Image Extensions\" and \"HEVC Video Extensions\" (Microsoft Store)");
    }

    // Frames larger than one tile go to libheif as independently coded tiles, stitched into a HEIF grid.
    static byte[] LibHeifTiled(byte[] rgb, int w, int h, int quality, int primaries)
    {
        int t = HeicTileSize;
        // Columns and rows are ceiling divisions. For example, a width of 1200 with 512-pixel
        // tiles gives 3 columns.
        int cols = t > 0 ? (w + t - 1) / t : 1, rows = t > 0 ? (h + t - 1) / t : 1;
        // The image is encoded as a single frame when tiling is off, when it fits in one tile, or
        // when the grid would need more than 256 columns or rows.
        if (t <= 0 || (w <= t && h <= t) || cols > 256 || rows > 256)
            return HeifEncoderProcess.Encode(1, _ => (rgb, w, h), quality, primaries, HeicMatrix, HeicPreset)[0];
        // One tile buffer is refilled for every tile index, so each tile's pixels must be consumed
        // before the callback is called again.
        var buf = GC.AllocateUninitializedArray<byte>(t * t * 3, false);
        return HeifGainMap.Grid(HeifEncoderProcess.Encode(cols * rows, i =>
        {
            // In the example above, the last column starts at x0 = 1024 and copies cw = 176 real
            // pixels per row.
            int x0 = i % cols * t, y0 = i / cols * t, cw = Math.Min(t, w - x0);
            for (int y = 0; y < t; y++)
            {
                int sy = Math.Min(y0 + y, h - 1);
                Buffer.BlockCopy(rgb, (sy * w + x0) * 3, buf, y * t * 3, cw * 3);
                // Right-edge tiles are padded by repeating each row's last pixel, and rows past
                // the bottom repeat the last image row, so every tile is exactly t by t.
                for (int x = cw; x < t; x++) Buffer.BlockCopy(rgb, (sy * w + w - 1) * 3, buf, (y * t + x) * 3, 3);
            }
            return (buf, t, t);
        }, quality, primaries, HeicMatrix, HeicPreset), cols, rows, w, h);
    }

    // Map the 1..100 quality slider onto libheif quality to approximate the Windows HEIC encoder:
    // a linear ramp up to 95, and a steep rise above it.
    static int LibHeifQuality(int q) => Math.Clamp(q <= 95 ? (int)Math.Round(q * 0.67 - 5.6) : (int)Math.Round(58.0 + (q - 95) * 6.4), 1, 100);

    /// <summary>
    /// Produces tightly packed 8-bit RGB for the HEVC encoders. If a watermark is set, ImageMagick
    /// draws it and the pixels are read back.
    /// </summary>
    static byte[] Rgb8(RenderedImage img, ExportSettings s)
    {
        int w = img.Width, h = img.Height;
        if (!string.IsNullOrWhiteSpace(s.WatermarkText))
        {
            using var wm = CreateImage(img, 8);
            ApplyWatermark(wm, s);
            using var px = wm.GetPixels();
            // If the read-back buffer is not exactly w*h*3 bytes, the method falls through to the
            // plain conversion and the watermark is not included.
            if (px.ToByteArray(PixelMapping.RGB) is { } b && b.Length == w * h * 3) return b;
        }
        var rgb = GC.AllocateUninitializedArray<byte>(w * h * 3, false);
        var s8 = img.Rgba8;
        var s16 = img.Rgba16;
        Parallel.For(0, h, y =>
        {
            int si = y * w * 4, di = y * w * 3;
            // Keeps the first three channels in RGB order and scales 16-bit samples with the same
            // rounding /257 as ToBgr24.
            for (int x = 0; x < w; x++) for (int c = 0; c < 3; c++) rgb[di + x * 3 + c] = s8 is not null ? s8[si + x * 4 + c] : (byte)((s16![si + x * 4 + c] + 128) / 257);
        });
        return rgb;
    }

    /// <summary>
    /// Returns the serialized Exif block, or null when metadata is off so that the HEIF assembler
    /// gets no Exif.
    /// </summary>
    static byte[]? ExifBytes(RawMetadata meta, ExportSettings s)
        => s.Metadata == MetadataMode.None ? null : BuildExif(meta, s)?.ToByteArray();

    static int CicpPrimaries(OutputColorSpace cs) => cs switch { OutputColorSpace.SRgb => 1, OutputColorSpace.DisplayP3 => 12, OutputColorSpace.Rec2020 => 9, _ => 2 };

    public static byte[] EncodeHeic(RenderedImage img, RawMetadata meta, ExportSettings s)
    {
        // Plain HEIC passes null for the gain image and its metadata. The ICC profile and color
        // primaries follow the render's color space.
        return HeifGainMap.Assemble(EncodeHevc(Rgb8(img, s), img.Width, img.Height, s.Quality, CicpPrimaries(img.ColorSpace)), null, null, IccProfile.Get(img.ColorSpace, img.LinearTransfer), ExifBytes(meta, s), CicpPrimaries(img.ColorSpace));
    }

    /// <summary>Apple-style HEIC: SDR base + auxiliary gain map item, grid-tiled.</summary>
    public static byte[] EncodeHeicGainMap(RenderedImage img, RawMetadata meta, ExportSettings s)
    {
        // The base image is encoded exactly as in EncodeHeic, and the gain map is then added as a
        // second coded image.
        var baseHevc = EncodeHevc(Rgb8(img, s), img.Width, img.Height, s.Quality, CicpPrimaries(img.ColorSpace));
        var (plane, gw, gh) = GainMapPlane(img, s);
        // Pad the map up to an even size by replicating the last row and column.
        int pw = gw + (gw & 1), ph = gh + (gh & 1);
        // The map is expanded into gray RGB, with the same value in all three channels, because
        // the HEVC encoders take RGB input.
        var rgb = GC.AllocateUninitializedArray<byte>(pw * ph * 3, false);
        for (int y = 0; y < ph; y++)
            for (int x = 0; x < pw; x++)
            {
                // Indices past the original map repeat its last row and column. For example, gw =
                // 251 pads to pw = 252, and column 251 copies column 250.
                byte v = plane[Math.Min(y, gh - 1) * gw + Math.Min(x, gw - 1)];
                int i = (y * pw + x) * 3; rgb[i] = rgb[i + 1] = rgb[i + 2] = v;
            }
        // The gray gain map is encoded at a fixed high quality.
        var gainHevc = EncodeHevc(rgb, pw, ph, 92, 2);
        // The gain image is always encoded with primaries 2 and quality 92, whatever the base
        // image's color space.
        return HeifGainMap.Assemble(baseHevc, gainHevc, GainMetadata(s), IccProfile.Get(img.ColorSpace, img.LinearTransfer), ExifBytes(meta, s), CicpPrimaries(img.ColorSpace));
    }
}
