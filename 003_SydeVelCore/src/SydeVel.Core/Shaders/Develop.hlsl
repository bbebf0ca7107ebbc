// The develop pass: warped linear Rec.2020 working image → display-referred linear Rec.709 (sRGB primaries,
// which OutputCB's matrix starts from). Order: dehaze, exposure, shadows/highlights and clarity against the
// local bases, the tone curve (per channel, in Rec.2020), HSL bands, vibrance and saturation, then on
// sRGB-encoded values the film look with its curve, the user curve and the 3D LUT, and back in linear light
// vignette and grain. For HDR export the alpha carries the gain (stops) of the HDR rendition over the SDR one.

cbuffer DevelopCB : register(b0)
{
    int4 Size;
    float4 BaseMap;      // output px → 0..1 within the crop (bases)
    float4 Tone0;        // exposure (EV), shadows, highlights, clarity
    float4 Tone1;        // dehaze, contrast exponent, white, blacks offset
    float4 Tone2;        // vibrance, saturation, film strength, black pivot
    float4 Atmos;        // airlight rgb, dehaze on
    float4 Hsl[8];       // per band: hue shift (rad), saturation, luminance
    float4 FilmMat0;     // film matrix rows
    float4 FilmMat1;
    float4 FilmMat2;
    float4 SplitShadow;  // shadow tint rgb, balance
    float4 SplitHigh;    // highlight tint rgb, film saturation
    float4 Mono;         // mix rgb, monochrome on
    float4 Bloom;        // halation tint rgb, amount
    float4 Vignette;     // amount, midpoint, roundness 0..1, feather
    float4 VignetteMap;  // output px → 0..1 within the crop
    float4 Grain;        // amplitude, roughness, seed, on
    float4 GrainMap;     // output px → grain cells
    float4 Luts;         // LUT strength, LUT size, user curve on, film curve on
    float4 Hdr;          // HDR headroom (stops), 0 for SDR; w = gain weight (y, z unused)
    float4 Misc;         // crop aspect, film on
};

Texture2D<float4> Src : register(t0);
Texture2D<float4> Bases : register(t1);
Texture1D<float4> UserCurve : register(t2);
Texture1D<float4> FilmCurve : register(t3);
Texture3D<float4> Lut : register(t4);
RWTexture2D<float4> Developed : register(u0);
SamplerState LinearClamp : register(s0);

static const float3 Luma2020 = float3(0.2627, 0.6780, 0.0593);
static const float3 Luma709 = float3(0.2126, 0.7152, 0.0722);
// Inverse of ColorMath.Rec709ToRec2020.
static const float3x3 Rec2020To709 = float3x3(
    1.6604910, -0.5876411, -0.0728499,
    -0.1245505, 1.1328999, -0.0083494,
    -0.0181508, -0.1005789, 1.1187297);
static const float BandHue[9] = { 0, 30, 60, 120, 180, 240, 270, 300, 360 };

// sRGB transfer, odd-symmetric so out-of-gamut values survive the round trip.
float3 Encode(float3 c)
{
    float3 a = abs(c);
    return sign(c) * lerp(1.055 * pow(a, 1 / 2.4) - 0.055, a * 12.92, step(a, 0.0031308));
}

float3 Decode(float3 e)
{
    float3 a = abs(e);
    return sign(e) * lerp(pow((a + 0.055) / 1.055, 2.4), a / 12.92, step(a, 0.04045));
}

// y = white·x^C / (x^C + black^C): maps 0.18 to 0.18 and saturates at white.
float3 ToneCurve(float3 x, float white, float contrast, float black)
{
    float3 xc = pow(max(x, 0), contrast);
    return white * xc / (xc + pow(black, contrast));
}

// 1024-entry curve texture, 0..1 across its texel centres.
float CurveU(float v)
{
    return saturate(v) * (1023.0 / 1024) + 0.5 / 1024;
}

