// Bayer demosaicing of the prepared CFA: bilinear, and RCD (Ratio Corrected Demosaicing, Luis Sanz Rodríguez,
// release 2.3) split into five passes. Sites beyond the edge are mirrored about the edge pixel, which keeps the
// CFA phase, so every pixel takes the full stencil.

cbuffer DemosaicCB : register(b0)
{
    int4 Size;      // w, h (ROI-relative FC coordinates)
    uint4 Pattern;  // LibRaw filters
};

Texture2D<float> Cfa : register(t0);
Texture2D<float4> HpfIn : register(t1);      // squared high-pass: V, H, P (NW-SE), Q (NE-SW)
Texture2D<float> LpfIn : register(t2);
Texture2D<float2> DirsIn : register(t3);     // VH_Dir, PQ_Dir
Texture2D<float> GreenIn : register(t4);
Texture2D<float4> PartialIn : register(t5);  // R and B complete at R/B sites

RWTexture2D<float4> RgbOut : register(u0);
RWTexture2D<float4> HpfOut : register(u1);
RWTexture2D<float> LpfOut : register(u2);
RWTexture2D<float2> DirsOut : register(u3);
RWTexture2D<float> GreenOut : register(u4);

static const float Eps = 1e-5;
static const float EpsSq = 1e-10;

// Colour (0 R, 1 G, 2 B, 3 G2) of a site, as LibRaw's FC(row, col).
uint FC(int2 p)
{
    return (Pattern.x >> ((((p.y << 1) & 14) | (p.x & 1)) << 1)) & 3;
}

// The RGB channel a site feeds, as a one-hot (G2 counts as G).
float3 Channel(int2 p)
{
    uint c = FC(p);
    return float3(c == 0, (c & 1) != 0, c == 2);
}

// Load address of a site, mirrored about the edge pixels.
int3 Site(int2 p)
{
    int2 m = Size.xy - 1;
    p = abs(p);
    p = m - abs(m - p);
    return int3(clamp(p, 0, m), 0);
}

float C(int2 p, int dx, int dy) { return Cfa.Load(Site(p + int2(dx, dy))); }
float G(int2 p, int dx, int dy) { return GreenIn.Load(Site(p + int2(dx, dy))); }
float4 Hpf(int2 p, int dx, int dy) { return HpfIn.Load(Site(p + int2(dx, dy))); }
float2 Dirs(int2 p, int dx, int dy) { return DirsIn.Load(Site(p + int2(dx, dy))); }
float4 Part(int2 p, int dx, int dy) { return PartialIn.Load(Site(p + int2(dx, dy))); }

// Colour-difference high-pass along (dx, dy), squared.
float SqHpf(int2 p, int dx, int dy)
{
    float v = (C(p, -3 * dx, -3 * dy) - C(p, -dx, -dy) - C(p, dx, dy) + C(p, 3 * dx, 3 * dy))
            - 3 * (C(p, -2 * dx, -2 * dy) + C(p, 2 * dx, 2 * dy)) + 6 * C(p, 0, 0);
    return v * v;
}

// The centre's direction, or the mean of its four diagonal neighbours when that one is more decided.
float Refine(float centre, float4 diag)
{
    float n = 0.25 * (diag.x + diag.y + diag.z + diag.w);
    return abs(0.5 - centre) < abs(0.5 - n) ? n : centre;
}

[numthreads(16, 16, 1)]
void CSBilinear(uint3 id : SV_DispatchThreadID)
{
    int2 p = int2(id.xy);
    if (p.x >= Size.x || p.y >= Size.y)
    {
        return;
    }
    float3 sum = 0;
    float3 n = 0;
    [unroll]
    for (int dy = -1; dy <= 1; dy++)
    {
        [unroll]
        for (int dx = -1; dx <= 1; dx++)
        {
            float3 k = Channel(p + int2(dx, dy));
            sum += C(p, dx, dy) * k;
            n += k;
        }
    }
    float3 own = Channel(p);
    RgbOut[p] = float4(lerp(sum / max(n, 1), C(p, 0, 0), own), 1);
}

