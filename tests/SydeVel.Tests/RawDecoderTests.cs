// Tests of RawDecoder (Decode, ReadMetadata, ExtractPreview) on synthetic DNGs read through LibRaw.
using ImageMagick;
using SydeVel.Core.Raw;

namespace SydeVel.Tests;

public sealed class RawDecoderTests : IDisposable
{
    /// <summary>
    /// xunit builds one instance per test, so each test gets its own temporary folder, deleted with
    /// its DNGs in Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("rawdecoder").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Red grows with x and blue with y while green stays 0.4, so the expected level of any sample
    /// follows from its coordinates alone.
    /// </summary>
    private static (double, double, double) Scene(int x, int y) => (0.1 + x / 1000.0, 0.4, 0.2 + y / 1000.0);

    [Fact]
    public void Decode_ReadsMosaicLevelsColourAndMetadata()
    {
        // Black 512 and White 15000 leave a span of 14488 levels, the scale of the mosaic checks
        // below.
        var o = new DngOptions
        {
            Black = 512, White = 15000, AsShotNeutral = (0.4, 1, 0.8), Iso = 800, ExposureTime = 1.0 / 250,
            FNumber = 5.6, FocalLength = 35, LensModel = "EF24-105mm f/4L IS USM",
        };
        var raw = RawDecoder.Decode(SyntheticDng.Write(Path.Combine(_dir, "a.dng"), 64, 48, Scene, o));

        Assert.True(raw.IsBayer);
        Assert.Equal((64, 48), (raw.Width, raw.Height));
        Assert.Equal(0xb4b4b4b4u, raw.Filters); // RGGB
        Assert.All(raw.Black, b => Assert.Equal(512f, b));
        Assert.Equal(15000f, raw.White);
        // R at (4, 2), G at (5, 2), B at (5, 3), in native levels.
        Assert.Equal(Math.Round(512 + (0.1 + 4 / 1000.0) * 14488), raw.Bayer![2 * 64 + 4]);
        Assert.Equal(Math.Round(512 + 0.4 * 14488), raw.Bayer[2 * 64 + 5]);
        Assert.Equal(Math.Round(512 + (0.2 + 3 / 1000.0) * 14488), raw.Bayer[3 * 64 + 5]);
        // The expected multipliers are the reciprocals of the as-shot neutral: 1 / 0.4 = 2.5 for
        // red and 1 / 0.8 = 1.25 for blue.
        Assert.Equal(2.5, raw.CameraMultipliers.X, 3);
        Assert.Equal(1.25, raw.CameraMultipliers.Z, 3);
        Assert.True(raw.HasColorMatrix);
        Assert.Equal(0.6722, raw.XyzToCam.M00, 3);

        var m = raw.Metadata;
        Assert.Equal("Canon EOS 5D Mark III", m.CameraName);
        Assert.Equal("EF24-105mm f/4L IS USM", m.Lens);
        Assert.Equal((800f, 5.6f, 35f), (m.Iso, m.Aperture, m.FocalLength));
        Assert.Equal(1 / 250.0, m.Shutter, 5);
    }

    [Fact]
    public void Decode_NonBayerPattern_IsDevelopedByLibRaw_AndKeepsTheOrientation()
    {
        // A 6×6 (X-Trans style) pattern is not a 2×2 Bayer filter: LibRaw demosaics it (512 px a side at least), unrotated.
        byte[] xtrans = [1, 1, 0, 1, 1, 2, 1, 1, 2, 1, 1, 0, 2, 0, 1, 0, 2, 1, 1, 1, 2, 1, 1, 0, 1, 1, 0, 1, 1, 2, 0, 2, 1, 2, 0, 1];
        // Orientation 6 goes into the TIFF orientation tag and is expected back as Flip.
        var o = new DngOptions { Cfa = xtrans, Orientation = 6, Preview = false };
        var raw = RawDecoder.Decode(SyntheticDng.Write(Path.Combine(_dir, "x.dng"), 540, 516, Scene, o));

        Assert.False(raw.IsBayer);
        Assert.Equal((540, 516), (raw.Width, raw.Height));
        Assert.Equal(6, raw.Flip); // 90° clockwise, applied by the geometry
    }

    [Fact]
    public void ReadMetadata_ReadsTimestampAndFallsBackToMake()
    {
        var o = new DngOptions { Taken = new DateTime(2023, 12, 24, 18, 30, 15), Preview = false };
        // The Taken time is written as both the IFD0 and the Exif date.
        var m = RawDecoder.ReadMetadata(SyntheticDng.Write(Path.Combine(_dir, "b.dng"), 32, 32, Scene, o));

        Assert.Equal(o.Taken, m.Timestamp);
        Assert.Equal("Canon", m.Make); // LibRaw 0.20 leaves the normalised make empty for a DNG
    }

    [Fact]
    public void ExtractPreview_ReturnsEmbeddedJpegOrNull()
    {
        // Default options embed a preview: 320 px wide gives a JPEG of min(320, 160) = 160 by 240
        // × 160 / 320 = 120 px, while the sensor size stays 320 × 240.
        var p = RawDecoder.ExtractPreview(SyntheticDng.Write(Path.Combine(_dir, "c.dng"), 320, 240, Scene));

        Assert.NotNull(p);
        Assert.True(p.IsJpeg);
        Assert.Equal((320, 240), (p.SensorWidth, p.SensorHeight));
        using (var jpeg = new MagickImage(p.Data))
        {
            Assert.Equal((MagickFormat.Jpeg, 160u, 120u), (jpeg.Format, jpeg.Width, jpeg.Height));
        }

        // With Preview off no SubIFD is written, so ExtractPreview finds nothing and returns null
        // rather than throwing.
        var none = SyntheticDng.Write(Path.Combine(_dir, "d.dng"), 32, 32, Scene, new DngOptions { Preview = false });
        Assert.Null(RawDecoder.ExtractPreview(none));
    }

    [Fact]
    public void NotARaw_FailsWithAnError()
    {
        string path = Path.Combine(_dir, "e.dng");
        // 4096 zero bytes carry no valid header: decoding and metadata reading throw, while
        // preview extraction reports null.
        File.WriteAllBytes(path, new byte[4096]);

        Assert.ThrowsAny<InvalidOperationException>(() => RawDecoder.Decode(path));
        Assert.ThrowsAny<InvalidOperationException>(() => RawDecoder.ReadMetadata(path));
        Assert.Null(RawDecoder.ExtractPreview(path));
    }
}