uint Hash(uint2 p, uint seed)
{
    uint h = p.x * 0x8da6b343u ^ p.y * 0xd8163841u ^ seed * 0xcb1ab31fu;
    h ^= h >> 16;
    h *= 0x7feb352du;
    h ^= h >> 15;
    h *= 0x846ca68bu;
    h ^= h >> 16;
    return h;
}

// Value noise, roughly −1..1, exact per-cell hash at integer cell centres.
float Noise(float2 cell, uint seed)
{
    float2 q = cell - 0.5;
    int2 i = int2(floor(q));
    float2 f = q - i;
    f = f * f * (3 - 2 * f);
    float4 v = float4(Hash(uint2(i), seed), Hash(uint2(i + int2(1, 0)), seed),
        Hash(uint2(i + int2(0, 1)), seed), Hash(uint2(i + int2(1, 1)), seed)) * (2.0 / 4294967295.0) - 1;
    return lerp(lerp(v.x, v.y, f.x), lerp(v.z, v.w, f.x), f.y);
}

[numthreads(16, 16, 1)]
void CSDevelop(uint3 id : SV_DispatchThreadID)
{
    if ((int)id.x >= Size.x || (int)id.y >= Size.y)
    {
        return;
    }
    float2 p = id.xy + 0.5;
    float4 src = Src.Load(int3(id.xy, 0));
    float3 c = src.rgb;
    float4 base = Bases.SampleLevel(LinearClamp, p * BaseMap.xy + BaseMap.zw, 0);

    // Dehaze on scene radiance: I = J·t + A·(1 − t), t from the dark channel; negative amounts add haze.
    if (Atmos.w > 0.5)
    {
        float t = max(1 - 0.95 * base.z, 0.1);
        float3 clear = max((c - Atmos.rgb) / t + Atmos.rgb, 0);
        c = Tone1.x >= 0 ? lerp(c, clear, Tone1.x) : lerp(c, Atmos.rgb, -0.4 * Tone1.x);
    }

    // Exposure, then shadows/highlights from the coarse base (stops from mid grey) and clarity from the
    // difference of the fine and coarse bases.
    c *= exp2(Tone0.x);
    float u = base.x - log2(0.18);
    float stops = Tone0.y * 1.5 * (1 - smoothstep(-4, 0.5, u))
        + Tone0.z * 1.5 * smoothstep(-0.5, 3, u)
        + Tone0.w * 0.8 * clamp(base.y - base.x, -2, 2);
    c *= exp2(stops);

    // Tone curve; the HDR rendition uses the same curve with its white raised by the headroom.
    float3 t = ToneCurve(c, Tone1.z, Tone1.y, Tone2.w);
    t = (t - Tone1.w) / (1 - Tone1.w);
    float gain = 0;
    if (Hdr.x > 0)
    {
        float y = dot(Luma2020, c);
        float white = Tone1.z * exp2(Hdr.x);
        float black = 0.18 * pow(max(white / 0.18 - 1, 1e-3), 1 / Tone1.y);
        float ys = ToneCurve(y, Tone1.z, Tone1.y, Tone2.w).x;
        float yh = ToneCurve(y, white, Tone1.y, black).x;
        gain = Hdr.w * max(log2((yh + 1e-4) / (ys + 1e-4)), 0);
    }
    c = mul(Rec2020To709, t);

    // HSL bands (piecewise linear between the band hues), vibrance and saturation; neutrals are left alone.
    float mx = max(c.r, max(c.g, c.b));
    float mn = min(c.r, min(c.g, c.b));
    float sat = mx > 1e-6 ? saturate((mx - mn) / mx) : 0;
    float hue = degrees(atan2(1.7320508 * (c.g - c.b), 2 * c.r - c.g - c.b));
    hue += hue < 0 ? 360 : 0;
    float3 band = 0;
    [unroll]
    for (int i = 0; i < 8; i++)
    {
        float f = (hue - BandHue[i]) / (BandHue[i + 1] - BandHue[i]);
        band = f >= 0 && f < 1 ? lerp(Hsl[i].xyz, Hsl[(i + 1) % 8].xyz, f) : band;
    }
    band *= smoothstep(0, 0.15, sat);
    // hue rotation about the grey axis
    float sn, cs;
    sincos(band.x, sn, cs);
    float m = (c.r + c.g + c.b) / 3;
    float3 v = c - m;
    c = m + v * cs + float3(v.b - v.g, v.r - v.b, v.g - v.r) * (sn * 0.5773503);
    float y709 = dot(Luma709, c);
    c = y709 + (c - y709) * ((1 + band.y) * (1 + Tone2.y) * (1 + Tone2.x * (1 - sat)));
    c *= 1 + band.z;

    float3 e = Encode(c);
    if (Misc.y > 0.5)
    {
        float3 f = float3(dot(FilmMat0.xyz, c), dot(FilmMat1.xyz, c), dot(FilmMat2.xyz, c));
        f += Bloom.rgb * (Bloom.w * base.w);
        float fy = dot(Luma709, f);
        f = fy + (f - fy) * SplitHigh.w;
        f = Mono.w > 0.5 ? dot(Mono.rgb, f) : f;
        float3 fe = Encode(f);
        float l = saturate(dot(Luma709, fe) + 0.5 * SplitShadow.w);
        fe += SplitShadow.rgb * ((1 - l) * (1 - l)) + SplitHigh.rgb * (l * l);
        if (Luts.w > 0.5)
        {
            fe = float3(FilmCurve.SampleLevel(LinearClamp, CurveU(fe.r), 0).r,
                FilmCurve.SampleLevel(LinearClamp, CurveU(fe.g), 0).g,
                FilmCurve.SampleLevel(LinearClamp, CurveU(fe.b), 0).b);
        }
        e = lerp(e, fe, Tone2.z);
    }
    if (Luts.z > 0.5)
    {
        // levels and curves; values beyond 0..1 continue linearly
        e = float3(UserCurve.SampleLevel(LinearClamp, CurveU(e.r), 0).r,
            UserCurve.SampleLevel(LinearClamp, CurveU(e.g), 0).g,
            UserCurve.SampleLevel(LinearClamp, CurveU(e.b), 0).b) + (e - saturate(e));
    }
    if (Luts.x > 0)
    {
        float3 l = Lut.SampleLevel(LinearClamp, saturate(e) * ((Luts.y - 1) / Luts.y) + 0.5 / Luts.y, 0).rgb;
        e = lerp(e, l, Luts.x);
    }
    c = Decode(e);

    // Post-crop vignette: ±2 stops at the corners; roundness runs from the frame's shape to a circle.
    if (Vignette.x != 0)
    {
        float2 q = abs(p * VignetteMap.xy + VignetteMap.zw - 0.5) * 2;
        q *= lerp(float2(1, 1), float2(Misc.x, 1) / max(Misc.x, 1), Vignette.z);
        float n = 2 + 2 * saturate(1 - 2 * Vignette.z);
        float d = pow(pow(q.x, n) + pow(q.y, n), 1 / n);
        float r0 = 0.3 + Vignette.y;
        c *= exp2(2 * Vignette.x * smoothstep(r0 - 0.5 * Vignette.w, r0 + 0.5 * Vignette.w, d));
    }

    // Grain: multiplicative value noise, finer octave mixed in by roughness.
    if (Grain.w > 0.5)
    {
        float2 cell = p * GrainMap.xy + GrainMap.zw;
        uint seed = (uint)Grain.z;
        float g = lerp(Noise(cell, seed), Noise(cell * 2.3 + 17.5, seed + 1), 0.6 * Grain.y);
        c *= max(1 + 2.5 * Grain.x * g, 0);
    }

    Developed[id.xy] = float4(c, Hdr.x > 0 ? gain : src.a);
}
