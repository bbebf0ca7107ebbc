/*
 * Three doubles with scalar scaling and a component sum, which FromXyz uses to normalize.
 */
namespace SydeVel.Core.Color;

public readonly record struct Vec3(double X, double Y, double Z)
{
    public static Vec3 operator *(Vec3 a, double s) => new(a.X * s, a.Y * s, a.Z * s);

    public double Sum => X + Y + Z;
}
