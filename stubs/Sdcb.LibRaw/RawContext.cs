// Replacement for Sdcb.LibRaw on Linux: a LibRaw handle (libraw_r 0.20.2) with the calls RawDecoder makes, and
// the non-public RawData view of libraw_data_t that RawDecoder reads by reflection.
using static Sdcb.LibRaw.LibRawNative;

namespace Sdcb.LibRaw;

/// <summary>One opened raw file (libraw_init + libraw_open_file); Dispose closes it.</summary>
public sealed class RawContext : IDisposable
{
    private IntPtr _h;
    private bool _thumbUnpacked;

    private RawContext(IntPtr h) => _h = h;

    public static RawContext OpenFile(string path)
    {
        var h = libraw_init(0);
        if (h == IntPtr.Zero) throw new InvalidOperationException("libraw_init failed");
        var ctx = new RawContext(h);
        try
        {
            Check(libraw_open_file(h, path), "open_file", path);
            CheckLayout(h);
            return ctx;
        }
        catch
        {
            ctx.Dispose();
            throw;
        }
    }

    public void Unpack() => Check(libraw_unpack(_h), "unpack");

    /// <summary>LibRaw 0.20 keeps a single thumbnail: only index 0.</summary>
    public void UnpackThumbnail(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNotEqual(index, 0);
        Check(libraw_unpack_thumb(_h), "unpack_thumb");
        _thumbUnpacked = true;
    }

    /// <summary>Reads the output parameters, lets <paramref name="configure"/> change them, writes them back and
    /// runs libraw_dcraw_process.</summary>
    public void DcrawProcess(Action<OutputParams> configure)
    {
        var p = new OutputParams
        {
            OutputColor = (LibRawColorSpace)At<int>(_h, OutputColor),
            Gamma = Array<double>(_h, Gamm, 6),
            OutputBps = At<int>(_h, OutputBps),
            Brightness = At<float>(_h, Bright),
            HighlightMode = At<int>(_h, Highlight),
            UserMultipliers = Array<float>(_h, UserMul, 4),
            UseCameraWb = At<int>(_h, UseCameraWb) != 0,
            UseAutoWb = At<int>(_h, UseAutoWb) != 0,
            UserFlip = At<int>(_h, UserFlip),
        };
        configure(p);
        libraw_set_output_color(_h, (int)p.OutputColor);
        libraw_set_gamma(_h, 0, (float)p.Gamma[0]);
        libraw_set_gamma(_h, 1, (float)p.Gamma[1]);
        libraw_set_output_bps(_h, p.OutputBps);
        libraw_set_bright(_h, p.Brightness);
        libraw_set_highlight(_h, p.HighlightMode);
        for (int i = 0; i < 4; i++)
        {
            libraw_set_user_mul(_h, i, p.UserMultipliers[i]);
        }

        unsafe // no setters in the 0.20 C API
        {
            *(int*)(_h + UseCameraWb) = p.UseCameraWb ? 1 : 0;
            *(int*)(_h + UseAutoWb) = p.UseAutoWb ? 1 : 0;
            *(int*)(_h + UserFlip) = p.UserFlip;
        }

        Check(libraw_dcraw_process(_h), "dcraw_process");
    }

    public ProcessedImage MakeDcrawMemoryImage()
    {
        var p = libraw_dcraw_make_mem_image(_h, out int errc);
        Check(p == IntPtr.Zero && errc == 0 ? -1 : errc, "dcraw_make_mem_image");
        return new ProcessedImage(p);
    }

    internal ProcessedImage MakeDcrawMemoryThumbnail(int index)
    {
        if (!_thumbUnpacked) UnpackThumbnail(index);
        var p = libraw_dcraw_make_mem_thumb(_h, out int errc);
        Check(p == IntPtr.Zero && errc == 0 ? -1 : errc, "dcraw_make_mem_thumb");
        return new ProcessedImage(p);
    }

