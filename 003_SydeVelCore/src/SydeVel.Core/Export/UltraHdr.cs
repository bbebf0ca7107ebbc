using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace SydeVel.Core.Export;

/// <summary>
/// Builds an ISO 21496-1 Ultra HDR container: the SDR JPEG, followed by a secondary
/// gain-map JPEG, with MPF (multi-picture) framing so viewers that understand it will
/// show the SDR base tone-mapped up by the gain map, and others will see the plain
/// JPEG. The gain-map JPEG carries the 21496-1 map in an APP2 marker.
/// </summary>
public sealed record GainMapMetadata(
    double GainMapMin, double GainMapMax, double Gamma,
    double OffsetSdr, double OffsetHdr,
    double HdrCapacityMin, double HdrCapacityMax);

/// <summary>
/// Assembles the whole container in memory. Every length written into the XMP and MPF is computed
/// before any bytes are written.
/// </summary>
public static class UltraHdr
{
    const string IsoNamespace = "urn:iso:std:iso:ts:21496:-1";
    const string XmpNamespace = "http://ns.adobe.com/xap/1.0/";

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator whatever the user's locale. Up to six
    /// decimals are kept and trailing zeros dropped, so 2.0 becomes "2" and 0.1234567 becomes
    /// "0.123457".
    /// </summary>
    static string F(double v) => v.ToString("0.######", CultureInfo.InvariantCulture);

    public static byte[] Assemble(byte[] primaryJpeg, byte[] gainMapJpeg, GainMapMetadata meta)
    {
        // The gain-map jpeg must be standalone: strip any metadata segments, keep
        // DQT/DHT/SOF0/SOS and the entropy-coded data.
        var gainSegs = SplitJpeg(gainMapJpeg, out var gainRest);

        // Build the gain-map image file with its own XMP (secondary) and ISO 21496-1
        // segments.
        var gainFile = new MemoryStream();
        gainFile.Write(new byte[] { 0xFF, 0xD8 });
        // Both metadata segments come directly after SOI, XMP first, ahead of the copied tables.
        WriteSegment(gainFile, 0xE1, Concat(Encoding.ASCII.GetBytes(XmpNamespace + "\0"),
            Encoding.UTF8.GetBytes(SecondaryXmp(meta))));
        WriteSegment(gainFile, 0xE2, Concat(Encoding.ASCII.GetBytes(IsoNamespace + "\0"), IsoMetadata(meta)));
        // Only DQT, DRI and the SOFn/DHT range survive, with C8 and CC excluded, so APPn and COM
        // segments of the gain map are dropped. gainRest begins at the SOS marker, so the scan
        // header comes along with the data.
        foreach (var s in gainSegs.Where(s => s.Marker == 0xDB || s.Marker == 0xC0 || s.Marker == 0xC4
            || s.Marker == 0xDD || (s.Marker >= 0xC1 && s.Marker <= 0xCF && s.Marker != 0xC8 && s.Marker != 0xCC)))
            WriteSegment(gainFile, s.Marker, s.Payload);
        gainFile.Write(gainRest);
        var gainBytes = gainFile.ToArray();

        // The primary is laid out only after the gain-map file is final, because its XMP and MPF
        // record that file's length.
        var primarySegs = SplitJpeg(primaryJpeg, out var primaryRest);

        // APP0-APP2 segments (without any old XMP or MPF) go before the new XMP, ISO and
        // MPF segments; the non-APP segments follow them. Sizes are measured first so the
        // MPF entries can address the gain map appended after the primary image.
        var leading = primarySegs.Where(s => s.Marker >= 0xE0 && s.Marker <= 0xE2)
            .Where(s => !IsXmp(s) && !IsMpf(s)).ToList();
        // All APPn markers are excluded here. APP0-APP2 travel in leading, and APP3-APP15 are
        // dropped.
        var trailing = primarySegs.Where(s => !(s.Marker >= 0xE0 && s.Marker <= 0xEF)).ToList();
        var xmp = Concat(Encoding.ASCII.GetBytes(XmpNamespace + "\0"),
            Encoding.UTF8.GetBytes(PrimaryXmp(gainBytes.Length)));
        // The primary's ISO segment carries just four zero bytes, the same two zero version fields
        // IsoMetadata opens with.
        var iso = Concat(Encoding.ASCII.GetBytes(IsoNamespace + "\0"), new byte[4]);
        // Must equal the 86-byte array MpfPayload returns, or the size check below fails.
        int mpfLen = 86;
        // Starts at 2 for SOI. Every segment then costs 4 bytes (marker and length field) plus its
        // payload.
        long size = 2;
        foreach (var s in leading) size += 4 + s.Payload.Length;
        size += 4 + xmp.Length + (4 + iso.Length);
        // Offset of the MPF segment's FF E2 marker within the primary file.
        long mpfOffset = size;
        size += 4 + mpfLen;
        foreach (var s in trailing) size += 4 + s.Payload.Length;
        size += primaryRest.Length;

        // MPF offsets count from the TIFF header, which sits 8 bytes past the marker: 2 for the
        // marker, 2 for the length, 4 for "MPF\0". The gain map starts at byte size, so with
        // mpfOffset 1000 and size 50000 its offset is 50000 - 1008 = 48992.
        long d = mpfOffset + 4 + 4; // TIFF header offset within APP2(MPF) segment
        var payload = MpfPayload((uint)size, (uint)gainBytes.Length, (uint)(size - d));

        var primaryFile = new MemoryStream();
        primaryFile.Write(new byte[] { 0xFF, 0xD8 });
        foreach (var p in leading)
            WriteSegment(primaryFile, p.Marker, p.Payload);
        WriteSegment(primaryFile, 0xE1, xmp);
        WriteSegment(primaryFile, 0xE2, iso);
        WriteSegment(primaryFile, 0xE2, payload);
        foreach (var p in trailing)
            WriteSegment(primaryFile, p.Marker, p.Payload);
        primaryFile.Write(primaryRest);
        // A mismatch would leave the MPF and XMP pointing at the wrong bytes. This is checked
        // before the gain map is appended.
        if (primaryFile.Length != size) throw new InvalidOperationException("Ultra HDR size mismatch");
        primaryFile.Write(gainBytes);
        return primaryFile.ToArray();
    }

