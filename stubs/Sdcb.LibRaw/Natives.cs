// Replacement for Sdcb.LibRaw on Linux: copies of the libraw_data_t blocks (LibRaw 0.20.2) with the fields that
// RawDecoder reads. A static class, so that `Natives.X` resolves from `using Sdcb.LibRaw;`.
namespace Sdcb.LibRaw;

public static class Natives
{
    /// <summary>libraw_image_sizes_t.</summary>
    public struct LibRawImageSizes
    {
        public ushort Width, Height, TopMargin, LeftMargin;
        /// <summary>Row stride of <see cref="LibRawRawData.RawImage"/> in bytes.</summary>
        public uint RawPitch;
        public int Flip;
    }

    /// <summary>libraw_iparams_t; empty strings come back as null.</summary>
    public struct LibRawImageParams
    {
        public string? Make, Model, NormalizedMake, NormalizedModel, Software;
        public int Colors;
        public uint Filters;
    }

    /// <summary>libraw_colordata_t.</summary>
    public struct LibRawColorData
    {
        /// <summary>0..3 per channel, 4/5 pattern width/height, 6.. pattern values.</summary>
        public uint[] CBlack;
        public uint Black, Maximum;
        public float[] CamMul, PreMul;
        /// <summary>3×4, row-major.</summary>
        public float[] RgbCam;
        /// <summary>4×3, row-major.</summary>
        public float[] CamXyz;
    }

    /// <summary>libraw_rawdata_t.</summary>
    public struct LibRawRawData
    {
        /// <summary>Bayer mosaic (ushort) including margins, after unpack; zero otherwise.</summary>
        public IntPtr RawImage;
    }

    /// <summary>libraw_lensinfo_t; empty strings come back as null.</summary>
    public struct LibRawLensInfo
    {
        public float MinFocal, MaxFocal;
        public string? LensMake, Lens;
        public ushort FocalLengthIn35mmFormat;
        public LibRawMakerNotesLens MakerNotes;
    }

    /// <summary>libraw_makernotes_lens_t.</summary>
    public struct LibRawMakerNotesLens
    {
        public string? Lens;
        public float MinFocal, MaxFocal;
    }

    /// <summary>libraw_imgother_t; Timestamp in Unix seconds.</summary>
    public struct LibRawImageOtherParams
    {
        public float IsoSpeed, Shutter, Aperture, FocalLength;
        public long Timestamp;
        public LibRawGPS ParsedGPS;
        public string? Description, Artist;
    }

    /// <summary>libraw_gps_info_t.</summary>
    public struct LibRawGPS
    {
        public float LatitudeDegrees, LatitudeMinutes, LatitudeSeconds;
        public float LongitudeDegrees, LongitudeMinutes, LongitudeSeconds;
        public float Altitude;
        public byte AltitudeReference, LatitudeReference, LongitudeReference, GPSParsed;
    }

    /// <summary>LibRaw 0.20 keeps one thumbnail (the one it chose): a list of at most one entry.</summary>
    public struct LibRawThumbnailList
    {
        public int ThumbCount;
        public LibRawThumbnailItem[] ThumbList;
    }

    public struct LibRawThumbnailItem
    {
        public ushort Width, Height;
        public ThumbnailFormat Format;
    }

    /// <summary>LibRaw_thumbnail_formats (known once the thumbnail is unpacked).</summary>
    public enum ThumbnailFormat
    {
        Unknown, Jpeg, Bitmap, Bitmap16, Layer, Rollei, H265,
    }
}
