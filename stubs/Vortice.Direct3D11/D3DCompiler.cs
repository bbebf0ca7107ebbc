// Replacement for Vortice.D3DCompiler on Linux: compiles HLSL compute shaders to SPIR-V with Debian's glslangValidator
// (glslang-tools). Each binding tells its register: t0-15 → 0-15, s0-15 → 16-31, b0-15 → 32-47, u0-15 → 48-63.
// Storage images the shader only writes get format Unknown (they take the bound view's format, as UAVs do in Direct3D);
// where that makes types alike, spirv-opt (spirv-tools) merges them, as SPIR-V asks.
using System.Diagnostics;
using System.Text;
using Vortice.Direct3D;
using Vortice.Direct3D11;

namespace Vortice.D3DCompiler;

[Flags]
public enum ShaderFlags { None = 0, OptimizationLevel3 = 1 << 15 }

[Flags]
public enum EffectFlags { None = 0 }

public static class Compiler
{
    /// <summary>
    /// Compiles <paramref name="entryPoint"/> of an HLSL compute shader (the core's profile is cs_5_0) to SPIR-V in
    /// <paramref name="blob"/>; on failure the compiler's messages come back in <paramref name="errorBlob"/>.
    /// Includes are not resolved here (the caller inlines them).
    /// </summary>
    public static Result Compile(string shaderSource, ShaderMacro[] defines, object? include, string entryPoint,
        string sourceName, string profile, ShaderFlags shaderFlags, EffectFlags effectFlags, out Blob? blob, out Blob? errorBlob)
    {
        var dir = Directory.CreateTempSubdirectory("d3dcompiler-");
        try
        {
            string source = Path.Combine(dir.FullName, Path.GetFileName(sourceName)), spv = Path.Combine(dir.FullName, "out.spv");
            File.WriteAllText(source, shaderSource);
            var psi = new ProcessStartInfo("glslangValidator") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { "-D", "-V", "-S", "comp", "-e", entryPoint, "--hlsl-iomap", "--auto-map-bindings",
                         "--stb", "0", "--ssb", "16", "--sub", "32", "--suavb", "48", "-o", spv })
                psi.ArgumentList.Add(arg);
            foreach (var macro in defines) psi.ArgumentList.Add($"-D{macro.Name}={macro.Definition}");
            psi.ArgumentList.Add(source);
            var (code, messages) = Run(psi, dir.FullName, spv);
            if (code is null)
            {
                blob = null;
                errorBlob = new Blob(Encoding.UTF8.GetBytes(messages));
                return Result.Fail("glslangValidator failed");
            }
            (code, bool patched, string _, SpirvBinding[] _) = Spirv.Prepare(code);
            if (patched)
            {
                File.WriteAllBytes(spv, code);
                psi = new ProcessStartInfo("spirv-opt") { RedirectStandardOutput = true, RedirectStandardError = true };
                foreach (var arg in new[] { "--skip-validation", "--remove-duplicates", spv, "-o", spv }) psi.ArgumentList.Add(arg);
                (code, messages) = Run(psi, dir.FullName, spv);
                if (code is null) throw new InvalidOperationException("spirv-opt failed: " + messages);
            }
            blob = new Blob(code);
            errorBlob = null;
            return Result.Ok;
        }
        finally
        {
            dir.Delete(true);
        }
    }

    /// <summary>Runs a tool; returns the file it wrote (null when it failed) and its messages, without the temporary folder's path.</summary>
    private static (byte[]? Output, string Messages) Run(ProcessStartInfo psi, string dir, string output)
    {
        using var process = Process.Start(psi)!;
        var stderr = process.StandardError.ReadToEndAsync();
        string messages = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        messages = (messages + stderr.Result).Replace(dir + Path.DirectorySeparatorChar, "");
        return (process.ExitCode == 0 ? File.ReadAllBytes(output) : null, messages);
    }
}
