using System;
using SydeVel.Core.Color;

namespace SydeVel.Core.Raw;

/// <summary>
/// A decoded, sensor-resolution RAW image. Bayer cameras stay as the raw mosaic (native levels, un-clipped);
/// linearization and demosaic happen in the pipeline. Foveon come back as camera RGB directly.
/// </summary>
public sealed class RawImage
{
    public required string Path { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }

    // ---- Bayer data ----
    public bool IsBayer { get; init; }

    /// <summary>Mosaic values in native sensor levels (0..<see cref="White"/> relative to black).</summary>
    public ushort[]? Bayer { get; init; }

    /// <summary>
    /// CFA pattern code from LibRaw; set only for Bayer images.
    /// </summary>
    public uint Filters { get; init; }

    /// <summary>Black level per CFA color (R, G, B, G2), in native levels.</summary>
    public float[] Black { get; init; } = new float[4];

    /// <summary>Optional per-pattern-position black offsets (position = (y%H)*W + (x%W)), native levels.</summary>
    public float[]? PatternBlack { get; init; }

    /// <summary>
    /// Both 0 whenever PatternBlack is null.
    /// </summary>
    public int PatternWidth { get; init; }
    public int PatternHeight { get; init; }

    /// <summary>White (saturation) level, native levels.</summary>
    public float White { get; init; } = 65535;

    /// <summary>As-shot WB multipliers for R, G, B channels (normalized so G = 1).</summary>
    public Vec3 CameraMultipliers { get; init; } = new(1, 1, 1);

    /// <summary>Daylight WB multipliers (normalized so G = 1).</summary>
    public Vec3 DaylightMultipliers { get; init; } = new(1, 1, 1);

    /// <summary>XYZ → camera RGB matrix from LibRaw.</summary>
    public Mat3 XyzToCam { get; init; } = Mat3.Identity;

    /// <summary>Camera RGB → sRGB matrix from LibRaw (unity-balanced as computed by the library).</summary>
    public Mat3 RgbCam { get; init; } = Mat3.Identity;

    // ---- already-demosaiced data (Foveon / Leaf / some others) ----
    /// <summary>RGBA16 pixels in camera color, native levels.</summary>
    public ushort[]? Rgba { get; init; }

    // ---- float data (radiance images from the HDR merge; values are linear and unbounded) ----
    public Half[]? RgbaHalf { get; init; }

    public bool IsHdr { get; init; }

    /// <summary>True once vignetting (and TCA) were already removed at load time.</summary>
    public bool LensCorrected { get; init; }

    /// <summary>
    /// Only 5 and 6 swap width and height in OrientedSize.
    /// </summary>
    public int Flip { get; init; }

    public RawMetadata Metadata { get; init; } = new();

    /// <summary>
    /// Every buffer element is two bytes: a 6000×4000 mosaic is 48,000,000 bytes.
    /// </summary>
    public long MemoryBytes => (Bayer?.Length ?? 0) * 2L + (Rgba?.Length ?? 0) * 2L + (RgbaHalf?.Length ?? 0) * 2L;

    /// <summary>
    /// A zero XyzToCam means no color data; click white balance refuses such images.
    /// </summary>
    public bool HasColorMatrix => !XyzToCam.IsZero;

    /// <summary>Orientation as EXIF: the displayed size after transpose.</summary>
    public (int Width, int Height) OrientedSize => Flip is 5 or 6 ? (Height, Width) : (Width, Height);
}
