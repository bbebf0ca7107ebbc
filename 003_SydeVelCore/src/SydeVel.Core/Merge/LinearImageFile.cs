using System.Buffers.Binary;
using System.IO.Compression;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using SydeVel.Core.Color;
using SydeVel.Core.Raw;
using SydeVel.Core.Settings;

namespace SydeVel.Core.Merge;

/// <summary>
/// On‑disk format for a merged/linear image. Layout:
/// magic "APHDR1\0\0", int32 length + UTF‑8 JSON header, int32 length + JPEG thumbnail, int64 length of the
/// compressed stream, then the RGBA half plane zlib‑compressed (ZLibStream) as byte‑planes taken in 64‑row strips
/// (per strip R lo/hi, then G, B and, unless every pixel is opaque, A) with a per‑row horizontal byte delta.
/// The metadata lets the image re‑enter the normal pipeline as a linear image (<c>IsHdr</c>) that needs
/// no demosaicing.
/// </summary>
public static class LinearImageFile
{
    /// <summary>
    /// The readers compare exactly these 8 bytes, so any change to the magic makes existing files
    /// unreadable.
    /// </summary>
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("APHDR1\0\0");
    public const string Extension = ".aphdr";

    private static double[] M(Mat3 m) => new[] { m.M00, m.M01, m.M02, m.M10, m.M11, m.M12, m.M20, m.M21, m.M22 };
    /// <summary>
    /// A matrix array that is missing or not 9 long becomes identity instead of failing the read.
    /// </summary>
    private static Mat3 M(double[] a) => a.Length == 9 ? new Mat3(a[0], a[1], a[2], a[3], a[4], a[5], a[6], a[7], a[8]) : Mat3.Identity;

    public static LinearImageHeader HeaderFor(RawImage reference, int w, int h, string kind, bool lensCorrected,
        IEnumerable<string> sources, string info) => new()
    {
        Width = w, Height = h, Kind = kind,
        Metadata = reference.Metadata,
        CameraMultipliers = new[] { reference.CameraMultipliers.X, reference.CameraMultipliers.Y, reference.CameraMultipliers.Z },
        DaylightMultipliers = new[] { reference.DaylightMultipliers.X, reference.DaylightMultipliers.Y, reference.DaylightMultipliers.Z },
        RgbCam = M(reference.RgbCam),
        XyzToCam = M(reference.XyzToCam),
        LensCorrected = lensCorrected,
        Sources = sources.Select(Path.GetFileName).Where(x => x != null).Select(x => x!).ToList(),
        Info = info,
    };

    /// <summary>Rows per plane strip; bounds the size of the byte‑plane buffer that is filled
    /// (one channel per core) and handed to the compressor.</summary>
    private const int StripRows = 64;