    /// <summary>
    /// The 28 characters are the whole namespace. The length test also requires at least one byte
    /// after it.
    /// </summary>
    static bool IsXmp(Segment s) =>
        s.Marker == 0xE1 && s.Payload.Length > 28
        && Encoding.ASCII.GetString(s.Payload, 0, 28) == XmpNamespace.Substring(0, 28);

    static bool IsMpf(Segment s) =>
        s.Marker == 0xE2 && s.Payload.Length > 4
        && s.Payload[0] == (byte)'M' && s.Payload[1] == (byte)'P' && s.Payload[2] == (byte)'F' && s.Payload[3] == 0;

    /// <summary>
    /// Item:Length must be the final byte count of the appended gain-map file.
    /// </summary>
    static string PrimaryXmp(int gainMapLength) => $@"<x:xmpmeta xmlns:x=""adobe:ns:meta/"" x:xmptk=""SYDEVEL Converter""><rdf:RDF xmlns:rdf=""http://www.w3.org/1999/02/22-rdf-syntax-ns#""><rdf:Description rdf:about="""" xmlns:Container=""http://ns.google.com/photos/1.0/container/"" xmlns:Item=""http://ns.google.com/photos/1.0/container/item/"" xmlns:hdrgm=""http://ns.adobe.com/hdr-gain-map/1.0/"" hdrgm:Version=""1.0""><Container:Directory><rdf:Seq><rdf:li rdf:parseType=""Resource""><Container:Item Item:Semantic=""Primary"" Item:Mime=""image/jpeg""/></rdf:li><rdf:li rdf:parseType=""Resource""><Container:Item Item:Semantic=""GainMap"" Item:Mime=""image/jpeg"" Item:Length=""{gainMapLength}""/></rdf:li></rdf:Seq></Container:Directory></rdf:Description></rdf:RDF></x:xmpmeta>";

    static string SecondaryXmp(GainMapMetadata m) =>
        $@"<x:xmpmeta xmlns:x=""adobe:ns:meta/"" x:xmptk=""SYDEVEL Converter""><rdf:RDF xmlns:rdf=""http://www.w3.org/1999/02/22-rdf-syntax-ns#""><rdf:Description rdf:about="""" xmlns:hdrgm=""http://ns.adobe.com/hdr-gain-map/1.0/"" hdrgm:Version=""1.0"" hdrgm:GainMapMin=""{F(m.GainMapMin)}"" hdrgm:GainMapMax=""{F(m.GainMapMax)}"" hdrgm:Gamma=""{F(m.Gamma)}"" hdrgm:OffsetSDR=""{F(m.OffsetSdr)}"" hdrgm:OffsetHDR=""{F(m.OffsetHdr)}"" hdrgm:HDRCapacityMin=""{F(m.HdrCapacityMin)}"" hdrgm:HDRCapacityMax=""{F(m.HdrCapacityMax)}"" hdrgm:BaseRenditionIsHDR=""False""/></rdf:RDF></x:xmpmeta>";

