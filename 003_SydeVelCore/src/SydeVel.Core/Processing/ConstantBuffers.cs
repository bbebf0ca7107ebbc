/*
 * Plain structs laid out to match HLSL constant buffers for the GPU stages: prepare, demosaic,
 * color, denoise, develop, local, output, warp, retouch and resize. I4 and U4 mirror int4 and
 * uint4, and Vector4 mirrors float4. Each member therefore fills whole 16-byte registers, and
 * every struct's size is a multiple of 16. Field order and types must match the shader
 * declarations, because reordering or inserting a field shifts every later register.
 */
using System.Numerics;

namespace SydeVel.Core.Processing;

/// <summary>HLSL int4.</summary>
public struct I4(int x, int y, int z, int w)
{
    public int X = x, Y = y, Z = z, W = w;
}

/// <summary>HLSL uint4.</summary>
public struct U4(uint x, uint y, uint z, uint w)
{
    public uint X = x, Y = y, Z = z, W = w;
}

public struct PrepareCB
{
    public I4 Size;
    public I4 Offset;
    public U4 Pattern;
    public Vector4 Black;
    public Vector4 InvRange;
    public Vector4 WbMul;
}

public struct ColorCB
{
    public I4 Size;
    public Vector4 ClipLevels;
    public Vector4 M0;
    public Vector4 M1;
    public Vector4 M2;
    public U4 Mode;
}

public struct DemosaicCB
{
    public I4 Size;
    public U4 Pattern;
}

public struct DenoiseCB
{
    public I4 Size;
    public Vector4 Params;
    public Vector4 ThreshY;
    public Vector4 Thresh;
}

public unsafe struct DevelopCB
{
    public I4 Size;
    public Vector4 BaseMap;
    public Vector4 Tone0;
    public Vector4 Tone1;
    public Vector4 Tone2;
    public Vector4 Atmos;
    /// <summary>
    /// The 32 floats form 8 float4 registers, one per band, holding hue, saturation, luminance and
    /// a zero pad.
    /// </summary>
    public fixed float Hsl[32];
    public Vector4 FilmMat0;
    public Vector4 FilmMat1;
    public Vector4 FilmMat2;
    public Vector4 SplitShadow;
    public Vector4 SplitHigh;
    public Vector4 Mono;
    public Vector4 Bloom;
    public Vector4 Vignette;
    public Vector4 VignetteMap;
    public Vector4 Grain;
    public Vector4 GrainMap;
    public Vector4 Luts;
    public Vector4 Hdr;
    public Vector4 Misc;

    /// <summary>
    /// band must be between 0 and 7; a fixed buffer has no bounds check, so a larger band writes
    /// into the fields after Hsl.
    /// </summary>
    public void SetHsl(int band, float hue, float sat, float lum)
    {
        Hsl[band * 4] = hue;
        Hsl[band * 4 + 1] = sat;
        Hsl[band * 4 + 2] = lum;
        // Clears the pad slot so that no leftover value reaches the shader.
        Hsl[band * 4 + 3] = 0;
    }
}

public struct LocalCB
{
    public I4 Size;
    public Vector4 Params;
    public Vector4 Atmos;
}

public struct OutputCB
{
    public I4 Size;
    public Vector4 Sharpen;
    public Vector4 Out0;
    public Vector4 Out1;
    public Vector4 Out2;
    public Vector4 Trc;
    public Vector4 Background;
}

public struct WarpCB
{
    public I4 OutSize;
    public Vector4 OutToT0;
    public Vector4 OutToT1;
    public Vector4 H0;
    public Vector4 H1;
    public Vector4 H2;
    public Vector4 Lens0;
    public Vector4 Lens1;
    public Vector4 TcaR;
    public Vector4 TcaB;
    public Vector4 Vig;
    public Vector4 OToS0;
    public Vector4 OToS1;
    public Vector4 SrcMap;
    public Vector4 Misc;
    public Vector4 Misc2;
}

public struct RetouchCB
{
    public I4 Size;
    public Vector4 Map;
}

public struct ResizeCB
{
    public I4 RSize;
    public Vector4 RScale;
}
