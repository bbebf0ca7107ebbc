// Replacement for Vortice.DirectX (namespace Vortice.Direct3D) and SharpGen.Runtime on Linux: the shared types the core's
// Direct3D 11 code uses (HRESULT-style results, disposable COM-style objects, blobs, macros), for the Vulkan-backed stub.
using System.Text;

namespace Vortice.Direct3D;

/// <summary>An HRESULT-style outcome: negative codes are failures.</summary>
public readonly struct Result(int code, string? message = null)
{
    internal static readonly Result Ok = new(0);

    public bool Failure => code < 0;

    /// <summary>Throws when the result is a failure.</summary>
    public void CheckError()
    {
        if (Failure) throw new InvalidOperationException(ToString());
    }

    public override string ToString() => $"HRESULT 0x{code:X8}" + (message is null ? "" : ": " + message);

    internal static Result Fail(string message) => new(unchecked((int)0x80004005), message);
}

/// <summary>Base of the COM-style objects: <see cref="Dispose"/> releases the object once.</summary>
public abstract class CppObject : IDisposable
{
    private bool _disposed;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Release();
    }

    private protected abstract void Release();
}

/// <summary>A block of bytes returned by the compiler (SPIR-V code or message text).</summary>
public sealed class Blob : CppObject
{
    private readonly byte[] _data;

    internal Blob(byte[] data) => _data = data;

    public byte[] AsBytes() => _data;

    public string AsString() => Encoding.UTF8.GetString(_data);

    private protected override void Release() { }
}

public enum DriverType { Unknown = 0, Hardware = 1 }

public enum FeatureLevel { Level_11_0 = 0xb000, Level_11_1 = 0xb100 }

/// <summary>A preprocessor definition handed to the shader compiler.</summary>
public readonly record struct ShaderMacro(string Name, object? Definition);

public enum ShaderResourceViewDimension { Unknown = 0, Buffer = 1 }