// Step 1.1 / 4.0: squared V, H, P, Q colour-difference high-pass; step 2: low-pass filter.
[numthreads(16, 16, 1)]
void CSRcdPass1(uint3 id : SV_DispatchThreadID)
{
    int2 p = int2(id.xy);
    if (p.x >= Size.x || p.y >= Size.y)
    {
        return;
    }
    HpfOut[p] = float4(SqHpf(p, 0, 1), SqHpf(p, 1, 0), SqHpf(p, 1, 1), SqHpf(p, -1, 1));
    LpfOut[p] = 0.25 * C(p, 0, 0)
              + 0.125 * (C(p, 0, -1) + C(p, 0, 1) + C(p, -1, 0) + C(p, 1, 0))
              + 0.0625 * (C(p, -1, -1) + C(p, 1, -1) + C(p, -1, 1) + C(p, 1, 1));
}

// Step 1.2 / 4.1: V/H and P/Q directional discrimination.
[numthreads(16, 16, 1)]
void CSRcdPass2(uint3 id : SV_DispatchThreadID)
{
    int2 p = int2(id.xy);
    if (p.x >= Size.x || p.y >= Size.y)
    {
        return;
    }
    float v = max(EpsSq, Hpf(p, 0, -1).x + Hpf(p, 0, 0).x + Hpf(p, 0, 1).x);
    float h = max(EpsSq, Hpf(p, -1, 0).y + Hpf(p, 0, 0).y + Hpf(p, 1, 0).y);
    float pp = max(EpsSq, Hpf(p, -1, -1).z + Hpf(p, 0, 0).z + Hpf(p, 1, 1).z);
    float q = max(EpsSq, Hpf(p, 1, -1).w + Hpf(p, 0, 0).w + Hpf(p, -1, 1).w);
    DirsOut[p] = float2(v / (v + h), pp / (pp + q));
}

// Step 3: green at R and B sites from ratio-corrected cardinal estimates.
[numthreads(16, 16, 1)]
void CSRcdPass3(uint3 id : SV_DispatchThreadID)
{
    int2 p = int2(id.xy);
    if (p.x >= Size.x || p.y >= Size.y)
    {
        return;
    }
    float c0 = C(p, 0, 0);
    if ((FC(p) & 1) != 0)
    {
        GreenOut[p] = c0;
        return;
    }

    float n1 = C(p, 0, -1), s1 = C(p, 0, 1), w1 = C(p, -1, 0), e1 = C(p, 1, 0);
    float nGrad = Eps + abs(n1 - s1) + abs(c0 - C(p, 0, -2)) + abs(n1 - C(p, 0, -3)) + abs(C(p, 0, -2) - C(p, 0, -4));
    float sGrad = Eps + abs(s1 - n1) + abs(c0 - C(p, 0, 2)) + abs(s1 - C(p, 0, 3)) + abs(C(p, 0, 2) - C(p, 0, 4));
    float wGrad = Eps + abs(w1 - e1) + abs(c0 - C(p, -2, 0)) + abs(w1 - C(p, -3, 0)) + abs(C(p, -2, 0) - C(p, -4, 0));
    float eGrad = Eps + abs(e1 - w1) + abs(c0 - C(p, 2, 0)) + abs(e1 - C(p, 3, 0)) + abs(C(p, 2, 0) - C(p, 4, 0));

    float l0 = LpfIn.Load(Site(p));
    float nEst = n1 * 2 * l0 / (Eps + l0 + LpfIn.Load(Site(p + int2(0, -2))));
    float sEst = s1 * 2 * l0 / (Eps + l0 + LpfIn.Load(Site(p + int2(0, 2))));
    float wEst = w1 * 2 * l0 / (Eps + l0 + LpfIn.Load(Site(p + int2(-2, 0))));
    float eEst = e1 * 2 * l0 / (Eps + l0 + LpfIn.Load(Site(p + int2(2, 0))));

    float vEst = (sGrad * nEst + nGrad * sEst) / (nGrad + sGrad);
    float hEst = (wGrad * eEst + eGrad * wEst) / (eGrad + wGrad);

    float vh = Refine(Dirs(p, 0, 0).x,
        float4(Dirs(p, -1, -1).x, Dirs(p, 1, -1).x, Dirs(p, -1, 1).x, Dirs(p, 1, 1).x));
    GreenOut[p] = lerp(vEst, hEst, vh);
}

