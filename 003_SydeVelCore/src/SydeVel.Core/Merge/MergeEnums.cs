/*
 * Merge options: deghost strength from Off to High, and panorama projection.
 */
namespace SydeVel.Core.Merge;

public enum DeghostLevel
{
    Off = 0,
    Low = 1,
    Medium = 2,
    High = 3,
}

public enum PanoProjection
{
    Auto = 0,
    Spherical = 1,
    Cylindrical = 2,
    Planar = 3,
}
