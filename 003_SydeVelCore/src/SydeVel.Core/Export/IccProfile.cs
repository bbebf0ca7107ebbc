/*
 * Builds and caches ICC v2 RGB display profiles in memory, one per output colour space and linear
 * flag. Get looks up the cache under a lock and calls Build on a miss. Build adapts the space's
 * primaries to D50 with a Bradford matrix, encodes each tag through the small serialisers below,
 * lays the tag data out after a fixed-size header and tag table, and then fills in the header.
 */
using System.Buffers.Binary;
using System.Text;
using SydeVel.Core.Color;

namespace SydeVel.Core.Export;

/// <summary>Synthesises ICC v2 RGB profiles for the output gamuts.</summary>
public static class IccProfile
{
    /// <summary>
    /// Keyed by colour space plus linear flag; entries are never evicted.
    /// </summary>
    private static readonly Dictionary<(OutputColorSpace, bool), byte[]> Cache = new();

    public static byte[] Get(OutputColorSpace cs, bool linear = false)
    {
        // The lock makes lookup and insert one step, so concurrent callers get the same cached
        // array.
        lock (Cache)
            return Cache.TryGetValue((cs, linear), out var v) ? v : Cache[(cs, linear)] = Build(ColorMath.Get(cs), linear);
    }

    // ---------- builders ----------

    private static int S15(double v) => (int)Math.Round(v * 65536);

    /// <summary>
    /// Public and uncached; each call allocates a fresh profile.
    /// </summary>
    public static byte[] Build(ColorSpaceInfo cs, bool linear)
    {
        var d50 = Chromaticity.D50;
        var bradford = ColorMath.Bradford(cs.White, d50);
        // Columns of m are the red, green and blue primaries in D50-adapted XYZ, hence the column
        // reads for rXYZ, gXYZ and bXYZ.
        var m = bradford * cs.RgbToXyz;
        string desc = linear ? cs.Name + " (linear)" : cs.Name;

        var tags = new List<(string sig, byte[] data)>
        {
            ("desc", TextDescription(desc)),
            ("cprt", Text("No copyright, use freely")),
            ("wtpt", Xyz(0.9642, 1, 0.8249)),
            ("rXYZ", Xyz(m.M00, m.M10, m.M20)),
            ("gXYZ", Xyz(m.M01, m.M11, m.M21)),
            ("bXYZ", Xyz(m.M02, m.M12, m.M22)),
            ("chad", Sf32(bradford)),
        };
        // All three channels share one curve; linear output gets gamma 1.0 regardless of the
        // space's own transfer.
        byte[] trc;
        if (linear)
            trc = CurveGamma(1.0);
        else if (cs.Transfer == 0) // sRGB curve as a table
            trc = CurveSrgb();
        else
            trc = CurveGamma(cs.Gamma);
        // The three TRC entries are added after the loop, so they are counted here. With seven
        // tags, n is 10 and headerSize is 128 + 4 + 120 = 252.
        int n = tags.Count + 3;
        int headerSize = 128 + 4 + n * 12;
        var tagOffs = new List<(string sig, int off, int len)>();
        using var body = new MemoryStream();
        foreach (var (sig, data) in tags)
        {
            // Offsets are absolute from the file start, so headerSize is added to the body
            // position.
            tagOffs.Add((sig, headerSize + (int)body.Length, data.Length));
            body.Write(data);
            while (body.Length % 4 != 0) body.WriteByte(0);
        }
        int trcOff = headerSize + (int)body.Length;
        body.Write(trc);
        while (body.Length % 4 != 0) body.WriteByte(0);
        // The three TRC entries point at one stored curve, so its bytes appear only once.
        tagOffs.Add(("rTRC", trcOff, trc.Length));
        tagOffs.Add(("gTRC", trcOff, trc.Length));
        tagOffs.Add(("bTRC", trcOff, trc.Length));

        int total = headerSize + (int)body.Length;
        var h = new byte[total];
        var sp = h.AsSpan();
        BinaryPrimitives.WriteUInt32BigEndian(sp, (uint)total);
        Encoding.ASCII.GetBytes("lcms").CopyTo(sp.Slice(4));
        BinaryPrimitives.WriteUInt32BigEndian(sp.Slice(8), 0x02400000);
        Encoding.ASCII.GetBytes("mntr").CopyTo(sp.Slice(12));
        Encoding.ASCII.GetBytes("RGB ").CopyTo(sp.Slice(16));
        Encoding.ASCII.GetBytes("XYZ ").CopyTo(sp.Slice(20));
        // A fixed creation date keeps the output byte-identical for the same inputs.
        var dt = new DateTime(2024, 1, 1);
        BinaryPrimitives.WriteUInt16BigEndian(sp.Slice(24), (ushort)dt.Year);
        BinaryPrimitives.WriteUInt16BigEndian(sp.Slice(26), (ushort)dt.Month);
        BinaryPrimitives.WriteUInt16BigEndian(sp.Slice(28), (ushort)dt.Day);
        Encoding.ASCII.GetBytes("acsp").CopyTo(sp.Slice(36));
        Encoding.ASCII.GetBytes("MSFT").CopyTo(sp.Slice(40));
        // S15 scales by 65536 and rounds, so 0.9642 becomes 63190.
        BinaryPrimitives.WriteInt32BigEndian(sp.Slice(68), S15(0.9642));
        BinaryPrimitives.WriteInt32BigEndian(sp.Slice(72), S15(1.0));
        BinaryPrimitives.WriteInt32BigEndian(sp.Slice(76), S15(0.8249));
        Encoding.ASCII.GetBytes("APRC").CopyTo(sp.Slice(80));
        BinaryPrimitives.WriteUInt32BigEndian(sp.Slice(128), (uint)n);
        int dp = 132;
        foreach (var (sig, off, len) in tagOffs)
        {
            Encoding.ASCII.GetBytes(sig).CopyTo(sp.Slice(dp));
            BinaryPrimitives.WriteUInt32BigEndian(sp.Slice(dp + 4), (uint)off);
            BinaryPrimitives.WriteUInt32BigEndian(sp.Slice(dp + 8), (uint)len);
            dp += 12;
        }
        // Body bytes start exactly at headerSize, matching the offsets recorded in tagOffs.
        body.ToArray().CopyTo(h, headerSize);
        return h;
    }

