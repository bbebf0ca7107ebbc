/*
 * Turns a list of raw-image jobs into exported files through three concurrent stages joined by
 * bounded channels. Several decoder tasks claim job indices from a shared counter. One
 * long-running GPU task renders each decoded image at the export size. Several encoder tasks
 * choose output paths and write the files. Counters, the last output and error, and the set of
 * reserved paths are shared, changed under one lock, and pushed to the progress callback after
 * each change. Cancellation or a stopped GPU stage completes the channels so the other stages
 * drain and exit, and a final snapshot is then reported and returned.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using SydeVel.Core.Export;
using SydeVel.Core.Gpu;
using SydeVel.Core.Raw;
using SydeVel.Core.Settings;

namespace SydeVel.Core.Processing;

/// <summary>
/// Headless batch engine with a 3-stage pipeline: decode workers (CPU) → single GPU worker → encode workers (CPU).
/// Each stage runs concurrently with the others.
/// </summary>
public sealed class BatchProcessor
{
    /// <summary>
    /// Optional sink for per-stage timing lines; when it is null, the null-conditional calls skip
    /// building the interpolated strings, and GPU profiling is not switched on.
    /// </summary>
    public static Action<string>? Log { get; set; }

    /// <summary>
    /// Index travels with each item, so the {seq} token and skip checks follow the job's list
    /// position rather than completion order.
    /// </summary>
    private sealed record Decoded(int Index, BatchJob Job, RawImage Raw);
    private sealed record Rendered(int Index, BatchJob Job, RawMetadata? Meta, RenderedImage Image);

    /// <summary>
    /// Defaults to half the logical processors clamped to 1..4, e.g. 6 processors give 3, 16 give
    /// 4, and 1 gives 0, which is clamped to 1.
    /// </summary>
    public int DecodeThreads { get; set; } = Math.Clamp(Environment.ProcessorCount / 2, 1, 4);
    public int EncodeThreads { get; set; } = Math.Clamp(Environment.ProcessorCount / 2, 1, 4);

    public async Task<BatchProgress> RunAsync(
        IReadOnlyList<BatchJob> jobs,
        ExportSettings export,
        IProgress<BatchProgress>? progress = null,
        CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        int completed = 0, failed = 0, skipped = 0;
        string? lastOutput = null, lastError = null, current = null;
        object gate = new();
        // Case-insensitive record of paths already handed out in this run, so two encoders cannot
        // pick the same name before either file exists on disk.
        var reservedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Report()
        {
            progress?.Report(new BatchProgress
            {
                Total = jobs.Count,
                Completed = completed,
                Failed = failed,
                Skipped = skipped,
                CurrentFile = current,
                LastOutput = lastOutput,
                LastError = lastError,
                Elapsed = sw.Elapsed,
            });
        }
        // A failure counts the job and keeps only the latest message, prefixed with the file name;
        // the stage then moves on to its next item.
        void NoteError(BatchJob job, Exception ex)
        {
            lock (gate) { failed++; lastError = Path.GetFileName(job.SourcePath) + ": " + ex.Message; }
            Report();
        }

        // Capacity 2: one in GPU + one ready.
        var decodeQueue = System.Threading.Channels.Channel.CreateBounded<Decoded>(new System.Threading.Channels.BoundedChannelOptions(2) { SingleReader = true });
        // Only the GPU task writes here, while every encoder reads.
        var encodeQueue = System.Threading.Channels.Channel.CreateBounded<Rendered>(new System.Threading.Channels.BoundedChannelOptions(2) { SingleWriter = true });
        // Starts at -1 so the first Interlocked.Increment yields index 0, and each decoder claims
        // a distinct index.
        int next = -1;

        var decoders = Enumerable.Range(0, DecodeThreads).Select(_ => Task.Run(async () =>
        {
            while (true)
            {
                int i = Interlocked.Increment(ref next);
                if (i >= jobs.Count || ct.IsCancellationRequested) break;
                var job = jobs[i];
                try
                {
                    // Skip is decided before the costly decode, using only metadata so {camera},
                    // {date} and similar tokens resolve as the encoder would; the check uses the
                    // name before any numbered suffix.
                    if (export.ExistingFiles == ExistingFilePolicy.Skip && File.Exists(BuildOutputPath(job.SourcePath, export, i, RawDecoder.ReadMetadata(job.SourcePath))))
                    {
                        lock (gate) skipped++;
                        Report();
                        continue;
                    }
                    double t0 = sw.Elapsed.TotalMilliseconds;
                    var raw = RawDecoder.Decode(job.SourcePath, ct);
                    double t1 = sw.Elapsed.TotalMilliseconds;
                    // Blocks while two items are already queued, which holds decoders back when
                    // the GPU falls behind; that blocking time is the logged queue wait.
                    await decodeQueue.Writer.WriteAsync(new Decoded(i, job, raw), ct);
                    Log?.Invoke($"{t1:0} decode {Path.GetFileName(job.SourcePath)} {t1 - t0:0} ms (queue wait {sw.Elapsed.TotalMilliseconds - t1:0})");
                }
                catch (OperationCanceledException) { break; }
                catch (System.Threading.Channels.ChannelClosedException) { break; } // the GPU stage has stopped
                catch (Exception ex) { NoteError(job, ex); }
            }
        }, ct)).ToArray();

        // Once every decoder has finished, completing the writer makes the GPU loop's
        // WaitToReadAsync return false; TryComplete tolerates the GPU stage having completed it
        // already.
        _ = Task.WhenAll(decoders).ContinueWith(_ => decodeQueue.Writer.TryComplete());

        // Runs on a dedicated thread and waits on the channels synchronously, so the GPU context
        // and pipeline are created, used and disposed on that one thread.
        var gpuTask = Task.Factory.StartNew(() =>
        {
            try
            {
                using var gpu = new GpuContext();
                using var pipeline = new RenderPipeline(gpu);
                if (Log != null && Environment.GetEnvironmentVariable("SYDEVEL_PROFILE") == "1") RenderPipeline.Profile = true;
                // The outer wait blocks until data or completion, and the inner TryRead loop
                // drains everything already queued.
                while (decodeQueue.Reader.WaitToReadAsync(ct).AsTask().GetAwaiter().GetResult())
                {
                    while (decodeQueue.Reader.TryRead(out var item))
                    {
                        lock (gate) current = Path.GetFileName(item.Job.SourcePath);
                        Report();
                        try
                        {
                            var t0 = sw.Elapsed.TotalMilliseconds;
                            // Output size follows the cropped source size.
                            var (_, _, cropW, cropH) = pipeline.CreateGeometry(item.Raw, item.Job.Settings, true).CropPixels;
                            var (outW, outH) = export.ComputeSize((int)Math.Round(cropW), (int)Math.Round(cropH));
                            // JPEG-family, WebP and HEIC formats always render 8-bit; PNG and TIFF
                            // do so only when BitDepth is 8; other formats get EightBit false.
                            bool eightBit = export.Format is ExportFormat.Jpeg or ExportFormat.JpegUltraHdr or ExportFormat.HeicGainMap or ExportFormat.WebP or ExportFormat.Heic
                                         || (export.Format is ExportFormat.Png or ExportFormat.Tiff && export.BitDepth == 8);
                            var img = pipeline.RenderExport(item.Raw, item.Job.Settings, new ExportRenderOptions
                            {
                                ColorSpace = export.ColorSpace, Width = outW, Height = outH,
                                HdrHeadroom = export.IsHdr ? export.HdrHeadroom : 0,
                                EightBit = eightBit,
                            });
                            var t1 = sw.Elapsed.TotalMilliseconds;
                            encodeQueue.Writer.WriteAsync(new Rendered(item.Index, item.Job, item.Raw.Metadata, img), ct)
                                .AsTask().GetAwaiter().GetResult();
                            Log?.Invoke($"{t1:0} gpu {Path.GetFileName(item.Job.SourcePath)} {t1 - t0:0} ms (queue wait {sw.Elapsed.TotalMilliseconds - t1:0})  [{pipeline.LastProfile}]");
                        }
                        catch (OperationCanceledException) { return; }
                        catch (Exception ex) { NoteError(item.Job, ex); }
                    }
                }
            }
            catch (OperationCanceledException) { }
            finally { encodeQueue.Writer.TryComplete(); decodeQueue.Writer.TryComplete(); }
        }, ct, TaskCreationOptions.LongRunning, TaskScheduler.Default);

        var encoders = Enumerable.Range(0, EncodeThreads).Select(_ => Task.Run(async () =>
        {
            try
            {
                // Ends once the GPU stage has completed the channel and every queued item is
                // consumed.
                await foreach (var item in encodeQueue.Reader.ReadAllAsync(ct))
                {
                    try
                    {
                        string output;
                        // Building the name, resolving collisions and reserving the result happen
                        // under one lock so two encoders cannot both claim the same free name.
                        lock (gate)
                        {
                            output = BuildOutputPath(item.Job.SourcePath, export, item.Index, item.Meta);
                            output = ResolveExisting(output, export.ExistingFiles, reservedPaths);
                            reservedPaths.Add(output);
                        }
                        var t0 = sw.Elapsed.TotalMilliseconds;
                        ImageExporter.Write(item.Image, item.Meta, export, output);
                        Log?.Invoke($"{sw.Elapsed.TotalMilliseconds:0} encode {Path.GetFileName(output)} {sw.Elapsed.TotalMilliseconds - t0:0} ms");
                        lock (gate) { completed++; lastOutput = output; }
                        Report();
                    }
                    catch (OperationCanceledException) { break; }
                    catch (Exception ex) { NoteError(item.Job, ex); }
                }
            }
            catch (OperationCanceledException) { }
        }, ct)).ToArray();

        // Cancellation is swallowed here, so the caller receives the counts reached so far.
        try { await Task.WhenAll(decoders.Concat(encoders).Append(gpuTask)); }
        catch (OperationCanceledException) { }
        // Cleared so the final snapshot carries no current file.
        lock (gate) current = null;
        var final = new BatchProgress
        {
            Total = jobs.Count, Completed = completed, Failed = failed, Skipped = skipped,
            LastOutput = lastOutput, LastError = lastError, Elapsed = sw.Elapsed,
        };
        progress?.Report(final);
        return final;
    }

    /// <summary>
    /// Overwrite keeps the path. Otherwise a name that is taken on disk or reserved gets -2, -3 and
    /// so on, e.g. shot.jpg becomes shot-2.jpg, or shot-3.jpg if that is taken too. After
    /// candidates up to -9999 the original path is returned.
    /// </summary>
    private static string ResolveExisting(string path, ExistingFilePolicy policy, HashSet<string> reserved)
    {
        if (policy == ExistingFilePolicy.Overwrite) return path;
        if (!File.Exists(path) && !reserved.Contains(path)) return path;
        string dir = Path.GetDirectoryName(path)!;
        string name = Path.GetFileNameWithoutExtension(path);
        string ext = Path.GetExtension(path);
        for (int i = 2; i < 10000; i++)
        {
            string candidate = Path.Combine(dir, $"{name}-{i}{ext}");
            if (!File.Exists(candidate) && !reserved.Contains(candidate)) return candidate;
        }
        return path;
    }

    /// <summary>
    /// Folder defaults to an Export subfolder beside the source, and the template defaults to
    /// {name}. Tokens are {token} or {token:format} and case-insensitive; unknown tokens stay
    /// literal. E.g. "{name}-{seq}" for shot.raw at index 4 gives "shot-0005".
    /// </summary>
    public static string BuildOutputPath(string source, ExportSettings s, int index, RawMetadata? meta)
    {
        string folder = string.IsNullOrWhiteSpace(s.OutputFolder) ? Path.Combine(Path.GetDirectoryName(source)!, "Export") : s.OutputFolder;
        string template = string.IsNullOrWhiteSpace(s.FileNameTemplate) ? "{name}" : s.FileNameTemplate;
        string fileName = Regex.Replace(template, @"\{(\w+)(?::([^}]+))?\}", m =>
        {
            string token = m.Groups[1].Value.ToLowerInvariant();
            string fmt = m.Groups[2].Success ? m.Groups[2].Value : "";
            return token switch
            {
                "name" => Path.GetFileNameWithoutExtension(source),
                "camera" => meta?.CameraName ?? "",
                "lens" => meta?.Lens ?? "",
                "date" => (meta?.Timestamp ?? File.GetLastWriteTime(source)).ToString(fmt.Length > 0 ? fmt : "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture),
                "seq" => (index + 1).ToString(fmt.Length > 0 ? fmt : "0000", System.Globalization.CultureInfo.InvariantCulture),
                "ext" => Path.GetExtension(source).TrimStart('.'),
                "iso" => meta?.Iso.ToString("0", System.Globalization.CultureInfo.InvariantCulture) ?? "",
                "preset" => s.Name,
                _ => m.Value,
            };
        });
        // Replaces every character the OS rejects in file names, including the directory
        // separator, so a token value cannot add subfolders.
        foreach (char c in Path.GetInvalidFileNameChars()) fileName = fileName.Replace(c, '_');
        return Path.Combine(folder, fileName + s.Extension);
    }
}
