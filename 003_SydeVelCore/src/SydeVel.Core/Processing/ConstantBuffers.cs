using System.Numerics;

namespace SydeVel.Core.Processing;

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