    /// <summary>
    /// 20 bytes: type signature, four reserved zero bytes, then X, Y and Z as signed 16.16
    /// fixed-point values.
    /// </summary>
    private static byte[] Xyz(double x, double y, double z)
    {
        var b = new byte[20];
        Encoding.ASCII.GetBytes("XYZ ").CopyTo(b, 0);
        BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(8), S15(x));
        BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(12), S15(y));
        BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(16), S15(z));
        return b;
    }

    private static byte[] Sf32(Mat3 m)
    {
        var b = new byte[44];
        Encoding.ASCII.GetBytes("sf32").CopyTo(b, 0);
        // Row-major order, as the chad tag expects.
        double[] v = { m.M00, m.M01, m.M02, m.M10, m.M11, m.M12, m.M20, m.M21, m.M22 };
        for (int i = 0; i < 9; i++)
            BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(8 + i * 4), S15(v[i]));
        return b;
    }

    private static byte[] Text(string s)
    {
        // Null-terminated ASCII after the 8-byte type and reserved field.
        var sb = Encoding.ASCII.GetBytes(s + "\0");
        var b = new byte[8 + sb.Length];
        Encoding.ASCII.GetBytes("text").CopyTo(b, 0);
        sb.CopyTo(b, 8);
        return b;
    }

    private static byte[] TextDescription(string s)
    {
        var sb = Encoding.ASCII.GetBytes(s + "\0");
        // The trailing Unicode and ScriptCode fields of the v2 description type are left zeroed,
        // meaning empty.
        var b = new byte[12 + sb.Length + 4 + 4 + 2 + 1 + 67];
        Encoding.ASCII.GetBytes("desc").CopyTo(b, 0);
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(8), (uint)sb.Length);
        sb.CopyTo(b, 12);
        return b;
    }

    private static byte[] CurveGamma(double gamma)
    {
        var b = new byte[14];
        Encoding.ASCII.GetBytes("curv").CopyTo(b, 0);
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(8), 1);
        // A count of 1 means a single gamma in 8.8 fixed point: 2.2 becomes 563.
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(12), (ushort)Math.Round(gamma * 256));
        return b;
    }

    /// <summary>The sRGB EOTF as a 1024-entry table (≈2 KB).</summary>
    private static byte[] CurveSrgb()
    {
        const int n = 1024;
        var b = new byte[12 + n * 2];
        Encoding.ASCII.GetBytes("curv").CopyTo(b, 0);
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(8), n);
        for (int i = 0; i < n; i++)
        {
            // Samples are evenly spaced over 0 to 1, so i = 1023 maps to 1.0 and is stored as
            // 65535.
            double v = ColorMath.SrgbDecode(i / (n - 1.0));
            BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(12 + i * 2), (ushort)Math.Round(v * 65535));
        }
        return b;
    }
}
