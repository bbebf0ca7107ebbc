// Replacement for the sydevel-heifenc.exe helper on Linux: speaks HeifEncoderProcess's protocol ("AHE1" header,
// RGB8 images on stdin; status, then one HEIC file per image on stdout) and hands each image, as a temporary PNG,
// to Debian's heif-enc (libheif-examples) with the quality, preset, matrix and colour primaries it was given.
using System.Diagnostics;
using System.IO.Compression;

if (args is ["--version"])
{
    // "heif-enc  libheif version: 1.15.1"
    var (code, _, err) = HeifEnc(["-h"]);
    var first = err.Split('\n')[0].Trim();
    if (code != 0 || !first.Contains("libheif")) return 1;
    Console.WriteLine("sydevel-heifenc (" + string.Join(' ', first.Split(' ', StringSplitOptions.RemoveEmptyEntries)) + ")");
    return 0;
}

using var input = new BinaryReader(new BufferedStream(Console.OpenStandardInput(), 1 << 20));
using var output = new BinaryWriter(Console.OpenStandardOutput());
var dir = Directory.CreateTempSubdirectory("sydevel-heifenc");
try
{
    if (input.ReadInt32() != 0x31454841) throw new InvalidDataException("not an AHE1 request");
    int quality = input.ReadInt32(), primaries = input.ReadInt32(), matrix = input.ReadInt32();
    string preset = input.ReadString();
    var files = new byte[input.ReadInt32()][];
    for (int i = 0; i < files.Length; i++)
    {
        int w = input.ReadInt32(), h = input.ReadInt32();
        var rgb = input.ReadBytes(w * h * 3);
        if (rgb.Length != w * h * 3) throw new EndOfStreamException();
        string png = Path.Combine(dir.FullName, "in.png"), heic = Path.Combine(dir.FullName, "out.heic");
        WritePng(png, rgb, w, h);
        var (code, _, err) = HeifEnc(["-q", quality.ToString(), "-p", "preset=" + preset,
            "--matrix_coefficients=" + matrix, "--colour_primaries=" + primaries, "-o", heic, png]);
        if (code != 0) throw new InvalidOperationException($"heif-enc exited with {code}: {err.Trim()}");
        files[i] = File.ReadAllBytes(heic);
    }
    output.Write(0);
    output.Write(files.Length);
    foreach (var f in files) { output.Write(f.Length); output.Write(f); }
    return 0;
}
catch (Exception e)
{
    output.Write(1);
    output.Write(e.Message);
    return 1;
}
finally { dir.Delete(true); }

static (int code, string stdout, string stderr) HeifEnc(string[] args)
{
    using var p = Process.Start(new ProcessStartInfo("heif-enc", args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
    var stdout = p.StandardOutput.ReadToEndAsync();
    var stderr = p.StandardError.ReadToEnd();
    p.WaitForExit();
    return (p.ExitCode, stdout.Result, stderr);
}

// 8-bit RGB PNG: IHDR, one zlib IDAT of unfiltered rows, IEND.
static void WritePng(string path, byte[] rgb, int w, int h)
{
    using var fs = File.Create(path);
    fs.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10]);
    var ihdr = new byte[13];
    System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr, w);
    System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), h);
    ihdr[8] = 8; ihdr[9] = 2;
    Chunk(fs, "IHDR", ihdr);
    var z = new MemoryStream();
    using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true))
        for (int y = 0; y < h; y++) { zs.WriteByte(0); zs.Write(rgb, y * w * 3, w * 3); }
    Chunk(fs, "IDAT", z.ToArray());
    Chunk(fs, "IEND", []);
}

static void Chunk(Stream s, string type, byte[] data)
{
    var buf = new byte[data.Length + 12];
    System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(buf, data.Length);
    for (int i = 0; i < 4; i++) buf[4 + i] = (byte)type[i];
    data.CopyTo(buf, 8);
    uint crc = 0xFFFFFFFF;
    foreach (var b in buf.AsSpan(4, data.Length + 4))
    {
        crc ^= b;
        for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
    }
    System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(data.Length + 8), ~crc);
    s.Write(buf);
}
