/*
 * Turns a camera's embedded preview into a frozen WPF bitmap: JPEG data is decoded scaled down to
 * a size limit, raw RGB data is wrapped as it is, and the result is rotated by the Flip code while
 * it still has sensor orientation.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SydeVel.Core.Raw;

namespace SydeVel.App.Services;

public static class ImageUtil
{
    /// <summary>Decodes an embedded preview (JPEG or raw RGB) scaled to at most <paramref name="maxSize"/> and frozen.</summary>
    public static BitmapSource? DecodePreview(EmbeddedPreview p, int maxSize)
    {
        BitmapSource bmp;
        if (p.IsJpeg)
        {
            var img = new BitmapImage();
            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            img.StreamSource = new MemoryStream(p.Data);
            // Only the longer side is constrained and WPF keeps the aspect ratio, e.g. a 6000x4000
            // JPEG with maxSize 256 decodes to about 256x171; a width or height of 0 falls back to
            // maxSize.
            if (p.Width >= p.Height)
                img.DecodePixelWidth = Math.Min(maxSize, p.Width > 0 ? p.Width : maxSize);
            else
                img.DecodePixelHeight = Math.Min(maxSize, p.Height > 0 ? p.Height : maxSize);
            img.EndInit();
            bmp = img;
        }
        else
        {
            // Rgb24 needs three bytes per pixel, so a 100x50 preview must carry at least 15000
            // bytes; otherwise no bitmap is returned.
            if (p.Width <= 0 || p.Height <= 0 || p.Data.Length < p.Width * p.Height * 3)
                return null;
            bmp = BitmapSource.Create(p.Width, p.Height, 96, 96, PixelFormats.Rgb24, null, p.Data, p.Width * 3);
        }

        int angle = p.Flip switch
        {
            3 => 180,
            6 => 90,
            5 => 270,
            _ => 0,
        };
        bool previewLandscape = bmp.PixelWidth >= bmp.PixelHeight;
        bool sensorLandscape = p.SensorWidth >= p.SensorHeight;
        // Rotate only when the preview is still stored in sensor orientation.
        if (angle != 0 && (p.SensorWidth == 0 || previewLandscape == sensorLandscape))
            bmp = new TransformedBitmap(bmp, new RotateTransform(angle));
        // Frozen so the bitmap can be handed from a worker thread to the UI thread.
        bmp.Freeze();
        return bmp;
    }
}
