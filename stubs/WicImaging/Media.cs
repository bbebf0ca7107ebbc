// Replacement for WPF's System.Windows.Media PixelFormat, PixelFormats and ColorContext on Linux:
// a pixel format is the ImageMagick channel map its bytes are read with.
namespace System.Windows.Media;

/// <summary>A pixel layout: ImageMagick channel map ("P" skips a byte) and bytes per pixel.</summary>
public readonly struct PixelFormat
{
    internal PixelFormat(string map, int bytesPerPixel) { Map = map; BytesPerPixel = bytesPerPixel; }

    internal string Map { get; }
    internal int BytesPerPixel { get; }
    /// <summary>Two bytes per channel.</summary>
    internal bool Sixteen => BytesPerPixel == 2 * Map.Length;
}

public static class PixelFormats
{
    public static PixelFormat Bgr24 { get; } = new("BGR", 3);
    public static PixelFormat Bgr32 { get; } = new("BGRP", 4);
    public static PixelFormat Gray8 { get; } = new("I", 1);
    public static PixelFormat Rgb24 { get; } = new("RGB", 3);
    public static PixelFormat Rgb48 { get; } = new("RGB", 6);
}

/// <summary>An ICC profile read from a file.</summary>
public sealed class ColorContext
{
    public ColorContext(Uri profileUri) => Profile = File.ReadAllBytes(profileUri.LocalPath);

    internal byte[] Profile { get; }
}
