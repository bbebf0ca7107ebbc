/*
 * Writes one synthetic image through ImageExporter in each export format and reads the files back
 * with Magick.NET, checking size, the colour of each half, the ICC profile, metadata, the gain
 * map, JPEG quality, the watermark, error reporting and the batch's skip rule. xUnit creates the
 * class for each test, so every test gets its own temp folder, deleted in Dispose. The collection
 * keeps these tests from running in parallel with others in it, which matters because one test
 * changes the static ImageExporter.HeicPreset.
 */
using System.Text;
using ImageMagick;
using SydeVel.Core.Color;
using SydeVel.Core.Export;
using SydeVel.Core.Processing;
using SydeVel.Core.Raw;
using SydeVel.Core.Settings;

namespace SydeVel.Tests;

/// <summary>ImageExporter.Write for every format, read back by Magick.NET. HEIC goes through the sydevel-heifenc helper.
/// The batch's skip of existing outputs.</summary>
[Collection("ImageExporter HEIC settings")]
public sealed class ExportTests : IDisposable
{
    // Wider than one 512-pixel HEIC tile, so HEIC goes through the grid.
    const int W = 640, H = 96;
    /// <summary>
    /// RGB bytes for the two halves; the alpha byte is filled in separately.
    /// </summary>
    static readonly byte[] Left = [200, 60, 30], Right = [40, 140, 220];
    static readonly RawMetadata Meta = new() { Make = "Canon", Model = "EOS R5", Timestamp = new DateTime(2024, 5, 6, 7, 8, 9) };
    readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory("sydevel-export");

    public void Dispose() => _dir.Delete(true);

    /// <summary>Two flat halves; the alpha (gain map) ramps from 0 on the left to full on the right.</summary>
    static RenderedImage Image(bool sixteen)
    {
        var px8 = new byte[W * H * 4];
        for (int i = 0; i < W * H; i++)
        {
            var c = i % W < W / 2 ? Left : Right;
            c.CopyTo(px8, i * 4);
            // x = i % W, so alpha is x * 255 / 639: 0 at x = 0, 127 at x = 320, 255 at x = 639.
            // Widening by 257 maps 255 to exactly 65535.
            px8[i * 4 + 3] = (byte)(i % W * 255 / (W - 1));
        }
        return new RenderedImage
        {
            Width = W, Height = H, HdrHeadroom = 2, ColorSpace = OutputColorSpace.DisplayP3,
            Rgba8 = sixteen ? null : px8,
            Rgba16 = sixteen ? px8.Select(b => (ushort)(b * 257)).ToArray() : null,
        };
    }

    /// <summary>
    /// The output is named "out" plus the format's extension in the temp folder;
    /// ImageExporter.Write returns the path read back.
    /// </summary>
    string Write(ExportSettings s, bool sixteen = false) =>
        ImageExporter.Write(Image(sixteen), Meta, s, Path.Combine(_dir.FullName, "out" + s.Extension));

    static void AssertColour(IMagickImage<byte> m, int x, byte[] rgb, int tolerance = 6)
    {
        // Samples the middle row; the tolerance bounds the sum of the three channel differences,
        // leaving room for lossy codecs.
        var c = m.GetPixels().GetPixel(x, H / 2).ToColor()!;
        Assert.InRange(Math.Abs(c.R - rgb[0]) + Math.Abs(c.G - rgb[1]) + Math.Abs(c.B - rgb[2]), 0, tolerance);
    }

    [Theory]
    [InlineData(ExportFormat.Jpeg, 8)]
    [InlineData(ExportFormat.Png, 8)]
    [InlineData(ExportFormat.Png, 16)]
    [InlineData(ExportFormat.Tiff, 8)]
    [InlineData(ExportFormat.Tiff, 16)]
    [InlineData(ExportFormat.WebP, 8)]
    [InlineData(ExportFormat.Avif, 8)]
    [InlineData(ExportFormat.Jxl, 8)]
    [InlineData(ExportFormat.Heic, 8)]
    [InlineData(ExportFormat.JpegUltraHdr, 8)]
    [InlineData(ExportFormat.HeicGainMap, 8)]
    public void EveryFormatWritesTheImageWithItsProfile(ExportFormat format, int depth)
    {
        Assert.True(ImageExporter.IsFormatAvailable(format));
        var path = Write(new ExportSettings { Format = format, BitDepth = depth, Quality = 92 }, sixteen: depth == 16);

        using var m = new MagickImage(path);
        Assert.Equal((uint)W, m.Width);
        Assert.Equal((uint)H, m.Height);
        // x = 160 and x = 480 are the centres of the halves, far from the colour edge at x = 320.
        AssertColour(m, W / 4, Left);
        AssertColour(m, W * 3 / 4, Right);
        // libjxl keeps the colour space as an encoding and writes a profile of its own.
        if (format != ExportFormat.Jxl) Assert.Equal(IccProfile.Get(OutputColorSpace.DisplayP3), m.GetColorProfile()!.ToByteArray());
        if (format is ExportFormat.Png or ExportFormat.Tiff)
        {
            // Only PNG and TIFF are checked for bit depth; TIFF gives the make as a tiff:
            // attribute, every other format through its EXIF profile.
            Assert.Equal((uint)depth, m.Depth);
            if (format == ExportFormat.Tiff) Assert.Equal("Canon", m.GetAttribute("tiff:make"));
        }
        else Assert.Equal("Canon", m.GetExifProfile()!.GetValue(ExifTag.Make)!.Value);
        // No .tmp file may remain next to the output.
        Assert.False(File.Exists(path + ".tmp"));
    }

