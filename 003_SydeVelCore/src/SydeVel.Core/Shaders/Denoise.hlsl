// Noise reduction on the linear Rec.2020 working image. The channels are square-root encoded (close to
// variance-stabilised for photon noise) and split into luma and two colour differences; luma is filtered by
// non-local means or a bilateral filter, and an à-trous B3-spline wavelet shrinks luma and/or chroma detail
// scale by scale. CSFromYcc restores part of the original luma detail and returns to linear RGB.

cbuffer DenoiseCB : register(b0)
{
    int4 Size;      // w, h, à-trous hole step (1 << scale), scale index
    float4 Params;  // x: NLM / bilateral strength; y: share of the original luma detail restored;
                    // z: share of the removed wavelet detail kept; w: 1 at the first scale (no accumulated detail yet)
    float4 ThreshY;
    float4 Thresh;  // à-trous soft thresholds: x luma, y chroma
};

Texture2D<float4> YccIn : register(t0);
Texture2D<float4> YccRef : register(t1);
Texture2D<float4> DetailIn : register(t2);
RWTexture2D<float4> YccOut : register(u0);
RWTexture2D<float4> DetailOut : register(u1);

static const float3 LumaW = float3(0.2627, 0.6780, 0.0593);
static const float B3[5] = { 1.0 / 16, 4.0 / 16, 6.0 / 16, 4.0 / 16, 1.0 / 16 };

#ifndef NLM_SEARCH
#define NLM_SEARCH 6
#endif
#ifndef NLM_PATCH
#define NLM_PATCH 1
#endif
#define NLM_R (NLM_SEARCH + NLM_PATCH)
#define NLM_T (16 + 2 * NLM_R)

groupshared float Tile[NLM_T * NLM_T];

float4 Fetch(int2 p)
{
    return YccIn.Load(int3(clamp(p, 0, Size.xy - 1), 0));
}

bool Outside(uint3 id)
{
    return (int)id.x >= Size.x || (int)id.y >= Size.y;
}

[numthreads(16, 16, 1)]
void CSToYcc(uint3 id : SV_DispatchThreadID)
{
    if (Outside(id))
    {
        return;
    }
    float3 c = YccIn.Load(int3(id.xy, 0)).rgb;
    float3 e = sign(c) * sqrt(abs(c));
    float y = dot(LumaW, e);
    YccOut[id.xy] = float4(y, e.b - y, e.r - y, 1);
}

[numthreads(16, 16, 1)]
void CSFromYcc(uint3 id : SV_DispatchThreadID)
{
    if (Outside(id))
    {
        return;
    }
    float4 v = YccIn.Load(int3(id.xy, 0));
    float y = lerp(v.x, YccRef.Load(int3(id.xy, 0)).x, Params.y);
    float r = y + v.z;
    float b = y + v.y;
    float g = (y - LumaW.r * r - LumaW.b * b) / LumaW.g;
    float3 e = float3(r, g, b);
    YccOut[id.xy] = float4(e * abs(e), 1);
}

// Non-local means on luma: (2·NLM_SEARCH+1)² candidates compared by (2·NLM_PATCH+1)² patches from a
// groupshared tile; chroma passes through.
[numthreads(16, 16, 1)]
void CSNlm(uint3 id : SV_DispatchThreadID, uint3 gid : SV_GroupID, uint3 tid : SV_GroupThreadID, uint gi : SV_GroupIndex)
{
    int2 origin = int2(gid.xy) * 16 - NLM_R;
    for (uint i = gi; i < NLM_T * NLM_T; i += 256)
    {
        Tile[i] = Fetch(origin + int2(i % NLM_T, i / NLM_T)).x;
    }
    GroupMemoryBarrierWithGroupSync();
    if (Outside(id))
    {
        return;
    }

    int c = (tid.y + NLM_R) * NLM_T + tid.x + NLM_R;
    float invH2 = 1 / max(Params.x * Params.x, 1e-10);
    float sum = 0;
    float wsum = 0;
    [loop]
    for (int dy = -NLM_SEARCH; dy <= NLM_SEARCH; dy++)
    {
        [loop]
        for (int dx = -NLM_SEARCH; dx <= NLM_SEARCH; dx++)
        {
            int q = c + dy * NLM_T + dx;
            float d = 0;
            [unroll]
            for (int py = -NLM_PATCH; py <= NLM_PATCH; py++)
            {
                [unroll]
                for (int px = -NLM_PATCH; px <= NLM_PATCH; px++)
                {
                    float t = Tile[c + py * NLM_T + px] - Tile[q + py * NLM_T + px];
                    d += t * t;
                }
            }
            float w = exp(-d * invH2 / ((2 * NLM_PATCH + 1) * (2 * NLM_PATCH + 1)));
            sum += w * Tile[q];
            wsum += w;
        }
    }
    float4 v = Fetch(int2(id.xy));
    YccOut[id.xy] = float4(sum / wsum, v.yzw);
}

// Bilateral filter on luma: 7×7 Gaussian (σ 2 px) weighted by luma similarity (σ = Params.x).
[numthreads(16, 16, 1)]
void CSBilateral(uint3 id : SV_DispatchThreadID)
{
    if (Outside(id))
    {
        return;
    }
    int2 p = int2(id.xy);
    float4 v = Fetch(p);
    float invR = 1 / max(2 * Params.x * Params.x, 1e-10);
    float sum = 0;
    float wsum = 0;
    [unroll]
    for (int dy = -3; dy <= 3; dy++)
    {
        [unroll]
        for (int dx = -3; dx <= 3; dx++)
        {
            float y = Fetch(p + int2(dx, dy)).x;
            float t = y - v.x;
            float w = exp(-(dx * dx + dy * dy) / 8.0 - t * t * invR);
            sum += w * y;
            wsum += w;
        }
    }
    YccOut[id.xy] = float4(sum / wsum, v.yzw);
}

// One à-trous scale: u0 = B3-smoothed input (holes of Size.z), u1 = accumulated detail + this scale's
// detail after soft thresholding (luma alone, chroma as a pair).
[numthreads(16, 16, 1)]
void CSAtrous(uint3 id : SV_DispatchThreadID)
{
    if (Outside(id))
    {
        return;
    }
    int2 p = int2(id.xy);
    float4 s = 0;
    [unroll]
    for (int j = 0; j < 5; j++)
    {
        [unroll]
        for (int i = 0; i < 5; i++)
        {
            s += B3[i] * B3[j] * Fetch(p + int2(i - 2, j - 2) * Size.z);
        }
    }
    float3 d = Fetch(p).xyz - s.xyz;
    float dy = sign(d.x) * max(abs(d.x) - Thresh.x, 0);
    float cm = length(d.yz);
    float2 dc = d.yz * (max(cm - Thresh.y, 0) / max(cm, 1e-8));
    float3 kept = lerp(float3(dy, dc), d, Params.z);
    float3 acc = Params.w > 0.5 ? float3(0, 0, 0) : DetailIn.Load(int3(p, 0)).xyz;
    YccOut[id.xy] = float4(s.xyz, 1);
    DetailOut[id.xy] = float4(acc + kept, 0);
}

// Coarse residual plus the accumulated (thresholded) detail.
[numthreads(16, 16, 1)]
void CSAtrousCombine(uint3 id : SV_DispatchThreadID)
{
    if (Outside(id))
    {
        return;
    }
    float3 v = YccIn.Load(int3(id.xy, 0)).xyz + DetailIn.Load(int3(id.xy, 0)).xyz;
    YccOut[id.xy] = float4(v, 1);
}
