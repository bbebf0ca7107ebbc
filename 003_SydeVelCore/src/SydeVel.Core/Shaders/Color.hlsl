// White-balanced camera RGB → working space (linear Rec.2020), with highlight handling.

cbuffer ColorCB : register(b0)
{
    int4 Size;
    float4 ClipLevels;  // per-channel clip level after WB (R, G, B), and their minimum
    float4 M0;          // camera → working matrix rows
    float4 M1;
    float4 M2;
    uint4 Mode;         // x: 0 clip, 1 reconstruct, 2 pass through (camera-linear / HDR)
};

Texture2D<float4> CamIn : register(t0);
RWTexture2D<float4> WorkOut : register(u0);

// Achromatic axis plus two colour-difference axes (dcraw's highlight blend space), and its inverse.
static const float3x3 ToLab = float3x3(
    1.0 / 3, 1.0 / 3, 1.0 / 3,
    0.8660254, -0.8660254, 0,
    -0.5, -0.5, 1);
static const float3x3 FromLab = float3x3(
    1, 0.5773503, -1.0 / 3,
    1, -0.5773503, -1.0 / 3,
    1, 0, 2.0 / 3);

// Clipped pixels keep the brightness and hue of the unclipped values and take the colourfulness of the values
// clipped at the lowest channel level; the blend fades in as the most saturated channel nears its own clip level.
float3 Reconstruct(float3 rgb)
{
    float3 lab = mul(ToLab, rgb);
    float3 clipped = mul(ToLab, min(rgb, ClipLevels.w));
    float full = dot(lab.yz, lab.yz);
    float ratio = full > 1e-12 ? sqrt(dot(clipped.yz, clipped.yz) / full) : 1;
    float3 blended = mul(FromLab, float3(lab.x, lab.yz * ratio));
    float t = smoothstep(0.9, 1.0, max(max(rgb.r / ClipLevels.r, rgb.g / ClipLevels.g), rgb.b / ClipLevels.b));
    return any(rgb > ClipLevels.w) ? lerp(rgb, blended, t) : rgb;
}

[numthreads(16, 16, 1)]
void CSCameraToWorking(uint3 id : SV_DispatchThreadID)
{
    if ((int)id.x >= Size.x || (int)id.y >= Size.y)
    {
        return;
    }
    float3 rgb = CamIn.Load(int3(id.xy, 0)).rgb;
    if (Mode.x == 0)
    {
        rgb = min(rgb, ClipLevels.w);
    }
    else if (Mode.x == 1)
    {
        rgb = Reconstruct(rgb);
    }
    WorkOut[id.xy] = float4(dot(M0.xyz, rgb), dot(M1.xyz, rgb), dot(M2.xyz, rgb), 1);
}
