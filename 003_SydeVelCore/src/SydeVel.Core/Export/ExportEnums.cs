/*
 * Option sets for export: existing-file handling, output format, metadata kept, resize rule, TIFF
 * compression and watermark corner. Explicit values fix each member's integer, so reordering
 * members does not change their numbers.
 */
namespace SydeVel.Core.Export;

public enum ExistingFilePolicy
{
    AddSuffix = 0,
    Overwrite = 1,
    Skip = 2,
}

public enum ExportFormat
{
    Jpeg = 0,
    JpegUltraHdr = 1,
    HeicGainMap = 2,
    Tiff = 3,
    Png = 4,
    WebP = 5,
    Avif = 6,
    Heic = 7,
    Jxl = 8,
}

public enum MetadataMode
{
    All = 0,
    AllExceptLocation = 1,
    CopyrightOnly = 2,
    None = 3,
}

public enum ResizeMode
{
    None = 0,
    LongEdge = 1,
    ShortEdge = 2,
    Width = 3,
    Height = 4,
    Fit = 5,
    Megapixels = 6,
    Percent = 7,
}

public enum TiffCompression
{
    None = 0,
    Lzw = 1,
    Zip = 2,
}

public enum WatermarkPosition
{
    TopLeft = 0,
    TopRight = 1,
    BottomLeft = 2,
    BottomRight = 3,
    Center = 4,
}
