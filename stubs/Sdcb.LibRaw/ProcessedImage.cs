// Replacement for Sdcb.LibRaw on Linux: the processed image / thumbnail (libraw_processed_image_t) and the
// output parameters RawDecoder sets before dcraw_process.
namespace Sdcb.LibRaw;

/// <summary>An image from libraw_dcraw_make_mem_image / _thumb; Dispose frees it.</summary>
public sealed class ProcessedImage : IDisposable
{
    private IntPtr _p;

    internal ProcessedImage(IntPtr p) => _p = p;

    public ProcessedImageType ImageType => (ProcessedImageType)LibRawNative.At<int>(_p, 0);
    public int Height => LibRawNative.At<ushort>(_p, 4);
    public int Width => LibRawNative.At<ushort>(_p, 6);
    public int Channels => LibRawNative.At<ushort>(_p, 8);
    public int DataSize => LibRawNative.At<int>(_p, 12);
    public IntPtr DataPointer => _p + 16;

    public void Dispose()
    {
        if (_p != IntPtr.Zero) LibRawNative.libraw_dcraw_clear_mem(_p);
        _p = IntPtr.Zero;
    }
}

/// <summary>LibRaw_image_formats.</summary>
public enum ProcessedImageType
{
    Jpeg = 1,
    Bitmap = 2,
}

/// <summary>output_color values (0 = the camera's raw colour).</summary>
public enum LibRawColorSpace
{
    Raw = 0,
}

/// <summary>The libraw_output_params_t fields RawDecoder sets; see <see cref="RawContext.DcrawProcess"/>.</summary>
public sealed class OutputParams
{
    public LibRawColorSpace OutputColor;
    /// <summary>gamm[0..5]: power and toe slope (0..1 are the settable ones).</summary>
    public double[] Gamma = new double[6];
    public int OutputBps;
    public float Brightness;
    public int HighlightMode;
    public float[] UserMultipliers = new float[4];
    public bool UseCameraWb, UseAutoWb;
    /// <summary>-1 = the file's orientation.</summary>
    public int UserFlip;
}
