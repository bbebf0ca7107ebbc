/*
 * Pairs a source file with its edit settings, and snapshots batch progress as counts, the current
 * file, the last output or error, and the elapsed time.
 */
using SydeVel.Core.Settings;

namespace SydeVel.Core.Processing;

public sealed record BatchJob(string SourcePath, EditSettings Settings);

public sealed class BatchProgress
{
    public int Total { get; init; }
    public int Completed { get; init; }
    public int Failed { get; init; }
    public int Skipped { get; init; }
    public string? CurrentFile { get; init; }
    public string? LastOutput { get; init; }
    public string? LastError { get; init; }
    public TimeSpan Elapsed { get; init; }

    /// <summary>
    /// Counts completed files only and gives 0 until time has elapsed; example: 12 done in 4 s
    /// gives 3.
    /// </summary>
    public double FilesPerSecond => Elapsed.TotalSeconds > 0 ? Completed / Elapsed.TotalSeconds : 0;
}
