using System.Buffers;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace SydeVel.Core.Export;

/// <summary>
/// 16-bit TIFF and PNG export via WIC, embedding the ICC profile matching the chosen
/// output colour space (required for P3/Rec2020 displays to interpret the values).
/// </summary>
public static class WicWriter
{
    /// <summary>
    /// Serialises the check-and-write of the cached profile files so concurrent exports in this
    /// process never write the same file at once.
    /// </summary>
    static readonly object IccGate = new();

    static System.Windows.Media.ColorContext? IccContext(Processing.RenderedImage img)
    {
        // Any failure while preparing the profile file is rethrown as an IOException, so the
        // export fails rather than writing an untagged image.
        lock (IccGate)
        try
        {
            var dir = Path.Combine(Path.GetTempPath(), "SydeVelConverter", "icc");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, $"{img.ColorSpace}{(img.LinearTransfer ? "-linear" : "")}.icc");
            var profile = IccProfile.Get(img.ColorSpace, img.LinearTransfer);
            // The cached file is rewritten only when it is missing or its length differs from the
            // profile bytes.
            if (!File.Exists(path) || new FileInfo(path).Length != profile.Length)
                File.WriteAllBytes(path, profile);
            return new System.Windows.Media.ColorContext(new Uri(path));
        }
        catch (Exception ex) { throw new IOException("The ICC profile for the export could not be written: " + ex.Message, ex); }
    }

    static BitmapSource Source(Processing.RenderedImage img, bool sixteen)
    {
        int w = img.Width, h = img.Height;
        if (sixteen)
        {
            // 8-bit samples are widened by multiplying by 257, so 255 becomes 65535 and 0 stays 0.
            var buf = GC.AllocateUninitializedArray<ushort>(w * h * 3);
            var s16 = img.Rgba16; var s8 = img.Rgba8;
            Parallel.For(0, h, y =>
            {
                // Source rows hold four samples per pixel and the alpha sample is dropped; for w =
                // 100, row 2 starts at source index 800 and destination index 600.
                int si = y * w * 4, di = y * w * 3;
                for (int x = 0; x < w; x++)
                    for (int c = 0; c < 3; c++)
                        buf[di + x * 3 + c] = s16 != null ? s16[si + x * 4 + c] : (ushort)(s8[si + x * 4 + c] * 257);
            });
            // Stride is six bytes per pixel, three 16-bit channels, and the image is tagged at 300
            // dpi.
            return BitmapSource.Create(w, h, 300, 300, System.Windows.Media.PixelFormats.Rgb48, null, buf, w * 6);
        }
        else
        {
            var buf = GC.AllocateUninitializedArray<byte>(w * h * 3);
            var s16 = img.Rgba16; var s8 = img.Rgba8;
            Parallel.For(0, h, y =>
            {
                // Channels are read in reverse (2 - c) to produce BGR order; 16-bit samples are
                // rounded down to 8 bits, e.g. (65535 + 128) / 257 = 255 and (32896 + 128) / 257 =
                // 128.
                int si = y * w * 4, di = y * w * 3;
                for (int x = 0; x < w; x++)
                    for (int c = 0; c < 3; c++)
                        buf[di + x * 3 + c] = s8 != null ? s8[si + x * 4 + 2 - c] : (byte)((s16![si + x * 4 + 2 - c] + 128) / 257);
            });
            return BitmapSource.Create(w, h, 300, 300, System.Windows.Media.PixelFormats.Bgr24, null, buf, w * 3);
        }
    }

    static System.Windows.Media.Imaging.BitmapMetadata? Metadata(string container, Raw.RawMetadata meta, ExportSettings s)
    {
        // With no metadata the frame is created without a metadata block.
        if (s.Metadata == MetadataMode.None) return null;
        var md = new System.Windows.Media.Imaging.BitmapMetadata(container);
        // Setter failures are swallowed, so whatever fields were set before the failure are still
        // returned.
        try
        {
            md.ApplicationName = ImageExporter.Software;
            var artist = !string.IsNullOrWhiteSpace(s.Artist) ? s.Artist : meta.Artist;
            if (!string.IsNullOrWhiteSpace(artist)) md.Author = new System.Collections.ObjectModel.ReadOnlyCollection<string>(new[] { artist });
            if (!string.IsNullOrWhiteSpace(s.Copyright)) md.Copyright = s.Copyright;
            if (s.Metadata != MetadataMode.CopyrightOnly)
            {
                if (meta.Make.Length > 0) md.CameraManufacturer = meta.Make;
                if (meta.Model.Length > 0) md.CameraModel = meta.CameraName;
                if (meta.Timestamp is { } ts) md.DateTaken = ts.ToString("G", System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        catch { }
        return md;
    }

    public static void WriteTiff(Processing.RenderedImage img, Raw.RawMetadata meta, ExportSettings s, string path)
    {
        var enc = new TiffBitmapEncoder { Compression = s.TiffCompression switch
        {
            TiffCompression.Lzw => TiffCompressOption.Lzw,
            TiffCompression.Zip => TiffCompressOption.Zip,
            _ => TiffCompressOption.None,
        } };
        Write(enc, img, Source(img, s.BitDepth == 16), Metadata("tiff", meta, s), path);
    }

    public static void WritePng(Processing.RenderedImage img, Raw.RawMetadata meta, ExportSettings s, string path) =>
        Write(new PngBitmapEncoder { Interlace = PngInterlaceOption.Off }, img, Source(img, s.BitDepth == 16), null, path);

    static void Write(BitmapEncoder enc, Processing.RenderedImage img, BitmapSource src,
        System.Windows.Media.Imaging.BitmapMetadata? md, string path)
    {
        var ctx = IccContext(img);
        BitmapFrame frame = ctx != null
            ? BitmapFrame.Create(src, null, md, new System.Collections.ObjectModel.ReadOnlyCollection<System.Windows.Media.ColorContext>(new[] { ctx }))
            : BitmapFrame.Create(src, null, md, null);
        enc.Frames.Add(frame);
        // FileMode.Create truncates any existing file at the path; writes go through a 1 MiB
        // buffer.
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024);
        enc.Save(fs);
    }
}
