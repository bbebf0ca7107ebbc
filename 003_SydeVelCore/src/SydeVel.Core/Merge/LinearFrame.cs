using SydeVel.Core.Processing;
using SydeVel.Core.Raw;

namespace SydeVel.Core.Merge;

/// <summary>One exposure of an HDR stack: linear RGBA with alpha as the data-validity mask.</summary>
public sealed class LinearFrame
{
    public required int Width { get; init; }
    public required int Height { get; init; }
    /// <summary>
    /// Four halves per pixel, Width·Height·4 long; alpha below 0.5 marks invalid data to the merge.
    /// </summary>
    public required Half[] Rgba { get; init; }
    /// <summary>Linear exposure scale (brightness normalized so exposures are comparable).</summary>
    public double Exposure { get; init; } = 1;
    public RawMetadata Metadata { get; init; } = new();
    public string Name { get; init; } = "";

    /// <summary>
    /// Focal length in pixels (<see cref="GeometryModel.FocalPx"/>) from the development
    /// of this frame; 0 when unknown.
    /// </summary>
    public double FocalPx { get; init; }

    /// <summary>
    /// The raw image this frame was developed from, if any.
    /// </summary>
    public RawImage? Source { get; init; }
}
