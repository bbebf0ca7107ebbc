namespace SydeVel.Core.Lens;

/// <summary>
/// The resolved set of corrections to apply for one image.
/// </summary>
public sealed class LensCorrection
{
    public double RealFocal { get; init; }

    public DistortionModel DistortionModel { get; init; }
    public TcaModel TcaModel { get; init; }

    /// <summary>Interpolated model terms (length per model).</summary>
    public double[] DistortionTerms { get; init; } = new double[3];
    /// <summary>
    /// Both default arrays start as zeros: 3 distortion terms and 6 TCA terms.
    /// </summary>
    public double[] TcaTerms { get; init; } = new double[6];

    /// <summary>Calibration crop the distortion terms were measured at (for normalization).</summary>
    public double CalibCrop { get; init; } = 1.0;
    public double CalibAspect { get; init; } = 1.5;

    /// <summary>
    /// Null means no vignetting terms were resolved. Unlike the other term arrays, it has no
    /// default.
    /// </summary>
    public double[]? VignettingTerms { get; init; }
    /// <summary>Crop the vignetting terms were measured at.</summary>
    public double VignettingCalibCrop { get; init; } = 1.0;
}
