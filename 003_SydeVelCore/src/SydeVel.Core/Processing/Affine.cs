namespace SydeVel.Core.Processing;

using System.Numerics;

/// <summary>2D affine transform in pixel space (y-down). Row-vector convention: (x,y,1)·M.</summary>
public readonly record struct Affine(double A, double B, double C, double D, double E, double F)
{
     public static Affine Identity => new(1, 0, 0, 0, 1, 0);

     /// <summary>
     /// Maps (x, y) to (A·x + B·y + C, D·x + E·y + F). For example, Identity returns the point
     /// unchanged.
     /// </summary>
     public (double X, double Y) Map(double x, double y) => (A * x + B * y + C, D * x + E * y + F);

     /// <summary>
     /// The rows hold the coefficients as floats with a zero fourth lane, so they carry less
     /// precision than Map.
     /// </summary>
     public Vector4 Row0 => new((float)A, (float)B, (float)C, 0);
     public Vector4 Row1 => new((float)D, (float)E, (float)F, 0);

     /// <summary>Composition: apply <paramref name="next"/> after this (i.e. this·next in row-vector convention).</summary>
     public Affine Then(Affine next) => new(
          next.A * A + next.B * D, next.A * B + next.B * E, next.A * C + next.B * F + next.C,
          next.D * A + next.E * D, next.D * B + next.E * E, next.D * C + next.E * F + next.F);
}
