// Replacement for WPF's System.Windows.Media.Imaging bitmaps and decoder on Linux: a bitmap is a tight pixel
// buffer in one PixelFormat; decoding and format conversion go through Magick.NET (which also reads HEIC).
using System.Collections.ObjectModel;
using ImageMagick;

namespace System.Windows.Media.Imaging;

/// <summary>Pixels of one image, rows packed without padding.</summary>
public class BitmapSource
{
    internal BitmapSource(int width, int height, PixelFormat format, byte[] pixels)
    {
        PixelWidth = width; PixelHeight = height; Format = format; Pixels = pixels;
    }

    public int PixelWidth { get; }
    public int PixelHeight { get; }
    internal PixelFormat Format { get; }
    internal byte[] Pixels { get; }
    internal double DpiX { get; init; } = 96;
    internal double DpiY { get; init; } = 96;

    public static BitmapSource Create(int pixelWidth, int pixelHeight, double dpiX, double dpiY, PixelFormat pixelFormat,
        BitmapPalette? palette, Array pixels, int stride)
    {
        int row = pixelWidth * pixelFormat.BytesPerPixel;
        var buf = new byte[row * pixelHeight];
        for (int y = 0; y < pixelHeight; y++) Buffer.BlockCopy(pixels, y * stride, buf, y * row, row);
        return new BitmapSource(pixelWidth, pixelHeight, pixelFormat, buf) { DpiX = dpiX, DpiY = dpiY };
    }

    /// <summary>Copies the rows into <paramref name="pixels"/>, <paramref name="stride"/> bytes apart, from byte <paramref name="offset"/>.</summary>
    public void CopyPixels(Array pixels, int stride, int offset)
    {
        int row = PixelWidth * Format.BytesPerPixel;
        for (int y = 0; y < PixelHeight; y++) Buffer.BlockCopy(Pixels, y * row, pixels, offset + y * stride, row);
    }

    internal MagickImage ToMagick()
    {
        var image = new MagickImage();
        image.ReadPixels(Pixels, new PixelReadSettings((uint)PixelWidth, (uint)PixelHeight,
            Format.Sixteen ? StorageType.Short : StorageType.Char, Format.Map));
        if (Format.Sixteen) image.Depth = 16;
        image.Density = new Density(DpiX, DpiY, DensityUnit.PixelsPerInch);
        return image;
    }

    internal static byte[] PixelsOf(IMagickImage<byte> image, PixelFormat format)
    {
        using var px = image.GetPixelsUnsafe();
        return format.Sixteen
            ? Runtime.InteropServices.MemoryMarshal.AsBytes(px.ToShortArray(format.Map).AsSpan()).ToArray()
            : px.ToByteArray(format.Map)!;
    }
}

/// <summary>Only ever passed as null.</summary>
public sealed class BitmapPalette;

/// <summary>A bitmap with the metadata and colour profiles an encoder writes with it.</summary>
public sealed class BitmapFrame : BitmapSource
{
    BitmapFrame(BitmapSource source, BitmapMetadata? metadata, ReadOnlyCollection<ColorContext>? colorContexts)
        : base(source.PixelWidth, source.PixelHeight, source.Format, source.Pixels)
    {
        DpiX = source.DpiX; DpiY = source.DpiY; Metadata = metadata; ColorContexts = colorContexts;
    }

    internal BitmapMetadata? Metadata { get; }
    internal ReadOnlyCollection<ColorContext>? ColorContexts { get; }

    public static BitmapFrame Create(BitmapSource source) => new(source, null, null);

    public static BitmapFrame Create(BitmapSource source, BitmapSource? thumbnail, BitmapMetadata? metadata,
        ReadOnlyCollection<ColorContext>? colorContexts) => new(source, metadata, colorContexts);
}

/// <summary>A copy of a bitmap in another pixel format.</summary>
public sealed class FormatConvertedBitmap : BitmapSource
{
    public FormatConvertedBitmap(BitmapSource source, PixelFormat destinationFormat, BitmapPalette? destinationPalette, double alphaThreshold)
        : base(source.PixelWidth, source.PixelHeight, destinationFormat, Convert(source, destinationFormat)) { }

    static byte[] Convert(BitmapSource source, PixelFormat format)
    {
        using var image = source.ToMagick();
        return PixelsOf(image, format);
    }
}

public enum BitmapCreateOptions { None, PreservePixelFormat }

public enum BitmapCacheOption { Default, OnLoad }

/// <summary>Decodes an image file through Magick.NET; every frame comes out as 8-bit RGB.</summary>
public sealed class BitmapDecoder
{
    BitmapDecoder(ReadOnlyCollection<BitmapFrame> frames) => Frames = frames;

    public ReadOnlyCollection<BitmapFrame> Frames { get; }

    public static BitmapDecoder Create(Uri bitmapUri, BitmapCreateOptions createOptions, BitmapCacheOption cacheOption)
    {
        using var images = new MagickImageCollection(bitmapUri.LocalPath);
        return new(images.Select(i => BitmapFrame.Create(new BitmapSource((int)i.Width, (int)i.Height, PixelFormats.Rgb24,
            BitmapSource.PixelsOf(i, PixelFormats.Rgb24)))).ToList().AsReadOnly());
    }
}
