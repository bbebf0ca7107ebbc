// Sensor data → normalised, white-balanced camera RGB (or CFA), and the 2× box reduction between levels.

cbuffer PrepareCB : register(b0)
{
    int4 Size;      // output w, h; sensor (or source) w, h
    int4 Offset;    // sensor x, y of output (0, 0); pattern-black width, height
    uint4 Pattern;  // LibRaw filters; 1 when a pattern-black table is bound
    float4 Black;   // per CFA colour (R, G, B, G2)
    float4 InvRange;
    float4 WbMul;   // (R, G, B, G); a channel saturates at its multiplier
};

Texture2D<uint> RawBayer : register(t0);
StructuredBuffer<float> PatternBlack : register(t1);
Texture2D<uint4> RawRgba : register(t2);
Texture2D<float4> DownSrc : register(t3);
Texture2D<float4> RawHalf : register(t4);

RWTexture2D<float> CfaOut : register(u0);
RWTexture2D<float4> RgbOut : register(u1);

// Colour (0 R, 1 G, 2 B, 3 G2) of a sensor site, as LibRaw's FC(row, col).
uint FC(int x, int y)
{
    return (Pattern.x >> ((((y << 1) & 14) | (x & 1)) << 1)) & 3;
}

// Normalised and white-balanced value of the sensor site (x, y), and its colour as a one-hot (R, G, B, G2).
float SensorValue(int x, int y, out float4 c)
{
    uint f = FC(x, y);
    c = float4(f == 0, f == 1, f == 2, f == 3);
    float v = (float)RawBayer.Load(int3(x, y, 0)) - dot(Black, c);
    if (Pattern.y != 0)
    {
        v -= PatternBlack[((uint)y % (uint)Offset.w) * (uint)Offset.z + (uint)x % (uint)Offset.z];
    }
    return saturate(v * dot(InvRange, c)) * dot(WbMul, c);
}

[numthreads(16, 16, 1)]
void CSPrepareCfa(uint3 id : SV_DispatchThreadID)
{
    if ((int)id.x >= Size.x || (int)id.y >= Size.y)
    {
        return;
    }
    float4 c;
    CfaOut[id.xy] = SensorValue((int)id.x + Offset.x, (int)id.y + Offset.y, c);
}

// One pixel per 2×2 sensor block: R, mean of the greens, B.
[numthreads(16, 16, 1)]
void CSHalfSize(uint3 id : SV_DispatchThreadID)
{
    if ((int)id.x >= Size.x || (int)id.y >= Size.y)
    {
        return;
    }
    float3 sum = 0;
    float3 n = 0;
    [unroll]
    for (int i = 0; i < 4; i++)
    {
        float4 c;
        float v = SensorValue((int)id.x * 2 + Offset.x + (i & 1), (int)id.y * 2 + Offset.y + (i >> 1), c);
        float3 k = float3(c.x, c.y + c.w, c.z);
        sum += v * k;
        n += k;
    }
    RgbOut[id.xy] = float4(sum / max(n, 1), 1);
}

[numthreads(16, 16, 1)]
void CSLinearRgb(uint3 id : SV_DispatchThreadID)
{
    if ((int)id.x >= Size.x || (int)id.y >= Size.y)
    {
        return;
    }
    float3 v = (float3)RawRgba.Load(int3(id.xy, 0)).rgb - Black.rgb;
    RgbOut[id.xy] = float4(saturate(v * InvRange.rgb) * WbMul.rgb, 1);
}

// Camera-linear float data (HDR merge, panorama) is already normalised and unbounded: no range, no clip.
[numthreads(16, 16, 1)]
void CSLinearRgbFloat(uint3 id : SV_DispatchThreadID)
{
    if ((int)id.x >= Size.x || (int)id.y >= Size.y)
    {
        return;
    }
    RgbOut[id.xy] = float4(RawHalf.Load(int3(id.xy, 0)).rgb * WbMul.rgb, 1);
}

// 2×2 box average; the right and bottom edges of an odd-sized source repeat their last texel.
[numthreads(16, 16, 1)]
void CSDownsample2x(uint3 id : SV_DispatchThreadID)
{
    if ((int)id.x >= Size.x || (int)id.y >= Size.y)
    {
        return;
    }
    int x0 = (int)id.x * 2;
    int y0 = (int)id.y * 2;
    int x1 = min(x0 + 1, Size.z - 1);
    int y1 = min(y0 + 1, Size.w - 1);
    float4 s = DownSrc.Load(int3(x0, y0, 0)) + DownSrc.Load(int3(x1, y0, 0))
             + DownSrc.Load(int3(x0, y1, 0)) + DownSrc.Load(int3(x1, y1, 0));
    RgbOut[id.xy] = s * 0.25;
}
