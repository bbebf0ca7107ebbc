/*
 * Runs an encoder helper that sits next to the application, to turn raw three-byte-per-pixel
 * images into encoded files. On first use, a cached probe runs it with --version, and a non-empty
 * trimmed reply with exit code zero makes it available. Encoding writes a header and each image's
 * size and pixels on a background task. Meanwhile the calling thread reads a status, a count and
 * length-prefixed results from standard output. Standard error is drained throughout, and its last
 * lines are appended to failure messages.
 */
using System.Diagnostics;

namespace SydeVel.Core.Export;

/// Drives the optional heifenc helper.
internal static class HeifEncoderProcess
{
    public const string ExeName = "sydevel-heifenc.exe";
    private const int Magic = 0x31454841;

    /// <summary>
    /// Probe runs at most once per process, so a missing or failing helper stays unavailable until
    /// restart.
    /// </summary>
    private static readonly Lazy<string?> VersionLazy = new(Probe);
    private static string ExePath => Path.Combine(AppContext.BaseDirectory, ExeName);

    public static string? Version => VersionLazy.Value;
    public static bool IsAvailable => Version is not null;

    /// <summary>
    /// Only encode runs pass null arguments, so only they get a writable standard input.
    /// </summary>
    private static ProcessStartInfo StartInfo(string? args) => new(ExePath, args ?? "")
    {
        UseShellExecute = false, CreateNoWindow = true,
        RedirectStandardInput = args is null, RedirectStandardOutput = true, RedirectStandardError = true,
    };

    private static string? Probe() { try
    {
        if (!File.Exists(ExePath)) return null;
        using var p = Process.Start(StartInfo("--version"));
        if (p is null) return null;
        var stdout = p.StandardOutput.ReadToEndAsync();
        // Started but never awaited, so that a full error pipe cannot stall the helper.
        p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(20_000)) { try { p.Kill(); } catch { } return null; }
        var v = stdout.Result.Trim();
        return p.ExitCode == 0 && v.Length > 0 ? v : null;
    }
    catch { return null; } }

    /// Streams images to the helper (no whole-image copies) and returns one encoded file per image.
    public static byte[][] Encode(int count, Func<int, (byte[] buf, int w, int h)> getImage,
        int quality, int primaries, int matrix, string preset)
    {
        using var p = Process.Start(StartInfo(null))
            ?? throw new InvalidOperationException($"{ExeName} could not be started");
        var stderrTask = p.StandardError.ReadToEndAsync();
        try
        {
            // Writing on a separate task while this thread reads output keeps both pipes flowing;
            // disposing the writer closes standard input, which ends the stream.
            var writer = Task.Run(() =>
            {
                using var w = new BinaryWriter(new BufferedStream(p.StandardInput.BaseStream, 1 << 20));
                w.Write(Magic); w.Write(quality); w.Write(primaries); w.Write(matrix); w.Write(preset); w.Write(count);
                for (int i = 0; i < count; i++)
                {
                    var (buf, w0, h0) = getImage(i);
                    // The buffer must hold at least w0*h0*3 bytes; a 4x2 image sends 24.
                    w.Write(w0); w.Write(h0); w.Write(buf, 0, w0 * h0 * 3);
                }
            });
            using var r = new BinaryReader(p.StandardOutput.BaseStream);
            int status;
            // Zero means success, a positive value means a message string follows, and early end
            // of output is treated as -1.
            try { status = r.ReadInt32(); } catch (EndOfStreamException) { status = -1; }
            if (status != 0)
            {
                var msg = status > 0 ? r.ReadString() : "the process ended unexpectedly";
                p.WaitForExit(5000);
                throw new InvalidOperationException("HEIC encoding failed: " + msg + Tail(stderrTask));
            }
            // Surfaces any exception from getImage or the pipe writes.
            writer.GetAwaiter().GetResult();
            int n = r.ReadInt32();
            if (n != count) throw new InvalidDataException($"{ExeName} returned {n} images instead of {count}");
            var result = new byte[n][];
            for (int i = 0; i < n; i++)
            {
                int len = r.ReadInt32();
                result[i] = r.ReadBytes(len);
                if (result[i].Length != len) throw new EndOfStreamException();
            }
            p.WaitForExit();
            return result;
        }
        finally { if (!p.HasExited) { try { p.Kill(); } catch { } } }
    }

    /// <summary>
    /// Waits up to two seconds for the error text, then keeps the last three non-empty lines, so
    /// lines a, b, c, d give " (b | c | d)".
    /// </summary>
    private static string Tail(Task<string> stderr)
    {
        if (!stderr.Wait(2000)) return "";
        var lines = stderr.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return lines.Length > 0 ? " (" + string.Join(" | ", lines.TakeLast(3)) + ")" : "";
    }
}
