/*
 * Describes a camera by maker and model, with an optional mount and crop factor.
 */
namespace SydeVel.Core.Lens;

public sealed class CameraProfile
{
    public required string Maker { get; init; }
    public required string Model { get; init; }
    public string Mount { get; init; } = "";
    public double CropFactor { get; init; } = 1.0;
}
