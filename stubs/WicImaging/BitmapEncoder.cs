// Replacement for WPF's System.Windows.Media.Imaging encoders and BitmapMetadata on Linux: JPEG, PNG and TIFF
// are written by Magick.NET (16-bit samples for Rgb48, the frame's ICC profile embedded); the HEIF container
// (which Magick.NET cannot write) goes to Debian's heif-enc (libheif-examples) through a temporary PNG.
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using ImageMagick;

namespace System.Windows.Media.Imaging;

/// <summary>Writes the first of its frames.</summary>
public abstract class BitmapEncoder
{
    static readonly Guid HeifContainer = new("e1e62521-6787-405b-a339-500715b5763f");

    public IList<BitmapFrame> Frames { get; } = new List<BitmapFrame>();

    /// <summary>Only the HEIF container is known.</summary>
    public static BitmapEncoder Create(Guid containerFormat) => containerFormat == HeifContainer
        ? new HeifBitmapEncoder() : throw new NotSupportedException($"No encoder for container {containerFormat}");

    public virtual void Save(Stream stream)
    {
        var frame = Frames[0];
        using var image = frame.ToMagick();
        if (frame.ColorContexts is [var ctx, ..]) image.SetProfile(new ColorProfile(ctx.Profile));
        Configure(image, frame);
        image.Write(stream);
    }

    /// <summary>Sets the output format and its options.</summary>
    private protected abstract void Configure(MagickImage image, BitmapFrame frame);
}

public sealed class JpegBitmapEncoder : BitmapEncoder
{
    public int QualityLevel { get; set; } = 75;

    private protected override void Configure(MagickImage image, BitmapFrame frame)
    {
        image.Format = MagickFormat.Jpeg;
        image.Quality = (uint)QualityLevel;
        // WIC subsamples chroma 4:2:0 at every quality.
        image.Settings.SetDefine(MagickFormat.Jpeg, "sampling-factor", "2x2");
    }
}

public enum PngInterlaceOption { Default, On, Off }

public sealed class PngBitmapEncoder : BitmapEncoder
{
    public PngInterlaceOption Interlace { get; set; }

    private protected override void Configure(MagickImage image, BitmapFrame frame)
    {
        // RGB even for grey content, as WIC keeps the frame's format.
        image.Format = frame.Format.Sixteen ? MagickFormat.Png48 : MagickFormat.Png24;
        image.Settings.Interlace = Interlace == PngInterlaceOption.On ? ImageMagick.Interlace.Png : ImageMagick.Interlace.NoInterlace;
    }
}

public enum TiffCompressOption { Default, None, Lzw, Zip }

public sealed class TiffBitmapEncoder : BitmapEncoder
{
    public TiffCompressOption Compression { get; set; }

    private protected override void Configure(MagickImage image, BitmapFrame frame)
    {
        image.Format = MagickFormat.Tiff;
        image.Settings.Compression = Compression switch
        {
            TiffCompressOption.Lzw => CompressionMethod.LZW,
            TiffCompressOption.Zip => CompressionMethod.Zip,
            _ => CompressionMethod.NoCompression,
        };
        if (frame.Metadata is { } md)
            foreach (var (tag, value) in md.Tags) image.SetArtifact("tiff:" + tag, value);
    }
}

/// <summary>HEIF through heif-enc at its default quality.</summary>
sealed class HeifBitmapEncoder : BitmapEncoder
{
    public override void Save(Stream stream)
    {
        var dir = Directory.CreateTempSubdirectory("wicheif");
        try
        {
            string png = Path.Combine(dir.FullName, "in.png"), heic = Path.Combine(dir.FullName, "out.heic");
            using (var image = Frames[0].ToMagick()) { image.Format = MagickFormat.Png24; image.Write(png); }
            var psi = new ProcessStartInfo("heif-enc", ["-o", heic, png]) { RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = Process.Start(psi)!;
            p.StandardOutput.ReadToEndAsync();
            var err = p.StandardError.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidOperationException($"heif-enc failed ({p.ExitCode}): {err.Trim()}");
            using var fs = File.OpenRead(heic);
            fs.CopyTo(stream);
        }
        finally { dir.Delete(true); }
    }

    private protected override void Configure(MagickImage image, BitmapFrame frame) { }
}

/// <summary>The TIFF tags a frame's metadata sets, by the names of ImageMagick's "tiff:" artifacts.</summary>
public sealed class BitmapMetadata
{
    public BitmapMetadata(string containerFormat) { }

    internal Dictionary<string, string> Tags { get; } = new();

    public string ApplicationName { set => Tags["software"] = value; }
    public ReadOnlyCollection<string> Author { set => Tags["artist"] = string.Join("; ", value); }
    public string Copyright { set => Tags["copyright"] = value; }
    public string CameraManufacturer { set => Tags["make"] = value; }
    public string CameraModel { set => Tags["model"] = value; }
    /// <summary>A date in any invariant-culture form; written as the TIFF DateTime.</summary>
    public string DateTaken
    {
        set => Tags["timestamp"] = DateTime.Parse(value, CultureInfo.InvariantCulture).ToString("yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture);
    }
}