    public static byte[] IsoMetadata(GainMapMetadata m)
    {
        // Fixed point with denominator 10000, so 2.5 becomes 25000/10000. Math.Round sends halves
        // to even.
        static int N(double v) => (int)Math.Round(v * 10000.0);
        var ms = new MemoryStream();
        void U16(int v) { Span<byte> t = stackalloc byte[2]; BinaryPrimitives.WriteUInt16BigEndian(t, (ushort)v); ms.Write(t); }
        void U32(uint v) { Span<byte> t = stackalloc byte[4]; BinaryPrimitives.WriteUInt32BigEndian(t, v); ms.Write(t); }
        void S32(int v) { Span<byte> t = stackalloc byte[4]; BinaryPrimitives.WriteInt32BigEndian(t, v); ms.Write(t); }

        // All fields are big-endian and their order is the wire order. These first four bytes
        // match the ones Assemble puts in the primary's ISO segment.
        U16(0); U16(0);
        ms.WriteByte(0x40);
        U32((uint)N(m.HdrCapacityMin)); U32(10000); // base HDR headroom
        U32((uint)N(m.HdrCapacityMax)); U32(10000); // alternate HDR headroom
        // Gain-map bounds and offsets may be negative, so they use the signed writer. Headroom and
        // gamma use the unsigned one.
        S32(N(m.GainMapMin)); U32(10000);
        S32(N(m.GainMapMax)); U32(10000);
        U32((uint)N(m.Gamma)); U32(10000);
        S32(N(m.OffsetSdr)); U32(10000);
        S32(N(m.OffsetHdr)); U32(10000);
        return ms.ToArray();
    }

