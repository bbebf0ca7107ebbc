/*
 * Output RGB space choices; ColorMath.Get maps each one to its definition.
 */
namespace SydeVel.Core.Color;

public enum OutputColorSpace
{
    SRgb = 0,
    DisplayP3 = 1,
    AdobeRgb = 2,
    ProPhotoRgb = 3,
    Rec2020 = 4,
}