    /// <summary>A fresh copy of the libraw_data_t blocks: accessors where LibRaw has them, offsets otherwise.</summary>
    internal LibRawData RawData
    {
        get
        {
            var ip = libraw_get_iparams(_h);
            var li = libraw_get_lensinfo(_h);
            var ot = libraw_get_imgother(_h);
            var rgbCam = new float[12];
            for (int i = 0; i < 12; i++)
            {
                rgbCam[i] = libraw_get_rgb_cam(_h, i / 4, i % 4);
            }

            var thumb = new Natives.LibRawThumbnailItem
            {
                Width = At<ushort>(_h, TWidth), Height = At<ushort>(_h, THeight),
                Format = (Natives.ThumbnailFormat)At<int>(_h, TFormat),
            };
            return new LibRawData
            {
                ImageSizes = new()
                {
                    Width = At<ushort>(_h, Width), Height = At<ushort>(_h, Height),
                    TopMargin = At<ushort>(_h, TopMargin), LeftMargin = At<ushort>(_h, LeftMargin),
                    RawPitch = At<uint>(_h, RawPitch), Flip = At<int>(_h, Flip),
                },
                ImageParams = new()
                {
                    Make = Str(ip, Make, 64), Model = Str(ip, Model, 64), Software = Str(ip, Software, 64),
                    NormalizedMake = Str(ip, NormalizedMake, 64), NormalizedModel = Str(ip, NormalizedModel, 64),
                    Colors = At<int>(ip, Colors), Filters = At<uint>(ip, Filters),
                },
                Color = new()
                {
                    CBlack = Array<uint>(_h, CBlack, CBlackCount), Black = At<uint>(_h, Black),
                    Maximum = (uint)libraw_get_color_maximum(_h),
                    CamMul = Enumerable.Range(0, 4).Select(i => libraw_get_cam_mul(_h, i)).ToArray(),
                    PreMul = Enumerable.Range(0, 4).Select(i => libraw_get_pre_mul(_h, i)).ToArray(),
                    RgbCam = rgbCam, CamXyz = Array<float>(_h, CamXyz, 12),
                },
                RawData = new() { RawImage = At<IntPtr>(_h, RawImage) },
                LensInfo = new()
                {
                    MinFocal = At<float>(li, MinFocal), MaxFocal = At<float>(li, MaxFocal),
                    LensMake = Str(li, LensMake, 128), Lens = Str(li, Lens, 128),
                    FocalLengthIn35mmFormat = At<ushort>(li, Focal35),
                    MakerNotes = new()
                    {
                        Lens = Str(li, MakerNotesLens, 128), MinFocal = At<float>(li, MakerNotesMinFocal),
                        MaxFocal = At<float>(li, MakerNotesMaxFocal),
                    },
                },
                OtherParams = new()
                {
                    IsoSpeed = At<float>(ot, Iso), Shutter = At<float>(ot, Shutter),
                    Aperture = At<float>(ot, Aperture), FocalLength = At<float>(ot, FocalLen),
                    Timestamp = At<long>(ot, Timestamp), Description = Str(ot, Desc, 512), Artist = Str(ot, Artist, 64),
                    ParsedGPS = new()
                    {
                        LatitudeDegrees = At<float>(ot, Gps), LatitudeMinutes = At<float>(ot, Gps + 4),
                        LatitudeSeconds = At<float>(ot, Gps + 8), LongitudeDegrees = At<float>(ot, Gps + 12),
                        LongitudeMinutes = At<float>(ot, Gps + 16), LongitudeSeconds = At<float>(ot, Gps + 20),
                        Altitude = At<float>(ot, Gps + 36), AltitudeReference = At<byte>(ot, Gps + 40),
                        LatitudeReference = At<byte>(ot, Gps + 41), LongitudeReference = At<byte>(ot, Gps + 42),
                        GPSParsed = At<byte>(ot, Gps + 44),
                    },
                },
                ThumbnailList = new()
                {
                    ThumbCount = At<uint>(_h, TLength) > 0 ? 1 : 0,
                    ThumbList = At<uint>(_h, TLength) > 0 ? [thumb] : [],
                },
            };
        }
    }

    public void Dispose()
    {
        if (_h != IntPtr.Zero) libraw_close(_h);
        _h = IntPtr.Zero;
    }
}

/// <summary>The libraw_data_t blocks as returned by <c>RawContext.RawData</c>.</summary>
public sealed class LibRawData
{
    public Natives.LibRawImageSizes ImageSizes;
    public Natives.LibRawImageParams ImageParams;
    public Natives.LibRawColorData Color;
    public Natives.LibRawRawData RawData;
    public Natives.LibRawLensInfo LensInfo;
    public Natives.LibRawImageOtherParams OtherParams;
    public Natives.LibRawThumbnailList ThumbnailList;
}

public static class LibRawExtensions
{
    /// <summary>The thumbnail at <paramref name="index"/> as JPEG or bitmap (unpacked first if needed).</summary>
    public static ProcessedImage ExportThumbnail(this RawContext ctx, int index) => ctx.MakeDcrawMemoryThumbnail(index);
}
