using System.Runtime.InteropServices;

namespace SydeVel.Tests;

/// <summary>A fact that needs OpenCvSharp's native library, which is served for linux-x64 only: skipped on Arm64.</summary>
public sealed class X64FactAttribute : FactAttribute
{
    public X64FactAttribute()
    {
        // Setting Skip makes xUnit report the test as skipped instead of running it. Only Arm64 is
        // excluded.
        if (RuntimeInformation.ProcessArchitecture == Architecture.Arm64) Skip = "OpenCvSharp's native library is x64-only here";
    }
}
