/*
 * Distortion and Tca model choices; None = 0 turns each correction off.
 */
namespace SydeVel.Core.Lens;

public enum DistortionModel
{
    None = 0,
    Poly3 = 1,
    Poly5 = 2,
    PtLens = 3,
}

public enum TcaModel
{
    None = 0,
    Linear = 1,
    Poly3 = 2,
}
