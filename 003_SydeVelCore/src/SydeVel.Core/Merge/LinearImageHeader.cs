using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;
using SydeVel.Core.Processing;
using SydeVel.Core.Raw;

namespace SydeVel.Core.Merge;

/// <summary>
/// Header of a stored linear HDR image: size and channel count, camera metadata and
/// colour data, the source files it was made from and the merge report.
/// </summary>
public sealed class LinearImageHeader
{
    /// <summary>
    /// Defaults are four channels, unit multipliers and an identity RgbCam; XyzToCam defaults to
    /// all zeros.
    /// </summary>
    public int Version { get; set; } = 2;
    public int Width { get; set; }
    public int Height { get; set; }
    public int Channels { get; set; } = 4;
    public string Kind { get; set; } = "hdr";
    public RawMetadata Metadata { get; set; } = new();
    public double[] CameraMultipliers { get; set; } = [1, 1, 1];
    public double[] DaylightMultipliers { get; set; } = [1, 1, 1];
    public double[] RgbCam { get; set; } = [1, 0, 0, 0, 1, 0, 0, 0, 1];
    public double[] XyzToCam { get; set; } = new double[9];
    public bool LensCorrected { get; set; }
    public List<string> Sources { get; set; } = [];
    public string Info { get; set; } = "";
    /// <summary>
    /// DateTime.Now gives local time, not UTC.
    /// </summary>
    public DateTime Created { get; set; } = DateTime.Now;
}
