using System.Collections.Concurrent;
using SydeVel.Core.Gpu;
using SydeVel.Core.Processing;
using SydeVel.Core.Raw;
using SydeVel.Core.Settings;

namespace SydeVel.App.Services;

public sealed class PreviewRequest
{
    public required string Path { get; init; }
    public required EditSettings Settings { get; init; }
    public required PreviewView View { get; init; }
    public long Id { get; init; }
    /// <summary>Opaque tag carried through to the rendered frame.</summary>
    public object? Tag { get; init; }
}

public sealed class PreviewFrame
{
    public required PreviewRequest Request { get; init; }
    public required RenderedImage Image { get; init; }
}

/// <summary>
/// Owns the GPU context on a dedicated thread and the decoded-image cache.
/// Only the latest request is processed: newer requests replace the single
/// pending slot.
/// </summary>
public sealed class PreviewService : IDisposable
{
    private readonly Thread _thread;
    private readonly AutoResetEvent _signal = new(false);
    private readonly object _gate = new();
    private readonly ConcurrentQueue<Action<RenderPipeline>> _work = new();
    private PreviewRequest? _pending;
    private volatile bool _stop;
    private volatile Exception? _failed;
    private long _latestId;

    // Decoded-RAW cache: frames of the last few opened images.
    private readonly object _cacheGate = new();
    private readonly Dictionary<string, Task<RawImage>> _cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly LinkedList<string> _lru = new();
    public int CacheSize { get; set; } = 4;

    public event Action<PreviewFrame>? FrameReady;
    public event Action<string, Exception>? RenderFailed;
    public long LatestRequestId => Interlocked.Read(ref _latestId);
    public string AdapterName { get; private set; } = "";

    public PreviewService()
    {
        _thread = new Thread(Loop) { IsBackground = true, Name = "GPU preview", Priority = ThreadPriority.AboveNormal };
        _thread.Start();
    }

    /// <summary>Reserve a fresh request id; only results with the latest id are displayed.</summary>
    public long NextId() => Interlocked.Increment(ref _latestId);

    public void Request(PreviewRequest request)
    {
        lock (_gate) _pending = request;
        _signal.Set();
    }

    /// <summary>Run a job on the GPU thread (export shares the render pipeline).</summary>
    public Task<T> InvokeAsync<T>(Func<RenderPipeline, T> func)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _work.Enqueue(pipeline =>
        {
            try { tcs.SetResult(func(pipeline ?? throw _failed!)); }
            catch (Exception ex) { tcs.SetException(ex); }
        });
        _signal.Set();
        if (_failed is not null) FailQueued();
        return tcs.Task;
    }

    /// <summary>Without a GPU the loop has ended: queued jobs fail with its reason instead of waiting forever.</summary>
    private void FailQueued()
    {
        while (_work.TryDequeue(out var job)) job(null!);
    }

    /// <summary>Decoded RAW, cached (LRU). Used by both preview and export.</summary>
    public Task<RawImage> GetRawAsync(string path)
    {
        lock (_cacheGate)
        {
            if (_cache.TryGetValue(path, out var cached))
            {
                _lru.Remove(path);
                _lru.AddFirst(path);
                return cached;
            }
            var task = Task.Run(() => RawDecoder.Decode(path));
            _cache[path] = task;
            _lru.AddFirst(path);
            while (_lru.Count > CacheSize)
            {
                var old = _lru.Last!.Value;
                _lru.RemoveLast();
                _cache.Remove(old);
            }
            return task;
        }
    }

    /// <summary>
    /// Decode without adding the result to the cache; an already cached frame is reused.
    /// </summary>
    public Task<RawImage> GetRawUncachedAsync(string path)
    {
        lock (_cacheGate)
        {
            if (_cache.TryGetValue(path, out var cached))
                return cached;
        }
        return Task.Run(() => RawDecoder.Decode(path));
    }

    /// <summary>True if the decoded frame is already resident (used to skip the loading overlay).</summary>
    public bool IsDecoded(string path)
    {
        lock (_cacheGate)
            return _cache.TryGetValue(path, out var t) && t.IsCompletedSuccessfully;
    }

    public void Prefetch(IEnumerable<string> paths)
    {
        foreach (var p in paths) _ = GetRawAsync(p);
    }

    public void Invalidate(string path)
    {
        lock (_cacheGate) { _cache.Remove(path); _lru.Remove(path); }
    }

    private void Loop()
    {
        GpuContext? gpu = null;
        try
        {
            gpu = new GpuContext();
            AdapterName = gpu.AdapterName;
        }
        catch (Exception ex)
        {
            _failed = ex;
            FailQueued();
            RenderFailed?.Invoke("", ex);
            return;
        }
        RenderPipeline pipeline;
        try { pipeline = new RenderPipeline(gpu); }
        catch (Exception ex)
        {
            gpu.Dispose();
            _failed = ex;
            FailQueued();
            RenderFailed?.Invoke("", ex);
            return;
        }

        while (!_stop)
        {
            _signal.WaitOne(250);
            if (_stop) break;

            while (_work.TryDequeue(out var job))
            {
                try { job(pipeline); } catch { /* export errors are reported via its own task */ }
            }

            PreviewRequest? request;
            lock (_gate) { request = _pending; _pending = null; }

            if (request is null) continue;
            try
            {
                var dtask = GetRawAsync(request.Path);
                while (!dtask.IsCompletedSuccessfully)
                {
                    // Decoding dominates on a cache miss. While waiting, switch to a newer
                    // request for a different image instead of finishing the stale one.
                    if (dtask.Wait(15)) break;
                    if (_stop) { pipeline.Dispose(); gpu.Dispose(); return; }
                    lock (_gate)
                    {
                        if (_pending is not null && _pending.Path != request.Path)
                        {
                            request = _pending;
                            _pending = null;
                            dtask = GetRawAsync(request.Path);
                        }
                    }
                }
                var raw = dtask.Result;

                lock (_gate)
                {
                    // A newer request for the same image arrived while decoding: render that one.
                    if (_pending is not null && _pending.Path == request.Path)
                    {
                        request = _pending;
                        _pending = null;
                    }
                }

                var img = pipeline.RenderPreview(raw, request.Settings, request.View);
                FrameReady?.Invoke(new PreviewFrame { Request = request, Image = img });
            }
            catch (Exception ex)
            {
                if (ex is AggregateException agg && agg.InnerException is not null) ex = agg.InnerException;
                Invalidate(request.Path);
                RenderFailed?.Invoke(request.Path, ex);
            }
        }
        pipeline.Dispose();
        gpu.Dispose();
    }

    public void Dispose()
    {
        _stop = true;
        _signal.Set();
        _thread.Join(2000);
    }
}
