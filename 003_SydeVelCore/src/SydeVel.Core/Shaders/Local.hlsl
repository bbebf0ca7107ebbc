// Local tonality bases on the low-resolution warped image (RenderPipeline.ComputeBases). The analysis image holds
// the guide I = log2 luminance after exposure, I², the dark channel (airlight-normalised channel minimum) and the
// halation source (exposed luminance above a threshold). Self-guided filters of I give base channel 0 (coarse,
// shadows/highlights) and 1 (finer, clarity); the window-minimum dark channel gives channel 2 (dehaze transmission)
// and the blurred halation source channel 3.

cbuffer LocalCB : register(b0)
{
    int4 Size;      // w, h, filter radius, base channel written
    float4 Params;  // CSAnalyze: y = halation threshold, w = exposure multiplier; CSGuidedAB: x = eps
    float4 Atmos;   // airlight rgb
};

Texture2D<float4> Input : register(t0);
Texture2D<float4> Guide : register(t1);
Texture2D<float4> Bases : register(t2);
RWTexture2D<float4> Result : register(u0);

static const float3 LumaW = float3(0.2627, 0.6780, 0.0593);

float4 In(int2 p)
{
    return Input.Load(int3(clamp(p, 0, Size.xy - 1), 0));
}

bool Outside(uint3 id)
{
    return (int)id.x >= Size.x || (int)id.y >= Size.y;
}

// 1 in the base channel Size.w, 0 elsewhere.
float4 ChannelMask()
{
    return float4(Size.w == 0, Size.w == 1, Size.w == 2, Size.w == 3);
}

[numthreads(16, 16, 1)]
void CSAnalyze(uint3 id : SV_DispatchThreadID)
{
    if (Outside(id))
    {
        return;
    }
    float3 c = Input.Load(int3(id.xy, 0)).rgb;
    float y = max(dot(LumaW, c), 0) * Params.w;
    float i = log2(y + 1.0 / 1024);
    float3 n = c / max(Atmos.rgb, 1e-4);
    Result[id.xy] = float4(i, i * i, min(n.r, min(n.g, n.b)), max(y - Params.y, 0));
}

[numthreads(16, 16, 1)]
void CSBoxH(uint3 id : SV_DispatchThreadID)
{
    if (Outside(id))
    {
        return;
    }
    float4 s = 0;
    for (int k = -Size.z; k <= Size.z; k++)
    {
        s += In(int2(id.xy) + int2(k, 0));
    }
    Result[id.xy] = s / (2 * Size.z + 1);
}

[numthreads(16, 16, 1)]
void CSBoxV(uint3 id : SV_DispatchThreadID)
{
    if (Outside(id))
    {
        return;
    }
    float4 s = 0;
    for (int k = -Size.z; k <= Size.z; k++)
    {
        s += In(int2(id.xy) + int2(0, k));
    }
    Result[id.xy] = s / (2 * Size.z + 1);
}

[numthreads(16, 16, 1)]
void CSMinH(uint3 id : SV_DispatchThreadID)
{
    if (Outside(id))
    {
        return;
    }
    float4 m = In(int2(id.xy));
    for (int k = -Size.z; k <= Size.z; k++)
    {
        m = min(m, In(int2(id.xy) + int2(k, 0)));
    }
    Result[id.xy] = m;
}

[numthreads(16, 16, 1)]
void CSMinV(uint3 id : SV_DispatchThreadID)
{
    if (Outside(id))
    {
        return;
    }
    float4 m = In(int2(id.xy));
    for (int k = -Size.z; k <= Size.z; k++)
    {
        m = min(m, In(int2(id.xy) + int2(0, k)));
    }
    Result[id.xy] = m;
}

// Self-guided filter coefficients from the box means (E[I], E[I²]): a = var / (var + eps), b = (1 − a)·E[I].
[numthreads(16, 16, 1)]
void CSGuidedAB(uint3 id : SV_DispatchThreadID)
{
    if (Outside(id))
    {
        return;
    }
    float4 m = Input.Load(int3(id.xy, 0));
    float v = max(m.y - m.x * m.x, 0);
    float a = v / (v + Params.x);
    Result[id.xy] = float4(a, (1 - a) * m.x, 0, 0);
}

// Bases with channel Size.w = mean(a)·I + mean(b).
[numthreads(16, 16, 1)]
void CSGuidedOut(uint3 id : SV_DispatchThreadID)
{
    if (Outside(id))
    {
        return;
    }
    float2 ab = Input.Load(int3(id.xy, 0)).xy;
    float q = ab.x * Guide.Load(int3(id.xy, 0)).x + ab.y;
    Result[id.xy] = lerp(Bases.Load(int3(id.xy, 0)), q, ChannelMask());
}

// Bases with channel Size.w taken from the input.
[numthreads(16, 16, 1)]
void CSCopyChannels(uint3 id : SV_DispatchThreadID)
{
    if (Outside(id))
    {
        return;
    }
    Result[id.xy] = lerp(Bases.Load(int3(id.xy, 0)), Input.Load(int3(id.xy, 0)), ChannelMask());
}