    [Fact]
    public void JpegHonoursTheQualityAndABareFileNameWritesToTheCurrentFolder()
    {
        // A bare file name resolves against the current directory; the finally block removes the
        // file even when an assertion fails.
        var name = $"sydevel-export-{Guid.NewGuid():N}.jpg";
        try
        {
            ImageExporter.Write(Image(false), Meta, new ExportSettings { Format = ExportFormat.Jpeg, Quality = 50 }, name);
            using var m = new MagickImage(Path.GetFullPath(name));
            Assert.Equal(50u, m.Quality);
        }
        finally { File.Delete(name); }
    }

    [Fact]
    public void HdrFormatsCarryTheGainMap()
    {
        // GainMapScale 2 halves each side, so the gain image is 320x48.
        var s = new ExportSettings { Format = ExportFormat.JpegUltraHdr, HdrHeadroom = 3, GainMapScale = 2 };
        var jpeg = File.ReadAllBytes(Write(s));
        // The gain-map JPEG follows the primary one: alpha box-averaged 2×2, a ramp from black to white.
        int at = jpeg.AsSpan(2).IndexOf([(byte)0xFF, (byte)0xD8, (byte)0xFF]) + 2;
        // at is the offset of the second FF D8 FF: the search skips the primary's own marker at
        // byte 0 and +2 adds the skipped bytes back; the MPF block must come before it.
        Assert.True(jpeg.AsSpan(0, at).IndexOf("MPF\0"u8) > 0);
        using (var gain = new MagickImage(jpeg[at..]))
        {
            Assert.Equal((uint)W / 2, gain.Width);
            Assert.Equal((uint)H / 2, gain.Height);
            // Column 0 had alpha 0 and the last column 255, so the gain map runs from near black
            // to near white.
            Assert.InRange(gain.GetPixels().GetPixel(0, 0).ToColor()!.R, 0, 4);
            Assert.InRange(gain.GetPixels().GetPixel(W / 2 - 1, 0).ToColor()!.R, 250, 255);
        }

        s.Format = ExportFormat.HeicGainMap;
        var heic = File.ReadAllBytes(Write(s));
        // The ISO metadata for headroom 3 is built independently; the HEIC must hold it right
        // after a zero byte.
        var iso = UltraHdr.IsoMetadata(new GainMapMetadata(0, 3, 1, 1 / 64.0, 1 / 64.0, 0, 3));
        Assert.Contains("urn:com:apple:photo:2020:aux:hdrgainmap", Encoding.ASCII.GetString(heic));
        Assert.True(heic.AsSpan().IndexOf([(byte)0, .. iso]) > 0);
    }

    [Fact]
    public async Task BatchSkipsAnExistingOutputNamedFromTheMetadata()
    {
        // A flat grey 64x48 raw; SyntheticDng.Write returns its path.
        string src = SyntheticDng.Write(Path.Combine(_dir.FullName, "a.dng"), 64, 48, (_, _) => (0.3, 0.3, 0.3));
        // An empty file under the name the template yields for this raw; the Skip policy must
        // leave it alone.
        File.WriteAllText(Path.Combine(_dir.FullName, "Canon EOS 5D Mark III_a.jpg"), "");
        var export = new ExportSettings
        {
            OutputFolder = _dir.FullName, FileNameTemplate = "{camera}_{name}", ExistingFiles = ExistingFilePolicy.Skip,
        };

        var result = await new BatchProcessor().RunAsync([new BatchJob(src, new EditSettings())], export);

        // Tuple order is skipped, completed, failed.
        Assert.Equal((1, 0, 0), (result.Skipped, result.Completed, result.Failed));
        Assert.Single(Directory.GetFiles(_dir.FullName, "*.jpg"));
    }

    [Fact]
    public void ATiffWhoseProfileCannotBeWrittenFails()
    {
        // The profile file is held open by another writer: the export reports it rather than leave the profile out.
        var icc = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "SydeVelConverter", "icc")).FullName, "Rec2020-linear.icc");
        // The linear Rec2020 profile is written under the temp folder "SydeVelConverter/icc";
        // holding that file open with FileShare.None makes the write fail.
        var img = new RenderedImage { Width = W, Height = H, ColorSpace = OutputColorSpace.Rec2020, LinearTransfer = true, Rgba8 = Image(false).Rgba8 };
        using (new FileStream(icc, FileMode.Create, FileAccess.Write, FileShare.None))
            Assert.Throws<IOException>(() => ImageExporter.Write(img, Meta, new ExportSettings { Format = ExportFormat.Tiff }, Path.Combine(_dir.FullName, "icc.tif")));
    }

    [Fact]
    public void WatermarkChangesPixels()
    {
        var s = new ExportSettings { Format = ExportFormat.Png, WatermarkSize = 30, WatermarkOpacity = 100 };
        using var plain = new MagickImage(Write(s));
        s.WatermarkText = "SYDEVEL";
        using var marked = new MagickImage(Write(s));
        var a = plain.GetPixels().ToByteArray(PixelMapping.RGB)!;
        var b = marked.GetPixels().ToByteArray(PixelMapping.RGB)!;
        // More than 100 differing bytes means the watermark text was drawn.
        Assert.True(a.Zip(b).Count(p => p.First != p.Second) > 100);
    }

    [Fact]
    public void HelperErrorReachesTheCaller()
    {
        // HeicPreset is static, so it is restored in finally for the other tests.
        var preset = ImageExporter.HeicPreset;
        ImageExporter.HeicPreset = "no-such-preset";
        try
        {
            var e = Assert.Throws<InvalidOperationException>(() => Write(new ExportSettings { Format = ExportFormat.Heic }));
            // The message must begin with the helper's own failure text, showing the error was
            // passed through.
            Assert.StartsWith("HEIC encoding failed: heif-enc", e.Message);
        }
        finally { ImageExporter.HeicPreset = preset; }
    }
}
