namespace SydeVel.Core.Raw;

/// <summary>
/// JPEG snapshot embedded in a RAW.
/// </summary>
public sealed class EmbeddedPreview
{
    public required byte[] Data { get; init; }
    /// <summary>
    /// Data is not always a JPEG despite the class summary, so check this before handing Data to a
    /// JPEG decoder.
    /// </summary>
    public bool IsJpeg { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    /// <summary>Raw orientation code.</summary>
    public int Flip { get; init; }
    public RawMetadata Metadata { get; init; } = null!;
    /// <summary>Sensor (decoded) dimensions.</summary>
    public int SensorWidth { get; init; }
    public int SensorHeight { get; init; }
}
