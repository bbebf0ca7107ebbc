// Replacement for Sdcb.LibRaw on Linux: P/Invoke into Debian's thread-safe libraw_r (LibRaw 0.20.2) and the
// libraw_data_t byte offsets of that version (x86_64/arm64, LP64) for the fields no accessor function covers.
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace Sdcb.LibRaw;

internal static unsafe class LibRawNative
{
    private const string Lib = "libraw_r.so.20";

    // libraw_data_t offsets, LibRaw 0.20.2 (offsetof with the Debian headers).
    public const int RawHeight = 8, RawWidth = 10, Height = 12, Width = 14, TopMargin = 16, LeftMargin = 18,
        RawPitch = 24, Flip = 40;
    public const int IParams = 184, Make = 4, Model = 68, Software = 132, NormalizedMake = 196,
        NormalizedModel = 260, Colors = 340, Filters = 344; // idata fields relative to libraw_get_iparams
    public const int LensInfo = 624, MinFocal = 0, MaxFocal = 4, LensMake = 20, Lens = 148, Focal35 = 532,
        MakerNotesLens = 568, MakerNotesMinFocal = 816, MakerNotesMaxFocal = 820; // relative to libraw_get_lensinfo
    public const int Gamm = 5104, UserMul = 5152, Bright = 5172, Highlight = 5188, UseAutoWb = 5192,
        UseCameraWb = 5196, OutputColor = 5204, OutputBps = 5240, UserFlip = 5248;
    public const int CBlack = 136456, CBlackCount = 4104, Black = 152872, Maximum = 152880, CamMul = 153056,
        CamXyz = 153232;
    public const int Other = 192424, Iso = 0, Shutter = 4, Aperture = 8, FocalLen = 12, Timestamp = 16, Gps = 156,
        Desc = 204, Artist = 716; // relative to libraw_get_imgother
    public const int TFormat = 193224, TWidth = 193228, THeight = 193230, TLength = 193232, RawImage = 193256;

    static LibRawNative() => NativeLibrary.SetDllImportResolver(typeof(LibRawNative).Assembly, Resolve);

    private static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? path)
    {
        if (name != Lib) return IntPtr.Zero;
        foreach (var file in new[] { Lib, "libraw_r.so" })
        {
            if (NativeLibrary.TryLoad(file, assembly, path, out var handle)) return handle;
        }

        throw new DllNotFoundException("libraw_r.so.20 (LibRaw 0.20, Debian package libraw20) was not found");
    }

    [DllImport(Lib)] public static extern IntPtr libraw_init(uint flags);
    [DllImport(Lib)] public static extern int libraw_open_file(IntPtr lr, [MarshalAs(UnmanagedType.LPUTF8Str)] string file);
    [DllImport(Lib)] public static extern int libraw_unpack(IntPtr lr);
    [DllImport(Lib)] public static extern int libraw_unpack_thumb(IntPtr lr);
    [DllImport(Lib)] public static extern int libraw_dcraw_process(IntPtr lr);
    [DllImport(Lib)] public static extern IntPtr libraw_dcraw_make_mem_image(IntPtr lr, out int errc);
    [DllImport(Lib)] public static extern IntPtr libraw_dcraw_make_mem_thumb(IntPtr lr, out int errc);
    [DllImport(Lib)] public static extern void libraw_dcraw_clear_mem(IntPtr img);
    [DllImport(Lib)] public static extern void libraw_close(IntPtr lr);
    [DllImport(Lib)] public static extern IntPtr libraw_strerror(int code);
    [DllImport(Lib)] public static extern IntPtr libraw_version();
    [DllImport(Lib)] public static extern int libraw_get_raw_width(IntPtr lr);
    [DllImport(Lib)] public static extern int libraw_get_raw_height(IntPtr lr);
    [DllImport(Lib)] public static extern float libraw_get_cam_mul(IntPtr lr, int index);
    [DllImport(Lib)] public static extern float libraw_get_pre_mul(IntPtr lr, int index);
    [DllImport(Lib)] public static extern float libraw_get_rgb_cam(IntPtr lr, int index1, int index2);
    [DllImport(Lib)] public static extern int libraw_get_color_maximum(IntPtr lr);
    [DllImport(Lib)] public static extern IntPtr libraw_get_iparams(IntPtr lr);
    [DllImport(Lib)] public static extern IntPtr libraw_get_lensinfo(IntPtr lr);
    [DllImport(Lib)] public static extern IntPtr libraw_get_imgother(IntPtr lr);
    [DllImport(Lib)] public static extern void libraw_set_output_color(IntPtr lr, int value);
    [DllImport(Lib)] public static extern void libraw_set_gamma(IntPtr lr, int index, float value);
    [DllImport(Lib)] public static extern void libraw_set_output_bps(IntPtr lr, int value);
    [DllImport(Lib)] public static extern void libraw_set_bright(IntPtr lr, float value);
    [DllImport(Lib)] public static extern void libraw_set_highlight(IntPtr lr, int value);
    [DllImport(Lib)] public static extern void libraw_set_user_mul(IntPtr lr, int index, float value);

    /// <summary>Throws with LibRaw's message when a call returned an error code.</summary>
    public static void Check(int rc, string call, string? file = null)
    {
        if (rc != 0)
        {
            throw new InvalidOperationException(
                $"LibRaw {call} failed ({rc}: {Marshal.PtrToStringUTF8(libraw_strerror(rc))}){(file != null ? ": " + file : "")}");
        }
    }

    public static T At<T>(IntPtr p, int offset) where T : unmanaged => *(T*)(p + offset);

    public static T[] Array<T>(IntPtr p, int offset, int count) where T : unmanaged
        => new ReadOnlySpan<T>((void*)(p + offset), count).ToArray();

    /// <summary>A fixed char[max] field; null when empty.</summary>
    public static string? Str(IntPtr p, int offset, int max)
    {
        var bytes = new ReadOnlySpan<byte>((void*)(p + offset), max);
        int n = bytes.IndexOf((byte)0);
        return n == 0 ? null : Encoding.UTF8.GetString(n < 0 ? bytes : bytes[..n]);
    }

    /// <summary>
    /// Compares offset reads with LibRaw's own accessors: a libraw_r of another layout fails here with a clear
    /// error instead of returning garbage.
    /// </summary>
    public static void CheckLayout(IntPtr lr)
    {
        bool ok = libraw_get_iparams(lr) == lr + IParams && libraw_get_lensinfo(lr) == lr + LensInfo &&
                  libraw_get_imgother(lr) == lr + Other &&
                  libraw_get_raw_width(lr) == At<ushort>(lr, RawWidth) &&
                  libraw_get_raw_height(lr) == At<ushort>(lr, RawHeight) &&
                  libraw_get_color_maximum(lr) == At<int>(lr, Maximum);
        for (int i = 0; i < 4; i++)
        {
            ok &= libraw_get_cam_mul(lr, i).Equals(At<float>(lr, CamMul + i * 4));
        }

        if (!ok)
        {
            throw new InvalidOperationException(
                $"libraw_r {Marshal.PtrToStringUTF8(libraw_version())} does not have the libraw_data_t layout of " +
                "LibRaw 0.20.2 that this Sdcb.LibRaw replacement reads by offset");
        }
    }
}
