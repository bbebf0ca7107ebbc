using SydeVel.Core.Gpu;
using SydeVel.Core.Processing;
using SydeVel.Core.Raw;

namespace SydeVel.Tests;

/// <summary>
/// Base of the render-pipeline test classes: one GPU context per class <typeparamref name="TSelf"/> (xunit runs the
/// classes in parallel and a context serves one thread), a pipeline and a temporary folder per test.
/// </summary>
public abstract class PipelineTest<TSelf> : IDisposable
{
    /// <summary>
    /// Each closed generic type has its own static, so each TSelf gets its own context, made on
    /// first use.
    /// </summary>
    private static readonly Lazy<GpuContext> Gpu = new(() => new GpuContext());
    /// <summary>
    /// xunit creates a new instance per test, so every test gets its own folder and pipeline.
    /// </summary>
    protected readonly string _dir = Directory.CreateTempSubdirectory(typeof(TSelf).Name).FullName;
    protected readonly RenderPipeline _pipe = new(Gpu.Value);

    public void Dispose()
    {
        _pipe.Dispose();
        // The recursive delete also removes the DNGs the test wrote.
        Directory.Delete(_dir, true);
    }

    /// <summary>Writes a synthetic DNG (no preview unless <paramref name="o"/> says so) and decodes it.</summary>
    protected RawImage Dng(string name, int w, int h, Func<int, int, (double, double, double)> scene, DngOptions? o = null) =>
        RawDecoder.Decode(SyntheticDng.Write(Path.Combine(_dir, name + ".dng"), w, h, scene, o ?? new DngOptions { Preview = false }));
}
