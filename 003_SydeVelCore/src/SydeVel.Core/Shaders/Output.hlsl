// Output pass: display-referred linear Rec.709 → sharpened, converted to the output colour space and transfer,
// written as B,G,R,A for the preview (kind 0, with histogram, clipping warning and spot visualisation) or as
// R,G,B,A for export (kind 1; with HDR headroom the alpha is the normalised gain-map value). CSResize is the
// separable Lanczos-3 resample used before the export output.

cbuffer OutputCB : register(b0)
{
    int4 Size;          // w, h, kind (0 preview, 1 export), flags (1 clipping warning, 2 histogram, 4 visualize spots)
    float4 Sharpen;     // amount, radius (px), threshold, masking
    float4 Out0;        // linear sRGB → linear output space rows
    float4 Out1;
    float4 Out2;
    float4 Trc;         // transfer (0 sRGB piecewise, 1 gamma, 2 linear), gamma, 0, HDR headroom (stops; 0.001 = SDR)
    float4 Background;  // shown where the image does not cover the frame
};

cbuffer ResizeCB : register(b1)
{
    int4 RSize;    // target w, h, source w, h
    float4 RScale; // source px per target px, 1 = horizontal pass (0 = vertical)
};

Texture2D<float4> Src : register(t0);
Texture2D<float4> ResizeSrc : register(t1);
RWTexture2D<unorm float4> PreviewOut : register(u0);
RWTexture2D<unorm float4> ExportOut : register(u1);
RWByteAddressBuffer Hist : register(u2);
RWTexture2D<float4> Resized : register(u3);

static const float3 Luma709 = float3(0.2126, 0.7152, 0.0722);

float Luma(int2 p)
{
    return dot(Luma709, Src.Load(int3(clamp(p, 0, Size.xy - 1), 0)).rgb);
}

// sRGB transfer, odd-symmetric (sharpening works on encoded luma).
float Enc(float v)
{
    float a = abs(v);
    return sign(v) * (a <= 0.0031308 ? a * 12.92 : 1.055 * pow(a, 1 / 2.4) - 0.055);
}

float Dec(float v)
{
    float a = abs(v);
    return sign(v) * (a <= 0.04045 ? a / 12.92 : pow((a + 0.055) / 1.055, 2.4));
}

float3 Transfer(float3 c)
{
    if (Trc.x > 1.5)
    {
        return c;
    }
    float3 a = max(c, 0);
    float3 g = pow(a, 1 / Trc.y);
    return Trc.x > 0.5 ? g : lerp(1.055 * g - 0.055, a * 12.92, step(a, 0.0031308));
}

[numthreads(16, 16, 1)]
void CSOutput(uint3 id : SV_DispatchThreadID)
{
    if ((int)id.x >= Size.x || (int)id.y >= Size.y)
    {
        return;
    }
    int2 p = int2(id.xy);
    int flags = Size.w;
    float4 s = Src.Load(int3(p, 0));
    float3 c = s.rgb;
    bool hdr = Trc.w > 0.0015;

    // Unsharp mask on encoded luma: Gaussian of σ = radius, soft threshold, masked towards edges.
    float edges = 0;
    if (Sharpen.x > 0 || (flags & 4) != 0)
    {
        float sigma = max(Sharpen.y, 0.5);
        int k = min((int)ceil(2 * sigma), 4);
        float bs = 0;
        float ws = 0;
        for (int dy = -k; dy <= k; dy++)
        {
            for (int dx = -k; dx <= k; dx++)
            {
                float w = exp(-(dx * dx + dy * dy) / (2 * sigma * sigma));
                bs += w * Luma(p + int2(dx, dy));
                ws += w;
            }
        }
        float y = dot(Luma709, c);
        float ye = Enc(y);
        float d = ye - Enc(bs / ws);
        edges = saturate(abs(d) * 8);
        float2 grad = float2(Enc(Luma(p + int2(1, 0))) - Enc(Luma(p - int2(1, 0))),
            Enc(Luma(p + int2(0, 1))) - Enc(Luma(p - int2(0, 1))));
        float mask = lerp(1, saturate(length(grad) * 10), Sharpen.w);
        float ys = Dec(ye + Sharpen.x * mask * sign(d) * max(abs(d) - Sharpen.z, 0));
        c *= y > 1e-5 ? max(ys, 0) / y : 1;
    }

    float3 o = float3(dot(Out0.xyz, c), dot(Out1.xyz, c), dot(Out2.xyz, c));
    float3 e = Transfer(o);
    float alpha = 1;
    if (hdr)
    {
        // Develop's alpha is the HDR/SDR gain in stops; encode it as GainMapMetadata expects
        // (offsets 1/64, gamma 1, 0..headroom).
        float ys = max(dot(Luma709, c), 0);
        alpha = saturate(log2((ys * exp2(s.a) + 1.0 / 64) / (ys + 1.0 / 64)) / Trc.w);
    }
    else
    {
        e = lerp(Background.rgb, e, saturate(s.a));
    }

    if ((flags & 2) != 0)
    {
        uint3 bins = (uint3)round(saturate(e) * 255);
        uint l = (uint)round(saturate(dot(Luma709, e)) * 255);
        Hist.InterlockedAdd(bins.r * 4, 1u);
        Hist.InterlockedAdd((256 + bins.g) * 4, 1u);
        Hist.InterlockedAdd((512 + bins.b) * 4, 1u);
        Hist.InterlockedAdd((768 + l) * 4, 1u);
    }
    if ((flags & 4) != 0)
    {
        e = edges;
    }
    if ((flags & 1) != 0)
    {
        // the pixels that fill bin 255 (any channel) or bin 0 (all channels)
        e = any(e >= 254.5 / 255) ? float3(1, 0, 0) : all(e < 0.5 / 255) ? float3(0, 0, 1) : e;
    }

    if (Size.z == 0)
    {
        PreviewOut[p] = float4(saturate(e).bgr, 1);
    }
    else
    {
        ExportOut[p] = float4(saturate(e), alpha);
    }
}

float Lanczos3(float x)
{
    x = abs(x);
    if (x < 1e-5)
    {
        return 1;
    }
    float px = 3.14159265 * x;
    return x < 3 ? 3 * sin(px) * sin(px / 3) / (px * px) : 0;
}

[numthreads(16, 16, 1)]
void CSResize(uint3 id : SV_DispatchThreadID)
{
    if ((int)id.x >= RSize.x || (int)id.y >= RSize.y)
    {
        return;
    }
    bool horizontal = RScale.y > 0.5;
    int n = horizontal ? RSize.z : RSize.w;
    float center = ((horizontal ? id.x : id.y) + 0.5) * RScale.x;
    float stretch = max(RScale.x, 1);
    int i0 = (int)floor(center - 3 * stretch);
    int i1 = (int)ceil(center + 3 * stretch);
    float4 sum = 0;
    float wsum = 0;
    for (int i = i0; i <= i1; i++)
    {
        float w = Lanczos3((i + 0.5 - center) / stretch);
        int j = clamp(i, 0, n - 1);
        sum += w * ResizeSrc.Load(int3(horizontal ? int2(j, id.y) : int2(id.x, j), 0));
        wsum += w;
    }
    Resized[id.xy] = sum / wsum;
}
