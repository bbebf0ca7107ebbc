/*
 * An immutable 3×3 matrix of doubles with determinant, transpose, inverse and products, plus float
 * rows for GPU constant buffers.
 */
using System.Numerics;

namespace SydeVel.Core.Color;

/// <summary>3×3 matrix, row-major, column-vector convention: <c>Mul(v)</c> = M·v.</summary>
public readonly record struct Mat3(
    double M00, double M01, double M02,
    double M10, double M11, double M12,
    double M20, double M21, double M22)
{
    public static Mat3 Identity => new(1, 0, 0, 0, 1, 0, 0, 0, 1);

    public static Mat3 Diagonal(double a, double b, double c) => new(a, 0, 0, 0, b, 0, 0, 0, c);

    /// <summary>All entries zero: "no matrix".</summary>
    public bool IsZero => M00 == 0 && M01 == 0 && M02 == 0 && M10 == 0 && M11 == 0 && M12 == 0 && M20 == 0 && M21 == 0 && M22 == 0;

    /// <summary>
    /// Cofactor expansion along the first row; a negative value means the matrix mirrors, e.g.
    /// Diagonal(-1, 1, 1) gives -1.
    /// </summary>
    public double Determinant =>
        M00 * (M11 * M22 - M12 * M21) - M01 * (M10 * M22 - M12 * M20) + M02 * (M10 * M21 - M11 * M20);

    public Mat3 Transpose() => new(M00, M10, M20, M01, M11, M21, M02, M12, M22);

    public Mat3 Inverse()
    {
        // The inverse is the transposed cofactor matrix divided by the determinant; e.g.
        // Diagonal(2, 4, 1) has determinant 8 and gives Diagonal(0.5, 0.25, 1).
        double inv = 1.0 / Determinant;
        return new Mat3(
            (M11 * M22 - M12 * M21) * inv, (M02 * M21 - M01 * M22) * inv, (M01 * M12 - M02 * M11) * inv,
            (M12 * M20 - M10 * M22) * inv, (M00 * M22 - M02 * M20) * inv, (M02 * M10 - M00 * M12) * inv,
            (M10 * M21 - M11 * M20) * inv, (M01 * M20 - M00 * M21) * inv, (M00 * M11 - M01 * M10) * inv);
    }

    public Vec3 Mul(Vec3 v) => new(
        M00 * v.X + M01 * v.Y + M02 * v.Z,
        M10 * v.X + M11 * v.Y + M12 * v.Z,
        M20 * v.X + M21 * v.Y + M22 * v.Z);

    /// <summary>Row <paramref name="i"/> as (Mi0, Mi1, Mi2, 0), the layout of a constant-buffer row.</summary>
    public Vector4 Row(int i) => i switch
    {
        0 => new((float)M00, (float)M01, (float)M02, 0),
        1 => new((float)M10, (float)M11, (float)M12, 0),
        _ => new((float)M20, (float)M21, (float)M22, 0),
    };

    /// <summary>
    /// Row-by-column product, so (a * b).Mul(v) applies b first and then a.
    /// </summary>
    public static Mat3 operator *(Mat3 a, Mat3 b) => new(
        a.M00 * b.M00 + a.M01 * b.M10 + a.M02 * b.M20, a.M00 * b.M01 + a.M01 * b.M11 + a.M02 * b.M21, a.M00 * b.M02 + a.M01 * b.M12 + a.M02 * b.M22,
        a.M10 * b.M00 + a.M11 * b.M10 + a.M12 * b.M20, a.M10 * b.M01 + a.M11 * b.M11 + a.M12 * b.M21, a.M10 * b.M02 + a.M11 * b.M12 + a.M12 * b.M22,
        a.M20 * b.M00 + a.M21 * b.M10 + a.M22 * b.M20, a.M20 * b.M01 + a.M21 * b.M11 + a.M22 * b.M21, a.M20 * b.M02 + a.M21 * b.M12 + a.M22 * b.M22);
}
