/*
 * Holds one export configuration: output format and quality, colour space and bit depth, resize
 * rules, file naming, metadata, watermark and HDR options. It derives `IsHdr` and the file
 * extension from `Format`, and `ComputeSize` turns a source size into an output size using
 * `Resize` and its matching value fields. `Clone` gives a shallow copy. `BuiltInPresets` are
 * shared static instances, so a caller that edits one changes it for every other caller unless it
 * edits a `Clone` instead.
 */
using SydeVel.Core.Color;

namespace SydeVel.Core.Export;

/// <summary>A named, reusable export configuration.</summary>
public sealed class ExportSettings
{
    public string Name { get; set; } = "Custom";
    public ExportFormat Format { get; set; }
    /// <summary>Compression quality for lossy formats.</summary>
    public int Quality { get; set; } = 92;
    public OutputColorSpace ColorSpace { get; set; }
    public int BitDepth { get; set; } = 8;
    public TiffCompression TiffCompression { get; set; }
    public ResizeMode Resize { get; set; }
    public int ResizeValue { get; set; } = 2048;
    public int ResizeWidth { get; set; } = 1080;
    public int ResizeHeight { get; set; } = 1350;
    public double ResizeMegapixels { get; set; } = 12;
    public bool DontEnlarge { get; set; } = true;
    public string OutputFolder { get; set; }
    public ExistingFilePolicy ExistingFiles { get; set; }
    public string FileNameTemplate { get; set; } = "{name}";
    public MetadataMode Metadata { get; set; }
    public string Artist { get; set; }
    public string Copyright { get; set; }
    /// <summary>Optional text watermark composited onto the output (blank = none).</summary>
    public string WatermarkText { get; set; }
    public double WatermarkSize { get; set; } = 3;
    public double WatermarkOpacity { get; set; } = 60;
    public WatermarkPosition WatermarkPosition { get; set; } = WatermarkPosition.BottomRight;
    /// <summary>Peak log2 headroom for HDR targets (Ultra HDR / HEIC).</summary>
    public double HdrHeadroom { get; set; } = 2.0;
    public int GainMapScale { get; set; } = 2;

    /// <summary>
    /// Derived from `Format` on every read, so it is left out of the JSON and never needs to be
    /// restored.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsHdr => Format is ExportFormat.JpegUltraHdr or ExportFormat.HeicGainMap;

    /// <summary>
    /// `Heic` and `HeicGainMap` both map to ".heic". Any unlisted format value falls back to
    /// ".jpg".
    /// </summary>
    public string Extension => Format switch
    {
        ExportFormat.Jpeg or ExportFormat.JpegUltraHdr => ".jpg",
        ExportFormat.Tiff => ".tif",
        ExportFormat.Png => ".png",
        ExportFormat.WebP => ".webp",
        ExportFormat.Avif => ".avif",
        ExportFormat.HeicGainMap or ExportFormat.Heic => ".heic",
        ExportFormat.Jxl => ".jxl",
        _ => ".jpg",
    };

    /// <summary>
    /// `MemberwiseClone` copies every property value as it is. The string properties end up shared,
    /// but strings cannot be changed, so edits to the copy never reach the original.
    /// </summary>
    public ExportSettings Clone()
    {
        return (ExportSettings)MemberwiseClone();
    }

    /// <summary>Output dimensions for a source of the given size.</summary>
    public (int Width, int Height) ComputeSize(int w, int h)
    {
        // Worked example for a 6000×4000 source. LongEdge 2048 gives 2048/6000 ≈ 0.3413, so the
        // output is 2048×1365. Fit 1080×1350 gives min(0.18, 0.3375) = 0.18, so the output is
        // 1080×720. Megapixels 12 gives sqrt(12e6/24e6) ≈ 0.7071, so the output is 4243×2828. Any
        // unlisted mode keeps the source size.
        double scale = Resize switch
        {
            ResizeMode.LongEdge => ResizeValue / (double)Math.Max(w, h),
            ResizeMode.ShortEdge => ResizeValue / (double)Math.Min(w, h),
            ResizeMode.Width => ResizeValue / (double)w,
            ResizeMode.Height => ResizeValue / (double)h,
            ResizeMode.Fit => Math.Min(ResizeWidth / (double)w, ResizeHeight / (double)h),
            ResizeMode.Megapixels => Math.Sqrt(ResizeMegapixels * 1_000_000 / ((double)w * h)),
            ResizeMode.Percent => ResizeValue / 100.0,
            _ => 1.0,
        };
        // With `DontEnlarge` set, any upscale is capped at the source size. For example, Percent
        // 150 becomes a scale of 1.0.
        if (DontEnlarge) scale = Math.Min(scale, 1.0);
        // A zero or negative `ResizeValue` (or Fit/Megapixels target) would give a scale of zero
        // or less. That case falls back to full size instead of producing an empty image.
        if (scale <= 0) scale = 1;
        // `Math.Round` uses round-half-to-even by default. Each side is floored at 1 px, so a very
        // small scale still yields a valid image.
        return (Math.Max(1, (int)Math.Round(w * scale)), Math.Max(1, (int)Math.Round(h * scale)));
    }

    /// <summary>
    /// Any property a preset does not set keeps its declared default. For example, BitDepth stays 8
    /// and Resize stays the enum's default value.
    /// </summary>
    public static IReadOnlyList<ExportSettings> BuiltInPresets { get; } = new List<ExportSettings>
    {
        new() { Name = "JPEG – full size", Format = ExportFormat.Jpeg, Quality = 92 },
        new() { Name = "Instagram 4:5 HDR (1080×1350)", Format = ExportFormat.JpegUltraHdr, Quality = 92, ColorSpace = OutputColorSpace.DisplayP3, Resize = ResizeMode.Fit, ResizeWidth = 1080, ResizeHeight = 1350, HdrHeadroom = 2.0, Metadata = MetadataMode.AllExceptLocation },
        new() { Name = "Instagram 4:5 SDR (1080×1350)", Format = ExportFormat.Jpeg, Quality = 92, Resize = ResizeMode.Fit, ResizeWidth = 1080, ResizeHeight = 1350, Metadata = MetadataMode.AllExceptLocation },
        new() { Name = "Instagram HDR full size", Format = ExportFormat.JpegUltraHdr, Quality = 92, ColorSpace = OutputColorSpace.DisplayP3, HdrHeadroom = 2.0 },
        new() { Name = "HEIC HDR (iPhone / Mac)", Format = ExportFormat.HeicGainMap, Quality = 90, ColorSpace = OutputColorSpace.DisplayP3, HdrHeadroom = 2.0, Metadata = MetadataMode.AllExceptLocation },
        new() { Name = "Web 2048 px", Format = ExportFormat.Jpeg, Quality = 85, Resize = ResizeMode.LongEdge, ResizeValue = 2048 },
        new() { Name = "TIFF 16-bit Adobe RGB", Format = ExportFormat.Tiff, BitDepth = 16, ColorSpace = OutputColorSpace.AdobeRgb },
        new() { Name = "TIFF 16-bit ProPhoto", Format = ExportFormat.Tiff, BitDepth = 16, ColorSpace = OutputColorSpace.ProPhotoRgb },
        new() { Name = "PNG 16-bit", Format = ExportFormat.Png, BitDepth = 16 },
        new() { Name = "AVIF", Format = ExportFormat.Avif, Quality = 80, ColorSpace = OutputColorSpace.DisplayP3 },
        new() { Name = "WebP", Format = ExportFormat.WebP, Quality = 85 },
    };
}
