using SydeVel.Core.Export;
using SydeVel.Core.Processing;
using SydeVel.Core.Raw;
using SydeVel.Core.Settings;

namespace SydeVel.Core.Merge;

public static class MergeOutput
{
    /// <summary>Copy of <paramref name="r"/> with a different source path (so the render pipeline's
    /// compare logic treats it as a separate image and not a frame of the file it was baked
    /// from).</summary>
    public static RawImage WithPath(RawImage r, string path) => new()
    {
        Path = path, Width = r.Width, Height = r.Height, IsBayer = r.IsBayer, Bayer = r.Bayer, Rgba = r.Rgba,
        RgbaHalf = r.RgbaHalf, IsHdr = r.IsHdr, LensCorrected = r.LensCorrected, Filters = r.Filters, Black = r.Black, White = r.White,
        CameraMultipliers = r.CameraMultipliers, DaylightMultipliers = r.DaylightMultipliers,
        RgbCam = r.RgbCam, XyzToCam = r.XyzToCam, Flip = r.Flip, Metadata = r.Metadata,
    };

    /// <summary>first dir + stem + "_suffix", ".aphdr" (counter appended on collision).</summary>
    public static string SuggestPath(string firstSource, string suffix)
    {
        string dir = Path.GetDirectoryName(firstSource)!;
        string stem = Path.GetFileNameWithoutExtension(firstSource);
        string p = Path.Combine(dir, stem + "_" + suffix + LinearImageFile.Extension);
        int n = 2;
        while (File.Exists(p)) p = Path.Combine(dir, $"{stem}_{suffix}-{n++}{LinearImageFile.Extension}");
        return p;
    }

    /// <summary>Generates the 1024px thumbnail (default edit settings) and writes the
    /// .aphdr. Returns the in‑memory image re‑pointed at its new file so it can be added to the
    /// workspace.</summary>
    public static RawImage Save(RenderPipeline p, RawImage merged, string path, string kind,
        IEnumerable<string> sources, string info)
    {
        // The copy shares the pixel arrays with merged, so changes to either image's pixels show
        // in both.
        var img = WithPath(merged, path);
        byte[]? thumb = null;
        try
        {
            var s = new EditSettings();
            // k scales the longer side to 1024. For example, 8000×4000 gives k=0.128 and a
            // 1024×512 thumbnail. Max(1, …) keeps a very thin image from getting a zero dimension.
            double k = 1024.0 / Math.Max(img.Width, img.Height);
            var view = new PreviewView { X = 0, Y = 0, Width = img.Width, Height = img.Height,
                OutputWidth = Math.Max(1, (int)(img.Width * k)), OutputHeight = Math.Max(1, (int)(img.Height * k)),
                Histogram = false };
            var rendered = p.RenderPreview(img, s, view);
            thumb = ImageExporter.EncodeJpegBgra(rendered.Bgra, rendered.Width, rendered.Height, 88);
        }
        catch { /* thumbnail is optional; the file opens without one */ }
        LinearImageFile.Write(path, LinearImageFile.HeaderFor(img, img.Width, img.Height, kind, img.LensCorrected, sources, info), img.RgbaHalf, thumb);
        return img;
    }
}
