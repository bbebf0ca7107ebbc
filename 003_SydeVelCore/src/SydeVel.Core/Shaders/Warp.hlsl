// Geometry warp: output pixel → T → C → lens distortion and TCA → O → S → source texel, with vignetting.
// The same chain as GeometryModel.MapTToS (its doc comment lists the steps). Output stays linear.

cbuffer WarpCB : register(b0)
{
    int4 OutSize;     // output w, h; source w, h
    float4 OutToT0;   // affine rows: output px → T
    float4 OutToT1;
    float4 H0;        // homography T → C
    float4 H1;
    float4 H2;
    float4 Lens0;     // centre x, y; NormScale; distortion model
    float4 Lens1;     // distortion terms; ManualK
    float4 TcaR;      // model; vr, cr, br
    float4 TcaB;      // ManualRed; vb, cb, bb
    float4 Vig;       // pa k1, k2, k3; VigAmount
    float4 OToS0;     // affine rows: O → S
    float4 OToS1;
    float4 SrcMap;    // level scale; 0; ROI origin at the level
    float4 Misc;      // ManualBlue, ManualVignetteEv, InvHalfDiagonal, SensorWidth
    float4 Misc2;     // SensorHeight
};

Texture2D<float4> Src : register(t0);
RWTexture2D<float4> Dst : register(u0);
SamplerState LinearClamp : register(s0);

// Recorded / corrected radius factor at corrected distance dist (px) from the centre.
float Factor(float dist)
{
    float r = dist * Lens0.z;
    float r2 = r * r;
    float f = 1;
    int model = (int)Lens0.w;
    if (model == 1)
    {
        f = 1 - Lens1.x + Lens1.x * r2;
    }
    else if (model == 2)
    {
        f = 1 + Lens1.x * r2 + Lens1.y * r2 * r2;
    }
    else if (model == 3)
    {
        f = Lens1.x * r2 * r + Lens1.y * r2 + Lens1.z * r + 1 - Lens1.x - Lens1.y - Lens1.z;
    }
    float rho = dist * Misc.z;
    return f * (1 + Lens1.w * rho * rho);
}

float2 OToS(float2 o)
{
    return float2(dot(OToS0.xyz, float3(o, 1)), dot(OToS1.xyz, float3(o, 1)));
}

float4 Fetch(float2 s)
{
    return Src.SampleLevel(LinearClamp, (s * SrcMap.x - SrcMap.zw) / float2(OutSize.zw), 0);
}

[numthreads(16, 16, 1)]
void CSWarp(uint3 id : SV_DispatchThreadID)
{
    if ((int)id.x >= OutSize.x || (int)id.y >= OutSize.y)
    {
        return;
    }
    float3 p = float3(id.xy + 0.5, 1);
    float3 t = float3(dot(OutToT0.xyz, p), dot(OutToT1.xyz, p), 1);
    float3 h = float3(dot(H0.xyz, t), dot(H1.xyz, t), dot(H2.xyz, t));
    float2 d = h.xy / h.z - Lens0.xy;
    float dist = length(d);
    float f = Factor(dist);
    float2 od = d * f;
    float2 o = Lens0.xy + od;

    float rd = dist * Lens0.z * f;
    float kR = TcaR.y + TcaR.z * rd + TcaR.w * rd * rd + TcaB.x;
    float kB = TcaB.y + TcaB.z * rd + TcaB.w * rd * rd + Misc.x;

    float2 s = OToS(o);
    if (h.z <= 0 || s.x < 0 || s.y < 0 || s.x > Misc.w || s.y > Misc2.x)
    {
        Dst[id.xy] = 0;
        return;
    }
    float3 rgb = float3(Fetch(OToS(Lens0.xy + od * kR)).r, Fetch(s).g, Fetch(OToS(Lens0.xy + od * kB)).b);

    float rho2 = dot(od, od) * Misc.z * Misc.z;
    float v = (Vig.x + (Vig.y + Vig.z * rho2) * rho2) * rho2;
    float gain = pow(max(1 + v, 0.05), -Vig.w) * exp2(Misc.y * rho2);
    Dst[id.xy] = float4(rgb * gain, 1);
}
