using SydeVel.Core.Merge;

namespace SydeVel.App.ViewModels;

/// <summary>What the merge dialog asks <see cref="MainViewModel.MergeAsync"/> to build.</summary>
public sealed class MergeRequest
{
    /// <summary>"hdr" for an HDR merge, anything else for a panorama.</summary>
    public string Kind { get; init; } = "hdr";
    /// <summary>Full path of the .aphdr to write.</summary>
    public string OutputPath { get; init; } = "";
    /// <summary>Run auto tone on the result.</summary>
    public bool AutoTone { get; init; }
    public HdrMergeOptions Hdr { get; init; } = new();
    public PanoramaOptions Pano { get; init; } = new();
}

/// <summary>
/// Reports on the calling thread (the merge worker), unlike <see cref="Progress{T}"/>;
/// the action forwards to the dialog's own progress.
/// </summary>
public sealed class SyncProgress(Action<string> report) : IProgress<string>
{
    public void Report(string value) => report(value);
}