// Step 4.2: red at blue sites and blue at red sites along the P/Q diagonals.
[numthreads(16, 16, 1)]
void CSRcdPass4(uint3 id : SV_DispatchThreadID)
{
    int2 p = int2(id.xy);
    if (p.x >= Size.x || p.y >= Size.y)
    {
        return;
    }
    uint own = FC(p);
    float g0 = G(p, 0, 0);
    if ((own & 1) != 0)
    {
        RgbOut[p] = float4(0, g0, 0, 1);
        return;
    }

    // At an R or B site the diagonal neighbours hold the other colour.
    float nw = C(p, -1, -1), ne = C(p, 1, -1), sw = C(p, -1, 1), se = C(p, 1, 1);
    float nwGrad = Eps + abs(nw - se) + abs(nw - C(p, -3, -3)) + abs(g0 - G(p, -2, -2));
    float neGrad = Eps + abs(ne - sw) + abs(ne - C(p, 3, -3)) + abs(g0 - G(p, 2, -2));
    float swGrad = Eps + abs(sw - ne) + abs(sw - C(p, -3, 3)) + abs(g0 - G(p, -2, 2));
    float seGrad = Eps + abs(se - nw) + abs(se - C(p, 3, 3)) + abs(g0 - G(p, 2, 2));

    float nwEst = nw - G(p, -1, -1);
    float neEst = ne - G(p, 1, -1);
    float swEst = sw - G(p, -1, 1);
    float seEst = se - G(p, 1, 1);

    float pEst = (nwGrad * seEst + seGrad * nwEst) / (nwGrad + seGrad);
    float qEst = (neGrad * swEst + swGrad * neEst) / (neGrad + swGrad);

    float pq = Refine(Dirs(p, 0, 0).y,
        float4(Dirs(p, -1, -1).y, Dirs(p, 1, -1).y, Dirs(p, -1, 1).y, Dirs(p, 1, 1).y));
    float other = g0 + lerp(pEst, qEst, pq);
    float c0 = C(p, 0, 0);
    RgbOut[p] = own == 0 ? float4(c0, g0, other, 1) : float4(other, g0, c0, 1);
}

// Step 4.3: red and blue at green sites along V/H; the final RGB.
[numthreads(16, 16, 1)]
void CSRcdPass5(uint3 id : SV_DispatchThreadID)
{
    int2 p = int2(id.xy);
    if (p.x >= Size.x || p.y >= Size.y)
    {
        return;
    }
    float g0 = G(p, 0, 0);
    if ((FC(p) & 1) == 0)
    {
        RgbOut[p] = float4(max(Part(p, 0, 0).rgb, 0), 1);
        return;
    }

    // (R, B) at the cardinal neighbours, which are all R or B sites.
    float2 n1 = Part(p, 0, -1).rb, s1 = Part(p, 0, 1).rb, w1 = Part(p, -1, 0).rb, e1 = Part(p, 1, 0).rb;
    float2 nGrad = Eps + abs(g0 - G(p, 0, -2)) + abs(n1 - s1) + abs(n1 - Part(p, 0, -3).rb);
    float2 sGrad = Eps + abs(g0 - G(p, 0, 2)) + abs(s1 - n1) + abs(s1 - Part(p, 0, 3).rb);
    float2 wGrad = Eps + abs(g0 - G(p, -2, 0)) + abs(w1 - e1) + abs(w1 - Part(p, -3, 0).rb);
    float2 eGrad = Eps + abs(g0 - G(p, 2, 0)) + abs(e1 - w1) + abs(e1 - Part(p, 3, 0).rb);

    float2 nEst = n1 - G(p, 0, -1);
    float2 sEst = s1 - G(p, 0, 1);
    float2 wEst = w1 - G(p, -1, 0);
    float2 eEst = e1 - G(p, 1, 0);

    float2 vEst = (nGrad * sEst + sGrad * nEst) / (nGrad + sGrad);
    float2 hEst = (eGrad * wEst + wGrad * eEst) / (eGrad + wGrad);

    float vh = Refine(Dirs(p, 0, 0).x,
        float4(Dirs(p, -1, -1).x, Dirs(p, 1, -1).x, Dirs(p, -1, 1).x, Dirs(p, 1, 1).x));
    float2 rb = max(g0 + lerp(vEst, hEst, vh), 0);
    RgbOut[p] = float4(rb.x, g0, rb.y, 1);
}
