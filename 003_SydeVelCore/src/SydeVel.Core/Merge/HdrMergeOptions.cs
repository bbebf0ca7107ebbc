using OpenCvSharp;

namespace SydeVel.Core.Merge;

/// <summary>Options for HdrMerge.</summary>
public sealed class HdrMergeOptions
{
    /// <summary>Whether frames are aligned automatically before merging.</summary>
    public bool AutoAlign { get; set; } = true;

    /// <summary>Deghosting level.</summary>
    public DeghostLevel Deghost { get; set; } = DeghostLevel.Medium;
}
