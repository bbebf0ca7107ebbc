/*
 * Checks three containers the core writes: the ICC profile for each output colour space, the
 * gain-map JPEG that UltraHdr.Assemble builds, and the .aphdr linear image file. Tests parse bytes
 * at fixed offsets with BinaryPrimitives and read images back through Magick.NET and RawDecoder,
 * and the last test damages a written file to check that reading it fails.
 */
using System.Buffers.Binary;
using System.Text;
using ImageMagick;
using SydeVel.Core.Color;
using SydeVel.Core.Export;
using SydeVel.Core.Merge;
using SydeVel.Core.Raw;

namespace SydeVel.Tests;

public class ContainerTests
{
    [Fact]
    public void IccProfileIsAValidRgbProfileForEachSpace()
    {
        foreach (var cs in Enum.GetValues<OutputColorSpace>())
        {
            var icc = IccProfile.Get(cs);
            // ICC header layout: a big-endian total size in bytes 0..3, the colour space "RGB " at
            // bytes 16..19 and the signature "acsp" at bytes 36..39.
            Assert.Equal(icc.Length, BinaryPrimitives.ReadInt32BigEndian(icc));
            Assert.Equal("acsp", Encoding.ASCII.GetString(icc, 36, 4));
            Assert.Equal("RGB ", Encoding.ASCII.GetString(icc, 16, 4));
            // A second call must return the same array instance, not a new one.
            Assert.Same(icc, IccProfile.Get(cs));
            Assert.Contains("(linear)", Encoding.ASCII.GetString(IccProfile.Get(cs, linear: true)));
        }
        // ImageMagick accepts it as the profile of an image.
        using var img = new MagickImage(MagickColors.Gray, 8, 8);
        // Magick.NET must accept the profile and read back a description naming Display P3.
        img.SetProfile(new ColorProfile(IccProfile.Get(OutputColorSpace.DisplayP3)));
        Assert.Equal(ColorSpace.sRGB, img.GetColorProfile()!.ColorSpace);
        Assert.Contains("Display P3", img.GetColorProfile()!.Description);
    }

    [Fact]
    public void UltraHdrContainerAddressesTheGainMapThroughMpf()
    {
        static byte[] Jpeg(MagickColor c, uint size)
        {
            using var i = new MagickImage(c, size, size);
            return i.ToByteArray(MagickFormat.Jpeg);
        }
        var primary = Jpeg(MagickColors.Orange, 64);
        var gain = Jpeg(MagickColors.Gray, 16);
        var file = UltraHdr.Assemble(primary, gain, new GainMapMetadata(0, 2, 1, 1 / 64.0, 1 / 64.0, 0, 2));

        // The MPF identifier is followed by a TIFF-style header, and the MP entry offsets are
        // counted from the start of that header.
        int mpf = IndexOf(file, "MPF\0"u8.ToArray());
        Assert.True(mpf > 0);
        int tiff = mpf + 4;
        // 8-byte header, 2-byte entry count, three 12-byte IFD entries and a 4-byte next-IFD
        // offset put the MP entries at 8 + 2 + 36 + 4 = 50.
        int entries = tiff + 50;
        // Each MP entry is 16 bytes: attribute, size, offset (4 bytes each) and two 2-byte
        // dependents, so the second entry's size is at +20 and its offset at +24.
        uint primarySize = BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(entries + 4));
        uint gainSize = BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(entries + 16 + 4));
        uint gainOffset = BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(entries + 16 + 8));
        // The two images fill the file exactly, and header start plus gain offset must land where
        // the primary ends, on the gain JPEG's FF D8 marker.
        Assert.Equal(file.Length, (int)(primarySize + gainSize));
        Assert.Equal(primarySize, (uint)tiff + gainOffset);
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, file[(int)primarySize..((int)primarySize + 2)]);
        // The ISO gain-map metadata sits in the second image and the hdrgm XMP in the primary.
        Assert.True(IndexOf(file[(int)primarySize..], Encoding.ASCII.GetBytes("urn:iso:std:iso:ts:21496:-1")) > 0);
        Assert.True(IndexOf(file[..(int)primarySize], Encoding.ASCII.GetBytes("hdrgm:Version")) > 0);

        // Reading the whole file yields the first, 64-wide image; the slice from primarySize
        // yields the 16-wide gain map.
        using var primaryBack = new MagickImage(file);
        Assert.Equal(64u, primaryBack.Width);
        using var gainBack = new MagickImage(file[(int)primarySize..]);
        Assert.Equal(16u, gainBack.Width);
    }

    [Fact]
    public void LinearImageFileRoundTripsAndRejectsDamage()
    {
        var dir = Directory.CreateTempSubdirectory("sydevel-aphdr").FullName;
        int w = 70, h = 130; // more than one 64-row strip
        var px = new Half[w * h * 4];
        for (int i = 0; i < w * h; i++)
        {
            // Values reach 35.5 in red and 8.25 in blue, above 1, and the later comparison is
            // bit-exact on Half.
            px[i * 4] = (Half)(i % 97 * 0.37f);
            px[i * 4 + 1] = (Half)(i % 13 * 0.5f);
            px[i * 4 + 2] = (Half)(8.25f - i % 7);
            px[i * 4 + 3] = (Half)1f;
        }
        // With 10 as the last entry the matrix has determinant -3, so it can be inverted, unlike
        // the 1..9 matrix.
        var reference = new RawImage
        {
            Path = "a.dng", Width = w, Height = h, CameraMultipliers = new Vec3(2, 1, 1.5),
            XyzToCam = new Mat3(1, 2, 3, 4, 5, 6, 7, 8, 10), Metadata = new RawMetadata { Make = "Canon", Iso = 200 },
        };
        var path = Path.Combine(dir, "m.aphdr");
        // The four bytes are a JPEG start and end marker with nothing between, stored as the
        // thumbnail; its length of 4 is checked below.
        LinearImageFile.Write(path, LinearImageFile.HeaderFor(reference, w, h, "hdr", false, ["a.dng"], "info"), px, [0xFF, 0xD8, 0xFF, 0xD9]);

        var back = RawDecoder.Decode(path);
        Assert.True(back.IsHdr);
        Assert.Equal((w, h), (back.Width, back.Height));
        Assert.Equal(px, back.RgbaHalf);
        Assert.Equal(reference.CameraMultipliers, back.CameraMultipliers);
        Assert.Equal(reference.XyzToCam, back.XyzToCam);
        Assert.Equal(("Canon", 200f), (back.Metadata.Make, back.Metadata.Iso));
        var (header, thumb) = LinearImageFile.ReadHeader(path);
        // The header gives 3 channels although the pixels are written four Half values per pixel.
        Assert.Equal((3, 4), (header.Channels, thumb.Length));

        var bytes = File.ReadAllBytes(path);
        var badMagic = Path.Combine(dir, "bad1.aphdr");
        // Only the first 8 bytes, the magic, are replaced.
        File.WriteAllBytes(badMagic, [.. "NOTHDR\0\0"u8, .. bytes[8..]]);
        Assert.Throws<InvalidDataException>(() => LinearImageFile.Read(badMagic));
        var truncated = Path.Combine(dir, "bad2.aphdr");
        File.WriteAllBytes(truncated, bytes[..(bytes.Length / 2)]);
        // Any exception type is accepted for a file cut in half.
        Assert.ThrowsAny<Exception>(() => LinearImageFile.Read(truncated));
    }

    private static int IndexOf(byte[] hay, byte[] needle) => hay.AsSpan().IndexOf(needle);
}