    /// <summary>Writes RGBA half data plus the header to a .aphdr file. When all pixels are opaque
    /// the alpha plane is omitted (the common panorama case) and the reader fills it with 1.</summary>
    public static void Write(string path, LinearImageHeader header, Half[] rgba, byte[]? thumbnailJpeg)
    {
        int w = header.Width, h = header.Height;
        bool allOpaque = true;
        // Alpha of 0.999 or more counts as opaque. The scan stops at the first pixel below that.
        // An empty array counts as all opaque.
        for (int i = 3; i < rgba.Length && allOpaque; i += 4) allOpaque = (float)rgba[i] >= 0.999f;
        // Version is forced to 2 whatever the caller set. Read treats anything below 2 as the
        // legacy whole-plane layout.
        header.Version = 2;
        header.Channels = allOpaque ? 3 : 4;
        int ch = header.Channels;
        // The temp file sits next to the target, so the final move stays on the same volume.
        string tmp = path + ".tmp";
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
        using (var bw = new BinaryWriter(fs))
        {
            bw.Write(Magic);
            byte[] json = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(header, EditSettings.JsonOptions));
            bw.Write(json.Length); bw.Write(json);
            thumbnailJpeg ??= Array.Empty<byte>();
            bw.Write(thumbnailJpeg.Length); bw.Write(thumbnailJpeg);
            // This offset is remembered so the int64 compressed length can be patched in once
            // compression finishes.
            long lenPos = fs.Position;
            bw.Write(0L);                       // deflate length, patched after streaming
            long start = fs.Position;
            using (var z = new ZLibStream(fs, CompressionLevel.Fastest, leaveOpen: true))
            {
                // The buffer holds one full strip. For example, w=6000 and ch=3 gives 64·6000·3·2
                // = 2,304,000 bytes.
                var buf = new byte[StripRows * w * ch * 2];
                for (int y0 = 0; y0 < h; y0 += StripRows)
                {
                    int rows = Math.Min(StripRows, h - y0);
                    int plane = rows * w;
                    var src = rgba;
                    // Byte-plane split with a per-row horizontal byte delta: the delta turns gradual
                    // image structure into near-zero bytes, which compresses well. Channels are
                    // independent so planes run in parallel; the compressor itself is single-threaded.
                    Parallel.For(0, ch, c =>
                    {
                        Span<ushort> s16 = MemoryMarshal.Cast<Half, ushort>(src.AsSpan());
                        // For channel c, the low bytes start at c·2·plane and the high bytes one
                        // plane later. With plane=6400 and c=1, lo=12800 and hi=19200. Read relies
                        // on this exact layout.
                        int lo = c * 2 * plane, hi = lo + plane;
                        for (int r = 0; r < rows; r++)
                        {
                            // prev resets at the start of each row, so the first pixel of a row is
                            // stored raw and rows decode independently.
                            ushort prev = 0;
                            int si = ((y0 + r) * w * 4) + c, di = r * w;
                            for (int x = 0; x < w; x++)
                            {
                                ushort cur = s16[si];
                                // The ushort subtraction wraps, and Read's wrapping add restores
                                // the exact bit pattern.
                                ushort d = (ushort)(cur - prev); prev = cur;
                                buf[lo + di] = (byte)d;
                                buf[hi + di] = (byte)(d >> 8);
                                si += 4; di++;
                            }
                        }
                    });
                    // Only the filled part of the buffer is written, because the last strip may
                    // have fewer than 64 rows.
                    z.Write(buf, 0, plane * ch * 2);
                }
            }
            // The position is taken after the ZLibStream is disposed, so the final block and
            // trailer are already in the file.
            long end = fs.Position;
            fs.Position = lenPos;
            // The stored length counts only the compressed bytes, not the 8-byte length field
            // itself.
            bw.Write(end - start);
        }
        // Atomic replace so a concurrent reader or killed process never sees a truncated .aphdr.
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Reads an int32 section length and checks that it fits in what is left of the file.</summary>
    private static int ReadSectionLength(BinaryReader br, Stream fs)
    {
        int len = br.ReadInt32();
        // A length that points past the end of the file is rejected before ReadBytes allocates for
        // it.
        if (len < 0 || len > fs.Length - fs.Position) throw new InvalidDataException("Bad section length in .aphdr file");
        return len;
    }

    /// <summary>Checks the header dimensions and channel count before any buffer is sized from them.</summary>
    private static void ValidateHeader(LinearImageHeader header)
    {
        int w = header.Width, h = header.Height;
        // The long arithmetic keeps w·h·4 from overflowing int. Zero width or height passes and
        // yields an empty image.
        if (w < 0 || h < 0 || (long)w * h * 4 > Array.MaxLength)
            throw new InvalidDataException("Bad image size in .aphdr header");
        // The strip buffer is sized from Width and Channels, so both are bounded here for version
        // 2 files.
        if (header.Version >= 2 && (header.Channels is < 3 or > 4 || (long)StripRows * w * header.Channels * 2 > Array.MaxLength))
            throw new InvalidDataException("Bad channel count in .aphdr header");
        // Read indexes elements 0 to 2 of both multiplier arrays.
        if (header.CameraMultipliers is not { Length: >= 3 } || header.DaylightMultipliers is not { Length: >= 3 })
            throw new InvalidDataException("Bad multipliers in .aphdr header");
    }

    private static void ReadFully(Stream z, Span<byte> bytes)
    {
        int total = 0;
        while (total < bytes.Length)
        {
            int r = z.Read(bytes[total..]);
            // Stream.Read may return fewer bytes than asked for, so the loop continues. A return
            // of 0 means the stream ended early.
            if (r <= 0) throw new EndOfStreamException("Truncated .aphdr file");
            total += r;
        }
    }

