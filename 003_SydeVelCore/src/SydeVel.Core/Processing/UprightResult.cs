/*
 * Immutable record bundling roll, pitch, yaw, an aspect value, line counts and info text.
 */
namespace SydeVel.Core.Processing;

public sealed record UprightResult(
    double Roll,
    double Pitch,
    double Yaw,
    double Aspect,
    int VerticalLines,
    int HorizontalLines,
    string Info);