    /// <summary>
    /// MPF APP2 marker segment payload per the CIPA MP Format: "MPF\0", big-endian
    /// TIFF header, MP Index IFD carrying the MPF Version (0xB000), the number of
    /// images (0xB001) and the MP Entry block (0xB002) for the primary and gain-map images.
    /// </summary>
    static byte[] MpfPayload(uint primarySize, uint secondarySize, uint secondaryOffset)
    {
        // The payload starts with 4 bytes of "MPF\0" and an 8-byte TIFF header. The IFD follows at
        // 12: a 2-byte count, three 12-byte entries and a 4-byte next link, ending at 54. Two
        // 16-byte MP entries then end at 54 + 32 = 86.
        var payload = new byte[86];
        var z = payload.AsSpan();
        "MPF\0"u8.CopyTo(z);
        int t = 4;
        z[t] = 0x4D; z[t + 1] = 0x4D; BinaryPrimitives.WriteUInt16BigEndian(z[(t + 2)..], 42);
        // The IFD offset 8 is relative to the TIFF header, as are all offsets in this payload.
        BinaryPrimitives.WriteUInt32BigEndian(z[(t + 4)..], 8);
        int p = t + 8;
        // 50 from the TIFF header is byte 54 of the payload, right after the next-IFD link.
        const int entryBlock = 50;
        BinaryPrimitives.WriteUInt16BigEndian(z[p..], 3); p += 2;
        // Type 7 with count 4 holds "0100" inline in the value field.
        BinaryPrimitives.WriteUInt16BigEndian(z[p..], 0xB000); BinaryPrimitives.WriteUInt16BigEndian(z[(p + 2)..], 7); BinaryPrimitives.WriteUInt32BigEndian(z[(p + 4)..], 4); "0100"u8.CopyTo(z[(p + 8)..]); p += 12;
        BinaryPrimitives.WriteUInt16BigEndian(z[p..], 0xB001); BinaryPrimitives.WriteUInt16BigEndian(z[(p + 2)..], 4); BinaryPrimitives.WriteUInt32BigEndian(z[(p + 4)..], 1); BinaryPrimitives.WriteUInt32BigEndian(z[(p + 8)..], 2); p += 12;
        // Count 32 is two 16-byte MP entries.
        BinaryPrimitives.WriteUInt16BigEndian(z[p..], 0xB002); BinaryPrimitives.WriteUInt16BigEndian(z[(p + 2)..], 7); BinaryPrimitives.WriteUInt32BigEndian(z[(p + 4)..], 32); BinaryPrimitives.WriteUInt32BigEndian(z[(p + 8)..], entryBlock); p += 12;
        BinaryPrimitives.WriteUInt32BigEndian(z[p..], 0); // next IFD: none
        int u = t + entryBlock;
        // 0x00030000 marks the baseline primary image, and the first image's offset is 0. Bytes
        // 12-15 of each entry stay zero from the new array.
        BinaryPrimitives.WriteUInt32BigEndian(z[u..], 0x00030000); BinaryPrimitives.WriteUInt32BigEndian(z[(u + 4)..], primarySize); BinaryPrimitives.WriteUInt32BigEndian(z[(u + 8)..], 0); u += 16;
        BinaryPrimitives.WriteUInt32BigEndian(z[u..], 0); BinaryPrimitives.WriteUInt32BigEndian(z[(u + 4)..], secondarySize); BinaryPrimitives.WriteUInt32BigEndian(z[(u + 8)..], secondaryOffset);
        return payload;
    }

    public static List<Segment> SplitJpeg(byte[] jpeg, out byte[] rest)
    {
        // At least SOI plus two more bytes are required.
        if (jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8) throw new InvalidDataException("Not a JPEG");
        var segs = new List<Segment>();
        int pos = 2;
        // Each step needs the marker and its length bytes. Fewer remaining bytes end up in rest.
        while (pos + 4 <= jpeg.Length)
        {
            if (jpeg[pos] != 0xFF) throw new InvalidDataException("Bad JPEG marker");
            byte marker = jpeg[pos + 1];
            // Fill bytes of FF are skipped one at a time.
            if (marker == 0xFF) { pos++; continue; }
            if (marker == 0xDA) break; // SOS: the rest is scan data
            // The big-endian length counts its own two bytes, hence len - 2 payload bytes.
            int len = (jpeg[pos + 2] << 8) | jpeg[pos + 3];
            segs.Add(new Segment(marker, jpeg.AsSpan(pos + 4, len - 2).ToArray()));
            pos += 2 + len;
        }
        // When SOS was found, rest starts at its FF DA marker.
        rest = jpeg.AsSpan(pos).ToArray();
        return segs;
    }

    static void WriteSegment(Stream s, byte marker, byte[] payload)
    {
        // The 16-bit length field includes itself, so payloads top out at 65533 bytes. A longer
        // XMP throws here.
        if (payload.Length + 2 > 0xFFFF) throw new InvalidOperationException("JPEG segment too large");
        s.WriteByte(0xFF);
        s.WriteByte(marker);
        s.WriteByte((byte)((payload.Length + 2) >> 8));
        s.WriteByte((byte)((payload.Length + 2) & 0xFF));
        s.Write(payload);
    }

    static byte[] Concat(byte[] a, byte[] b)
    {
        var r = new byte[a.Length + b.Length];
        a.CopyTo(r, 0);
        b.CopyTo(r, a.Length);
        return r;
    }

    public sealed record Segment(byte Marker, byte[] Payload);
}