    /// <summary>Reads back the header and the embedded thumbnail JPEG (an empty array when the
    /// file has none) without decompressing the pixel plane — cheap enough for the tooltips that
    /// need both.</summary>
    public static (LinearImageHeader Header, byte[] Thumbnail) ReadHeader(string path)
    {
        using var fs = File.OpenRead(path);
        using var br = new BinaryReader(fs);
        // At end of file ReadBytes returns fewer than 8 bytes, which also fails this comparison.
        if (!br.ReadBytes(8).SequenceEqual(Magic)) throw new InvalidDataException("Not an .aphdr file");
        int jsonLen = ReadSectionLength(br, fs);
        var header = JsonSerializer.Deserialize<LinearImageHeader>(br.ReadBytes(jsonLen), EditSettings.JsonOptions)
            ?? throw new InvalidDataException("Bad header");
        int thumbLen = ReadSectionLength(br, fs);
        return (header, br.ReadBytes(thumbLen));
    }

    /// <summary>Reads an .aphdr back into a linear RawImage (IsHDR = true) without demosaicing.</summary>
    public static RawImage Read(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        using var br = new BinaryReader(fs);
        if (!br.ReadBytes(8).SequenceEqual(Magic)) throw new InvalidDataException("Not an .aphdr file");
        int jsonLen = ReadSectionLength(br, fs);
        var header = JsonSerializer.Deserialize<LinearImageHeader>(br.ReadBytes(jsonLen), EditSettings.JsonOptions)
            ?? throw new InvalidDataException("Bad header");
        ValidateHeader(header);
        int thumbLen = ReadSectionLength(br, fs);
        fs.Seek(thumbLen, SeekOrigin.Current);
        // These 8 bytes must still be consumed so the decompressor starts exactly at the
        // compressed data.
        br.ReadInt64();                      // deflate byte length (unused: the stream is decompressed progressively)

        // Leaving the array uninitialised works because both paths write every element. The v2
        // path writes all four channels of every row.
        var data = GC.AllocateUninitializedArray<Half>(header.Width * header.Height * 4);
        using (var z = new ZLibStream(fs, CompressionMode.Decompress, leaveOpen: true))
        {
            if (header.Version < 2)
            {
                // Legacy whole-plane format, decompressed straight into the output array.
                ReadFully(z, MemoryMarshal.AsBytes<Half>(data.AsSpan()));
            }
            else
            {
                int w = header.Width, ch = header.Channels;
                var buf = new byte[StripRows * w * ch * 2];
                for (int y0 = 0; y0 < header.Height; y0 += StripRows)
                {
                    int rows = Math.Min(StripRows, header.Height - y0);
                    int plane = rows * w;
                    ReadFully(z, buf.AsSpan(0, plane * ch * 2));   // strips are contiguous, read sequentially
                    var dst = data;
                    // The loop runs over all 4 output channels even when ch is 3. Channels at or
                    // above ch are synthesised rather than decoded.
                    Parallel.For(0, 4, c =>
                    {
                        Span<ushort> d16 = MemoryMarshal.Cast<Half, ushort>(dst.AsSpan());
                        for (int r = 0; r < rows; r++)
                        {
                            int di = ((y0 + r) * w * 4) + c;
                            if (c >= ch)
                            {
                                // An omitted alpha plane is restored as fully opaque.
                                for (int x = 0; x < w; x++) { d16[di] = BitConverter.HalfToUInt16Bits((Half)1f); di += 4; }
                                continue;
                            }
                            // This mirrors the writer's plane layout, offset to row r within the
                            // strip.
                            int lo = c * 2 * plane + r * w, hi = lo + plane;
                            ushort prev = 0;
                            for (int x = 0; x < w; x++)
                            {
                                // Wrap-around adds undo the delta and are safe no matter what the
                                // compressed stream says — corrupt data can never overflow later.
                                prev = (ushort)(prev + (buf[lo + x] | (buf[hi + x] << 8)));
                                d16[di] = prev; di += 4;
                            }
                        }
                    });
                }
            }
        }

        // The stored values are used as they are: black level 0, white 1 and no flip.
        return new RawImage
        {
            Path = path,
            Width = header.Width,
            Height = header.Height,
            IsBayer = false,
            RgbaHalf = data,
            IsHdr = true,
            LensCorrected = header.LensCorrected,
            Black = new float[4],
            White = 1f,
            CameraMultipliers = new Vec3(header.CameraMultipliers[0], header.CameraMultipliers[1], header.CameraMultipliers[2]),
            DaylightMultipliers = new Vec3(header.DaylightMultipliers[0], header.DaylightMultipliers[1], header.DaylightMultipliers[2]),
            RgbCam = M(header.RgbCam),
            XyzToCam = M(header.XyzToCam),
            Flip = 0,
            Metadata = header.Metadata,
        };
    }
}
