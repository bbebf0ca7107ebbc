/*
 * Builds monotone tone curves from control points and bakes them into 1024-entry RGBA float
 * tables. Each MonotoneCurve fixes its tangents once in its constructor and is then evaluated for
 * each sample. BakeUser chains levels and curves and carries out-of-range values through, while
 * BakeCurves chains only the master and channel curves.
 */
namespace SydeVel.Core.Processing;

using SydeVel.Core.Settings;

/// <summary>Monotone-cubic (Fritsch-Carlson) spline over control points in 0..1. Outside the range the curve holds its end values.</summary>
public sealed class MonotoneCurve
{
     private readonly double[] _x, _y, _m;

     public MonotoneCurve(IReadOnlyList<CurvePoint> points)
     {
          // Sorting keeps _x ascending, as the binary search in Evaluate needs; points whose X
          // values agree to six decimals collapse into the first one, so no segment has zero
          // width.
          var p = points.OrderBy(p => p.X).GroupBy(p => Math.Round(p.X, 6)).Select(g => g.First()).ToList();
          if (p.Count == 0) { p = [new CurvePoint(0, 0), new CurvePoint(1, 1)]; }
          // A lone point gets a twin 0.001 to its right at the same height, which gives a flat
          // curve.
          if (p.Count == 1) { p.Add(new CurvePoint(p[0].X + 1e-3, p[0].Y)); }
          int n = p.Count;
          _x = [.. p.Select(p => p.X)]; _y = [.. p.Select(p => p.Y)];
          _m = new double[n];
          var d = new double[n - 1]; // segment slopes
          for (int i = 0; i < n - 1; i++) { d[i] = (_y[i + 1] - _y[i]) / Math.Max(_x[i + 1] - _x[i], 1e-9); }
          _m[0] = d[0]; _m[n - 1] = d[n - 2];
          // Interior tangents average the neighbouring slopes, but drop to zero where the slope
          // changes sign, so the curve does not overshoot at a local extremum.
          for (int i = 1; i < n - 1; i++) { _m[i] = d[i - 1] * d[i] <= 0 ? 0 : (d[i - 1] + d[i]) / 2; }
          for (int i = 0; i < n - 1; i++)
          {
               if (Math.Abs(d[i]) < 1e-12) { _m[i] = 0; _m[i + 1] = 0; continue; }
               double a = _m[i] / d[i], b = _m[i + 1] / d[i], s = a * a + b * b;
               // Limiting a² + b² to 9 keeps the segment monotone: with slope 1 and both tangents
               // at 3, s = 18 and t ≈ 0.707, so both tangents become about 2.12.
               if (s > 9) { double t = 3 / Math.Sqrt(s); _m[i] = t * a * d[i]; _m[i + 1] = t * b * d[i]; }
          }
     }

     public double Evaluate(double x)
     {
          int n = _x.Length;
          if (x <= _x[0]) { return _y[0] + _m[0] * (x - _x[0]) * 0; }
          if (x >= _x[n - 1]) { return _y[n - 1]; }
          int i = Array.BinarySearch(_x, x);
          // On a miss, ~i is the insertion index, so subtracting one gives the segment whose left
          // end lies below x.
          if (i < 0) { i = ~i - 1; }
          i = Math.Clamp(i, 0, n - 2);
          double h = _x[i + 1] - _x[i], t = (x - _x[i]) / h, t2 = t * t, t3 = t2 * t;
          // Uses the cubic Hermite basis on t in 0..1, with the tangents scaled by the segment
          // width h.
          return (2 * t3 - 3 * t2 + 1) * _y[i] + (t3 - 2 * t2 + t) * h * _m[i] + (-2 * t3 + 3 * t2) * _y[i + 1] + (t3 - t2) * h * _m[i + 1];
     }
}

public static class CurveBaker
{
     public const int LutSize = 1024;

     /// <summary>Bake the user tone (levels + per-channel curves) as a 1D R,G,B LUT. No alpha.
     /// Returns <c>null</c> when both controls are identity.</summary>
     public static float[]? BakeUser(LevelsSettings levels, CurveSettings curves)
     {
          if (levels.IsIdentity && curves.IsIdentity) { return null; }
          var m = new MonotoneCurve(curves.Master);
          var ch = new MonotoneCurve[] { new(curves.Red), new(curves.Green), new(curves.Blue) };
          var lv = new LevelsChannel[] { levels.Red, levels.Green, levels.Blue };
          const int N = LutSize;
          var lut = new float[N * 4];
          for (int i = 0; i < N; i++)
          {
               double vMaster = i / (double)(N - 1);
               double vLevels = levels.Master.Apply(vMaster);
               for (int k = 0; k < 3; k++)
               {
                    double vc = lv[k].Apply(vLevels);
                    // A value above 1 becomes curve(1) plus its excess, and a value below 0
                    // becomes curve(0) plus itself, so 1.2 yields curve(1) + 0.2.
                    vc = m.Evaluate(Math.Clamp(vc, 0, 1))       // master defined 0..1 only
                           + (vc > 1 ? vc - 1 : vc < 0 ? vc : 0); // preserve linear out-of-range above/below 1
                    vc = ch[k].Evaluate(Math.Clamp(vc, 0, 1)) + (vc > 1 ? vc - 1 : vc < 0 ? vc : 0);
                    lut[i * 4 + k] = (float)vc;
               }
               lut[i * 4 + 3] = 1f;
          }
          return lut;
     }

     /// <summary>Bake the combined user tone curve.</summary>
     public static float[]? BakeCurves(IReadOnlyList<CurvePoint> master, IReadOnlyList<CurvePoint> r, IReadOnlyList<CurvePoint> g, IReadOnlyList<CurvePoint> b)
     {
          var m = new MonotoneCurve(master);
          var ch = new MonotoneCurve[] { new MonotoneCurve(r), new MonotoneCurve(g), new MonotoneCurve(b) };
          const int N = LutSize;
          var lut = new float[N * 4];
          for (int i = 0; i < N; i++)
          {
               double v = i / (double)(N - 1);
               double vm = m.Evaluate(v);
               for (int k = 0; k < 3; k++)
               {
                    // There is no identity shortcut and no out-of-range carry here; the master
                    // output goes straight into each channel curve, which holds its end values
                    // beyond its points.
                    lut[i * 4 + k] = (float)ch[k].Evaluate(vm);
               }
               lut[i * 4 + 3] = 1f;
          }
          return lut;
     }
}
