// Linux replacements, compiled into the net10.0 build of the core only: the load order of two native libraries.
// OpenCvSharp's linux-x64 runtime (libOpenCvSharpExtern.so) exports a libjpeg of its own and, through GTK, also loads
// Debian's libjpeg.so.62, which LibRaw (stubs/Sdcb.LibRaw) uses for embedded JPEG previews. When OpenCV is loaded
// first, libjpeg.so.62's calls into itself bind to OpenCV's copy and LibRaw's preview unpacking can crash. Loading
// libraw_r (and with it libjpeg.so.62) as soon as the core loads keeps libjpeg.so.62 bound to itself.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

#pragma warning disable CA2255 // the order has to be set before any of the core's code runs

namespace SydeVel.Core;

internal static class NativeLoadOrder
{
    [ModuleInitializer]
    internal static void LoadLibRawBeforeOpenCv() => NativeLibrary.TryLoad("libraw_r.so.20", out _);
}
