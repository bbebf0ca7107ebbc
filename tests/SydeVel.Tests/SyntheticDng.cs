// Test helper: writes a small synthetic DNG (CFA RGGB or 6×6, 16-bit uncompressed, levels, colour matrix, as-shot neutral,
// Exif IFD, optional JPEG preview in a SubIFD) that LibRaw 0.20 reads like a camera file.
using System.Text;
using ImageMagick;

namespace SydeVel.Tests;

public sealed class DngOptions
{
    public string Make = "Canon", Model = "Canon EOS 5D Mark III"; // in LibRaw 0.20's colour table
    /// <summary>Exif LensModel (0xA434), for lensfun AutoDetect tests.</summary>
    public string? LensModel;
    public double Iso = 100, ExposureTime = 1.0 / 125, FNumber = 8, FocalLength = 50;
    public (double R, double G, double B) AsShotNeutral = (0.5, 1, 0.6);
    public int Black = 256, White = 16383;
    public DateTime Taken = new(2024, 5, 1, 12, 0, 0);
    /// <summary>Small embedded JPEG preview (SubIFD), for ExtractPreview / thumbs.</summary>
    public bool Preview = true;
    /// <summary>CFA pattern, 2×2 or 6×6 (0 = R, 1 = G, 2 = B), and the TIFF orientation.</summary>
    public byte[] Cfa = [0, 1, 1, 2];
    public ushort Orientation = 1;
}

public static class SyntheticDng
{
    /// <summary>XYZ → camera of the EOS 5D Mark III (Adobe), written as ColorMatrix1 (D65).</summary>
    private static readonly double[] ColorMatrix = [0.6722, -0.0635, -0.0963, -0.4287, 1.2460, 0.2028, -0.0908, 0.2162, 0.5668];

