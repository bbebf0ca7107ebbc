// Spot retouch on the working image (source coordinates, before the warp). Clone copies the source disc;
// heal adds to it the colour difference between the target's and the source's boundary, sampled on a ring of
// 32 angles (CSRing, one group per spot) and interpolated inside the disc by inverse squared distance.

cbuffer RetouchCB : register(b0)
{
    int4 Size;    // working image w, h, spot count
    float4 Map;   // x: scale of the working image; yz: its origin (full-resolution px × scale)
};

struct Spot
{
    float2 Target;  // full-resolution sensor px
    float Radius;
    float Feather;  // soft share of the radius
    float2 Source;
    float Opacity;
    float Mode;     // 0 heal, 1 clone
};

Texture2D<float4> Src : register(t0);
StructuredBuffer<Spot> Spots : register(t1);
StructuredBuffer<float4> RingIn : register(t2);
RWTexture2D<float4> Retouched : register(u0);
RWStructuredBuffer<float4> Ring : register(u1);
SamplerState LinearClamp : register(s0);

#define RING 32

// Bilinear sample at a continuous working-image position (pixel centres at +0.5).
float4 At(float2 pos)
{
    return Src.SampleLevel(LinearClamp, pos / float2(Size.xy), 0);
}

float2 ToWork(float2 fullRes)
{
    return fullRes * Map.x - Map.yz;
}

[numthreads(RING, 1, 1)]
void CSRing(uint3 gid : SV_GroupID, uint3 tid : SV_GroupThreadID)
{
    if ((int)gid.x >= Size.z)
    {
        return;
    }
    Spot s = Spots[gid.x];
    float a = tid.x * (6.2831853 / RING);
    float2 dir = float2(cos(a), sin(a));
    float r = s.Radius * Map.x;
    float2 t = ToWork(s.Target);
    float2 o = ToWork(s.Source);
    float4 d = 0;
    [unroll]
    for (int k = -1; k <= 1; k++)
    {
        float2 q = dir * (r * (1 + 0.1 * k) + 0.5 * k);
        d += At(t + q) - At(o + q);
    }
    Ring[gid.x * RING + tid.x] = d / 3;
}

[numthreads(16, 16, 1)]
void CSApply(uint3 id : SV_DispatchThreadID)
{
    if ((int)id.x >= Size.x || (int)id.y >= Size.y)
    {
        return;
    }
    float2 p = id.xy + 0.5;
    float4 c = Src.Load(int3(id.xy, 0));
    for (int i = 0; i < Size.z; i++)
    {
        Spot s = Spots[i];
        float r = s.Radius * Map.x;
        float2 o = p - ToWork(s.Target);
        float d = length(o);
        if (d >= r)
        {
            continue;
        }
        float4 v = At(ToWork(s.Source) + o);
        if (s.Mode < 0.5)
        {
            float4 corr = 0;
            float ws = 0;
            for (int k = 0; k < RING; k++)
            {
                float a = k * (6.2831853 / RING);
                float2 q = float2(cos(a), sin(a)) * r - o;
                float w = 1 / max(dot(q, q), 1e-4 * r * r);
                corr += w * RingIn[i * RING + k];
                ws += w;
            }
            v += corr / ws;
        }
        c = lerp(c, v, s.Opacity * (1 - smoothstep(r * (1 - s.Feather), r, d)));
    }
    Retouched[id.xy] = c;
}
