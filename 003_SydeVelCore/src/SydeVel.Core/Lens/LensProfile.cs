using System.Text.Json.Serialization;

namespace SydeVel.Core.Lens;

/// <summary>
/// In-memory representation of a lensfun lens definition.
/// </summary>
public sealed class LensProfile
{
    /// <summary>Lens manufacturer id, e.g. "Canon".</summary>
    public required string Maker { get; init; }

    /// <summary>Lens model name.</summary>
    public required string Model { get; init; }

    /// <summary>
    /// These lists have no setter but are mutable, so mounts and calibrations are added after
    /// construction.
    /// </summary>
    public List<string> Mounts { get; } = new();

    public double MinFocal { get; set; }
    public double MaxFocal { get; set; }
    public double MaxAperture { get; set; }

    /// <summary>Sensor crop factor the lens is mounted on (1.0 = full frame).</summary>
    public double CropFactor { get; init; } = 1.0;

    /// <summary>Frame aspect ratio (1.5 = 3:2), used to derate crops.</summary>
    public double AspectRatio { get; init; } = 1.5;

    public List<CalibrationSet> Calibrations { get; } = new();

    public string Id => Maker + "|" + Model;

    /// <summary>
    /// Avoids repeating the maker, compared case-insensitively: maker "Canon" with model "canon EF
    /// 50mm" gives "canon EF 50mm", and with "EF 50mm" gives "Canon EF 50mm".
    /// </summary>
    public string DisplayName =>
        Model.StartsWith(Maker, StringComparison.OrdinalIgnoreCase) ? Model : Maker + " " + Model;

    public override string ToString() => DisplayName;

    /// <summary>
    /// True when any calibration set has at least one entry of that kind. False when Calibrations
    /// is empty.
    /// </summary>
    public bool HasDistortion => Calibrations.Any(c => c.Distortion.Count > 0);
    public bool HasTca => Calibrations.Any(c => c.Tca.Count > 0);
    public bool HasVignetting => Calibrations.Any(c => c.Vignetting.Count > 0);
}

/// <summary>One calibration block of a lens: the settings under which the data was measured.</summary>
public sealed class CalibrationSet
{
    public double CropFactor { get; init; }
    public double AspectRatio { get; init; }

    public List<DistortionCalib> Distortion { get; } = new();
    public List<TcaCalib> Tca { get; } = new();
    public List<VignettingCalib> Vignetting { get; } = new();
}

public sealed record DistortionCalib(
    double Focal,
    DistortionModel Model,
    double[] Terms,
    double RealFocal
);

public sealed record TcaCalib(
    double Focal,
    TcaModel Model,
    double[] Terms
);

public sealed record VignettingCalib(
    double Focal,
    double Aperture,
    double Distance,
    double[] Terms
);