    /// <summary>
    /// Writes a DNG of <paramref name="width"/>×<paramref name="height"/>. <paramref name="scene"/>(x, y) = camera-space
    /// linear (R, G, B) as a fraction of (White − Black), clamped 0..1; the CFA (RGGB) sample at (x, y) takes the
    /// channel of its colour. LibRaw rejects files under 22 px a side. Returns <paramref name="path"/>.
    /// </summary>
    public static string Write(string path, int width, int height, Func<int, int, (double R, double G, double B)> scene,
        DngOptions? o = null)
    {
        o ??= new DngOptions();
        using var fs = File.Create(path);
        var w = new BinaryWriter(fs);
        // Little-endian TIFF header. BinaryWriter also writes little-endian, so every value
        // matches the header.
        w.Write("II*\0"u8);
        // IFD0 is written last, after every offset it points to is known.
        w.Write(0u); // IFD0 offset, patched below

        var raw = new byte[width * height * 2];
        // Exactly 36 entries select 6×6; any other length is read as 2×2.
        int n = o.Cfa.Length == 36 ? 6 : 2;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                var (r, g, b) = scene(x, y);
                int c = o.Cfa[y % n * n + x % n];
                double v = c == 0 ? r : c == 1 ? g : b;
                // Example with Black 256 and White 16383: v = 0.5 gives 256 + 0.5·16127 = 8319.5,
                // which rounds to 8320.
                var level = (ushort)Math.Round(o.Black + Math.Clamp(v, 0, 1) * (o.White - o.Black));
                BitConverter.TryWriteBytes(raw.AsSpan((y * width + x) * 2), level);
            }
        }

        uint rawAt = (uint)fs.Position;
        w.Write(raw);
        string date = o.Taken.ToString("yyyy:MM:dd HH:mm:ss");

        var ifd0 = new List<Entry>
        {
            Long(254, 0), Long(256, (uint)width), Long(257, (uint)height), Short(258, 16), Short(259, 1),
            Short(262, 32803), Ascii(271, o.Make), Ascii(272, o.Model), Long(273, rawAt), Short(274, o.Orientation),
            Short(277, 1), Long(278, (uint)height), Long(279, (uint)raw.Length), Ascii(306, date),
            Short(33421, (ushort)n, (ushort)n), new(33422, 1, (uint)o.Cfa.Length, o.Cfa), new(50706, 1, 4, [1, 4, 0, 0]),
            Ascii(50708, o.Model),
            Long(50714, (uint)o.Black), Long(50717, (uint)o.White), Rational(50721, true, ColorMatrix),
            Rational(50728, false, o.AsShotNeutral.R, o.AsShotNeutral.G, o.AsShotNeutral.B), Short(50778, 21),
        };

        if (o.Preview)
        {
            // At most 160 px wide, aspect kept, at least one row: 1200×900 gives 160×120.
            int pw = Math.Min(width, 160), ph = Math.Max(1, height * pw / width);
            var rgb = new byte[pw * ph * 3];
            for (int i = 0; i < pw * ph; i++)
            {
                var (r, g, b) = scene(i % pw * width / pw, i / pw * height / ph);
                // Dividing by the neutral balances the preview, so a grey scene (0.5v, v, 0.6v)
                // comes out (v, v, v).
                rgb[i * 3] = Gamma(r * o.AsShotNeutral.G / o.AsShotNeutral.R);
                rgb[i * 3 + 1] = Gamma(g);
                rgb[i * 3 + 2] = Gamma(b * o.AsShotNeutral.G / o.AsShotNeutral.B);
            }

            using var img = new MagickImage();
            img.ReadPixels(rgb, new PixelReadSettings((uint)pw, (uint)ph, StorageType.Char, PixelMapping.RGB));
            var jpeg = img.ToByteArray(MagickFormat.Jpeg);
            uint jpegAt = (uint)fs.Position;
            w.Write(jpeg);
            uint sub = WriteIfd(w,
            [
                Long(254, 1), Long(256, (uint)pw), Long(257, (uint)ph), Short(258, 8, 8, 8), Short(259, 7),
                Short(262, 6), Long(273, jpegAt), Short(277, 3), Long(278, (uint)ph), Long(279, (uint)jpeg.Length),
            ]);
            ifd0.Add(Long(330, sub));
        }

        var exif = new List<Entry>
        {
            Rational(33434, false, o.ExposureTime), Rational(33437, false, o.FNumber), Short(34855, (ushort)o.Iso),
            Ascii(36867, date), Rational(37386, false, o.FocalLength),
        };
        if (o.LensModel != null) exif.Add(Ascii(42036, o.LensModel));
        ifd0.Add(Long(34665, WriteIfd(w, exif)));

        // Written after the preview and Exif IFDs, so their offsets can be listed in it.
        uint first = WriteIfd(w, ifd0);
        fs.Position = 4;
        w.Write(first);
        w.Flush();
        return path;
    }

    private static byte Gamma(double v) => (byte)Math.Round(255 * Math.Pow(Math.Clamp(v, 0, 1), 1 / 2.2));

    private readonly record struct Entry(ushort Tag, ushort Type, uint Count, byte[] Data);

    private static Entry Short(ushort tag, params ushort[] v) =>
        new(tag, 3, (uint)v.Length, v.SelectMany(BitConverter.GetBytes).ToArray());

    private static Entry Long(ushort tag, uint v) => new(tag, 4, 1, BitConverter.GetBytes(v));

    private static Entry Ascii(ushort tag, string s)
    {
        var b = Encoding.ASCII.GetBytes(s + "\0");
        return new(tag, 2, (uint)b.Length, b);
    }

    /// <summary>RATIONAL (type 5) or SRATIONAL (type 10) values, denominator 1,000,000 / 10,000.</summary>
    private static Entry Rational(ushort tag, bool signed, params double[] v)
    {
        int den = signed ? 10_000 : 1_000_000;
        // The (long) → (uint) cast keeps two's-complement bits, so a negative value reads back
        // correctly as SRATIONAL: −0.0635 becomes −635/10000. The unsigned scale of 1,000,000 caps
        // values near 4294.
        var b = v.SelectMany(x => BitConverter.GetBytes((uint)(long)Math.Round(x * den)).Concat(BitConverter.GetBytes(den)))
            .ToArray();
        return new(tag, (ushort)(signed ? 10 : 5), (uint)v.Length, b);
    }

    /// <summary>Writes an IFD (entries sorted, values over 4 bytes after it) at the next word boundary.</summary>
    private static uint WriteIfd(BinaryWriter w, List<Entry> entries)
    {
        // TIFF offsets must be even.
        if ((w.BaseStream.Position & 1) != 0) w.Write((byte)0);
        // TIFF requires entries in ascending tag order.
        entries.Sort((a, b) => a.Tag.CompareTo(b.Tag));
        uint start = (uint)w.BaseStream.Position;
        var tail = new MemoryStream();
        w.Write((ushort)entries.Count);
        foreach (var e in entries)
        {
            w.Write(e.Tag);
            w.Write(e.Type);
            w.Write(e.Count);
            // Values of up to 4 bytes go inline, left-justified and zero-padded.
            if (e.Data.Length <= 4)
            {
                w.Write(e.Data);
                w.Write(new byte[4 - e.Data.Length]);
            }
            else
            {
                // The tail starts after the 2-byte count, 12 bytes per entry and the 4-byte
                // next-IFD offset.
                w.Write((uint)(start + 6 + 12 * entries.Count + tail.Length));
                tail.Write(e.Data);
                // Keeps every tail value at an even offset.
                if ((tail.Length & 1) != 0) tail.WriteByte(0);
            }
        }

        // A next-IFD offset of 0 ends the chain.
        w.Write(0u);
        tail.WriteTo(w.BaseStream);
        return start;
    }
}
