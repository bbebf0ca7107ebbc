/*
 * Produces filmstrip thumbnails on background threads from the preview embedded in each RAW file,
 * without developing the RAW. Items are queued once, worker threads extract and scale the preview,
 * then hand the bitmap, sensor dimensions and metadata to the UI dispatcher to apply to the item.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Windows.Media.Imaging;
using SydeVel.App.ViewModels;
using SydeVel.Core.Raw;

namespace SydeVel.App.Services;

/// <summary>Background filmstrip thumbnails from the embedded preview (no RAW development).</summary>
public sealed class ThumbnailService : IDisposable
{
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    /// <summary>
    /// Backed by a stack, so the most recently enqueued items are processed first.
    /// </summary>
    private readonly BlockingCollection<PhotoItem> _queue = new(new ConcurrentStack<PhotoItem>());
    private readonly List<Thread> _threads = [];
    public int ThumbSize { get; set; } = 256;

    public ThumbnailService(System.Windows.Threading.Dispatcher dispatcher, int threads = 2)
    {
        _dispatcher = dispatcher;
        for (int i = 0; i < threads; i++)
        {
            var t = new Thread(Work) { IsBackground = true, Name = "Thumbnails", Priority = ThreadPriority.BelowNormal };
            t.Start();
            _threads.Add(t);
        }
    }

    public void Enqueue(PhotoItem item)
    {
        // ThumbnailRequested makes repeated Enqueue calls for the same item a no-op.
        if (item.ThumbnailRequested) return;
        item.ThumbnailRequested = true;
        _queue.Add(item);
    }

    private void Work()
    {
        // Blocks while the queue is empty and ends once Dispose marks adding complete and the
        // queue drains.
        foreach (var item in _queue.GetConsumingEnumerable())
        {
            EmbeddedPreview? preview;
            BitmapSource? thumb;
            try
            {
                preview = RawDecoder.ExtractPreview(item.Path);
                if (preview is null) continue;
                thumb = ImageUtil.DecodePreview(preview, ThumbSize);
                _dispatcher.BeginInvoke(() =>
                {
                    // Sensor fields are written only while still unset, that is while the width is
                    // 0.
                    if (item.SensorWidth == 0)
                    {
                        item.SensorWidth = preview.SensorWidth;
                        item.SensorHeight = preview.SensorHeight;
                        item.SensorFlip = preview.Flip;
                    }
                    // A thumbnail from a render is not replaced by the embedded one.
                    if (item.RenderedThumbnail is null)
                        item.Thumbnail = thumb;
                    // Kept as the fallback so the cull strip can show unrendered changes.
                    item.EmbeddedThumbnail = thumb;
                    if (preview.Metadata is not null) item.Metadata = preview.Metadata;
                });
            }
            catch { /* unreadable preview → no thumbnail */ }
        }
    }

    public void Dispose() => _queue.CompleteAdding();
}
