/*
 * Creates a Direct3D 11 device, preferring the high-performance adapter and falling back to the
 * default hardware adapter. It then provides textures, buffers, compute-shader compilation and
 * dispatch on that device. HLSL is read from embedded resources with `#include`s inlined, compiled
 * once, stored on disk under a SHA-256 key, and kept per context as shader objects. The immediate
 * context is shared by every call. It holds a few cached objects (constant buffers by size, one
 * staging texture, one event query) that live until `Dispose`. A typical pass is `Shader`, then
 * `SetConstants`, then `Dispatch`/`DispatchGroups`, then `Readback` to bring the result to the
 * CPU.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using DXFormat = Vortice.DXGI.Format;

namespace SydeVel.Core.Gpu;

/// <summary>An in-memory GPU texture with optional shader views.</summary>
public sealed class GpuTexture : IDisposable
{
    /// <summary>
    /// The texture and its views are owned together; `Dispose` releases the views before the
    /// texture they refer to.
    /// </summary>
    public required ID3D11Texture2D Texture { get; init; }
    public ID3D11ShaderResourceView? Srv { get; init; }
    public ID3D11UnorderedAccessView? Uav { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public Vortice.DXGI.Format Format { get; init; }
    public void Dispose() { Uav?.Dispose(); Srv?.Dispose(); Texture.Dispose(); }
}

/// <summary>
/// Owns the Direct3D 11 device and the compute context used by the GPU demosaic /
/// grading / scaling pipeline. Compute shaders (HLSL, <c>cs_5_0</c>) are compiled at
/// runtime with <see cref="Vortice.D3DCompiler.Compiler"/>, cached per source file +
/// entry point + defines, and executed with trivial dispatch plumbing.
/// </summary>
public sealed class GpuContext : IDisposable
{
    public ID3D11Device Device { get; }
    public ID3D11DeviceContext Context { get; }
    public string AdapterName { get; }
    /// <summary>
    /// Bound to compute sampler slot 0 on every dispatch, so shaders can rely on it without setting
    /// it themselves.
    /// </summary>
    public ID3D11SamplerState LinearClamp { get; }

    /// <summary>
    /// Static, so the on-disk bytecode cache location is shared by every context in the process.
    /// </summary>
    public static string CacheDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SydeVelConverter", "ShaderCache");

    /// <summary>
    /// Static and keyed only by resource file name, so inlined source is reused across all
    /// contexts.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> SourceCache = new(); // file -> HLSL with includes inlined
    /// <summary>
    /// Per instance because compute shader objects belong to the device that created them.
    /// </summary>
    private readonly ConcurrentDictionary<string, ID3D11ComputeShader> _shaders = new();
    /// <summary>
    /// Serialises compiler calls across all threads and all contexts.
    /// </summary>
    private static readonly object CompileLock = new();

    public GpuContext()
    {
        IDXGIAdapter1? adapter = null;
        try
        {
            using IDXGIFactory6 factory = DXGI.CreateDXGIFactory1<IDXGIFactory6>();
            // Index 0 in high-performance order is the preferred GPU. Any failure here, such as
            // the factory interface being unavailable, is swallowed and leads to the
            // default-adapter path below.
            factory.EnumAdapterByGpuPreference(0, GpuPreference.HighPerformance, out adapter)
                .CheckError();
        }
        catch
        {
            adapter = null;
        }
        var flags = DeviceCreationFlags.None;
        var levels = new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 };
        if (adapter is not null)
        {
            // Direct3D 11 requires `DriverType.Unknown` whenever an explicit adapter is passed.
            D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, flags, levels, out ID3D11Device device, out ID3D11DeviceContext context).CheckError();
            AdapterName = adapter.Description1.Description;
            // Only the adapter's name is needed after device creation, so the adapter is released
            // immediately.
            adapter.Dispose();
            Device = device;
            Context = context;
        }
        else
        {
            // A null adapter with the Hardware driver type lets Direct3D choose its default GPU.
            D3D11.D3D11CreateDevice(IntPtr.Zero, DriverType.Hardware, flags, levels, out ID3D11Device device, out ID3D11DeviceContext context).CheckError();
            AdapterName = "Default adapter";
            Device = device;
            Context = context;
        }
        // Trilinear filtering with clamped addressing, and an unlimited LOD range so every mip
        // level stays reachable.
        LinearClamp = Device.CreateSamplerState(new SamplerDescription(Filter.MinMagMipLinear,
            TextureAddressMode.Clamp, TextureAddressMode.Clamp, TextureAddressMode.Clamp,
            0, 1, ComparisonFunction.Never, float.MinValue, float.MaxValue));
    }

    /// <summary>
    /// Bind flags follow the `uav`/`srv` switches, and a view is created only for each flag that is
    /// set.
    /// </summary>
    public GpuTexture CreateTexture(int width, int height, Vortice.DXGI.Format format, bool uav = true, bool srv = true)
    {
        var desc = new Texture2DDescription
        {
            Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
            Format = format, SampleDescription = new SampleDescription(1, 0), Usage = ResourceUsage.Default,
            BindFlags = (srv ? BindFlags.ShaderResource : BindFlags.None) | (uav ? BindFlags.UnorderedAccess : BindFlags.None),
        };
        ID3D11Texture2D tex = Device.CreateTexture2D(desc);
        return new GpuTexture
        {
            Texture = tex,
            Srv = srv ? Device.CreateShaderResourceView(tex) : null,
            Uav = uav ? Device.CreateUnorderedAccessView(tex) : null,
            Width = width,
            Height = height,
            Format = format,
        };
    }

    /// <summary>Upload raw pixels into a new SRV-only GPU texture.</summary>
    public GpuTexture CreateTexture<T>(int width, int height, Vortice.DXGI.Format format, ReadOnlySpan<T> data, int rowPitchBytes) where T : unmanaged
    {
        // Immutable usage fixes the contents at creation, so this texture can only be read.
        // `rowPitchBytes` is the byte distance between rows in `data`; for example, 1000 px of
        // RGBA16F gives 8000.
        var desc = new Texture2DDescription
        {
            Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
            Format = format, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Immutable, BindFlags = BindFlags.ShaderResource,
        };
        unsafe
        {
            // `data` is pinned only while Direct3D copies it in. It must hold at least `height ×
            // rowPitchBytes` bytes.
            fixed (T* p = &data.GetPinnableReference())
            {
                var res = Device.CreateTexture2D(desc, new SubresourceData(p, (uint)rowPitchBytes));
                return new GpuTexture { Texture = res, Srv = Device.CreateShaderResourceView(res), Width = width, Height = height, Format = format };
            }
        }
    }

    /// <summary>Reuses <paramref name="tex"/> when its size/format already match, otherwise replaces it.</summary>
    public GpuTexture Ensure(ref GpuTexture? tex, int width, int height, Vortice.DXGI.Format format)
    {
        // A replacement is always created with both UAV and SRV, whatever views the old texture
        // had.
        if (tex is null || tex.Width != width || tex.Height != height || tex.Format != format)
        {
            if (tex is not null)
            {
                // Large transient GPU images are replaced between export stages. Let release
                // happen only after the queued GPU work that may still reference them has finished.
                if ((long)tex.Width * tex.Height >= 1_000_000) WaitIdle();
                tex.Dispose();
            }
            tex = CreateTexture(width, height, format);
        }
        return tex;
    }

    public unsafe (ID3D11Texture1D Texture, ID3D11ShaderResourceView Srv) CreateTexture1D(ReadOnlySpan<float> rgba, int width)
    {
        // Each texel is one float4 (16 bytes), so `rgba` must hold `width × 4` floats.
        var desc = new Texture1DDescription { Width = (uint)width, MipLevels = 1, ArraySize = 1, Format = DXFormat.R32G32B32A32_Float, Usage = ResourceUsage.Immutable, BindFlags = BindFlags.ShaderResource };
        fixed (float* p = &rgba.GetPinnableReference())
        {
            var t = Device.CreateTexture1D(desc, new SubresourceData(p, (uint)(width * 16)));
            return (t, Device.CreateShaderResourceView(t));
        }
    }

    public unsafe (ID3D11Texture3D Texture, ID3D11ShaderResourceView Srv) CreateTexture3D(ReadOnlySpan<float> rgba, int size)
    {
        var desc = new Texture3DDescription { Width = (uint)size, Height = (uint)size, Depth = (uint)size, MipLevels = 1, Format = DXFormat.R32G32B32A32_Float, Usage = ResourceUsage.Immutable, BindFlags = BindFlags.ShaderResource };
        fixed (float* p = &rgba.GetPinnableReference())
        {
            // For a 33³ LUT the row pitch is 528 bytes and the slice pitch is 17424 bytes, and
            // `rgba` needs 33³×4 = 143748 floats.
            var t = Device.CreateTexture3D(desc, new SubresourceData(p, (uint)(size * 16), (uint)(size * size * 16)));
            return (t, Device.CreateShaderResourceView(t));
        }
    }

    /// <summary>Update and bind the (cached) constant buffer for <typeparamref name="T"/> at the given slot.</summary>
    public unsafe void SetConstants<T>(uint slot, in T data) where T : unmanaged
    {
        // One cached constant buffer per size (rounded to 16 for DX constant-buffer rules):
        // the caller's parameter struct may be larger than the shader's cbuffer, which is fine
        // (HLSL ignores trailing bytes).
        int size = (Unsafe.SizeOf<T>() + 15) & ~15;
        // The buffer is created lazily once per rounded size, and all such buffers are released in
        // `Dispose`. For example, a 20-byte struct rounds to (20+15)&~15 = 32.
        if (!_constantBuffers.TryGetValue(size, out var buffer))
        {
            buffer = Device.CreateBuffer(new BufferDescription((uint)size, BindFlags.ConstantBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write));
            _constantBuffers[size] = buffer;
        }
        // Write-discard hands back fresh memory, so work already queued against the old contents
        // still sees them.
        var map = Context.Map(buffer, MapMode.WriteDiscard);
        // The address of an `in` parameter cannot be taken without pinning, so the value is copied
        // to a local first.
        T data2 = data;
        // Only `SizeOf<T>` bytes are written; any padding up to the rounded size is left as the
        // mapped memory holds it.
        System.Buffer.MemoryCopy(&data2, (void*)map.DataPointer, size, Unsafe.SizeOf<T>());
        Context.Unmap(buffer, 0);
        // Bound to the compute stage only, at the caller's slot, and stays bound for the
        // dispatches that follow.
        Context.CSSetConstantBuffer(slot, buffer);
    }

    /// <summary>
    /// Shared all-null arrays used to clear exactly the slots a dispatch has just bound.
    /// </summary>
    private static readonly ID3D11ShaderResourceView?[] NullSrvs = new ID3D11ShaderResourceView?[8];
    private static readonly ID3D11UnorderedAccessView?[] NullUavs = new ID3D11UnorderedAccessView?[8];

    /// <summary>
    /// Dispatch a compute shader over an image-sized grid.
    /// <paramref name="group"/> is the shader's thread-group width (16/8/32).
    /// </summary>
    public void Dispatch(ID3D11ComputeShader shader, int width, int height,
        ID3D11ShaderResourceView?[]? srvs = null, ID3D11UnorderedAccessView?[]? uavs = null, int group = 16)
    {
        Context.CSSetShader(shader);
        if (srvs is not null) Context.CSSetShaderResources(0, (uint)srvs.Length, srvs);
        if (uavs is not null) Context.CSSetUnorderedAccessViews(0, (uint)uavs.Length, uavs);
        Context.CSSetSampler(0, LinearClamp);
        // Group counts are rounded up. For example, width 1000 with group 16 gives 63 groups (1008
        // threads), so the shader must ignore threads past the image edge.
        Context.Dispatch((uint)((width + group - 1) / group), (uint)((height + group - 1) / group), 1);
        // Unbind to avoid hazards when the same textures are reused by the next dispatch.
        if (srvs is not null) Context.CSSetShaderResources(0, (uint)srvs.Length, NullSrvs);
        if (uavs is not null) Context.CSSetUnorderedAccessViews(0, (uint)uavs.Length, NullUavs);
    }

    /// <summary>Waits until queued D3D work has completed without disturbing host-side animation threads.</summary>
    public void WaitIdle()
    {
        // Created lazily once and reused for every wait.
        if (_eventQuery is null) _eventQuery = Device.CreateQuery(new QueryDescription(QueryType.Event));
        Context.End(_eventQuery);
        // The flush submits queued commands; without it the event might never be reached and the
        // loop would not end.
        Context.Flush();
        // This busy-waits in short spins rather than sleeping, keeping one CPU core active until
        // the GPU finishes.
        while (!Context.IsDataAvailable(_eventQuery))
        {
            System.Threading.Thread.SpinWait(50);
        }
    }

    private ID3D11Query? _eventQuery;

    /// <summary>Launch an explicit number of thread groups (used by reductions and adaptive dispatch).</summary>
    public void DispatchGroups(ID3D11ComputeShader shader, int gx, int gy,
        ID3D11ShaderResourceView?[]? srvs = null, ID3D11UnorderedAccessView?[]? uavs = null)
    {
        Context.CSSetShader(shader);
        if (srvs is not null) Context.CSSetShaderResources(0, (uint)srvs.Length, srvs);
        if (uavs is not null) Context.CSSetUnorderedAccessViews(0, (uint)uavs.Length, uavs);
        Context.CSSetSampler(0, LinearClamp);
        Context.Dispatch((uint)gx, (uint)gy, 1);
        if (srvs is not null) Context.CSSetShaderResources(0, (uint)srvs.Length, NullSrvs);
        if (uavs is not null) Context.CSSetUnorderedAccessViews(0, (uint)uavs.Length, NullUavs);
    }

    /// <summary>Immutable structured buffer of single floats (stride 4), SRV created by the caller.</summary>
    public ID3D11Buffer CreateStructuredBuffer(float[] data) => CreateBufferOf(data, 1);

    /// <summary>Immutable structured buffer of <paramref name="floatsPerElement"/>-float elements, with its SRV.</summary>
    public (ID3D11Buffer Buffer, ID3D11ShaderResourceView Srv) CreateStructured(float[] data, int floatsPerElement)
    {
        var buf = CreateBufferOf(data, floatsPerElement);
        var srv = Device.CreateShaderResourceView(buf, new ShaderResourceViewDescription
        {
            Format = DXFormat.Unknown, ViewDimension = ShaderResourceViewDimension.Buffer,
            Buffer = new BufferShaderResourceView { FirstElement = 0, NumElements = (uint)(data.Length / floatsPerElement) },
        });
        return (buf, srv);
    }

    private unsafe ID3D11Buffer CreateBufferOf(float[] data, int floatsPerElement)
    {
        // The byte width is four bytes per float, and the structure stride is four bytes per float
        // in one element.
        var desc = new BufferDescription((uint)(data.Length * 4), BindFlags.ShaderResource, ResourceUsage.Immutable,
            CpuAccessFlags.None, ResourceOptionFlags.BufferStructured, (uint)(floatsPerElement * 4));
        // The array is pinned only while Direct3D copies it into the immutable buffer.
        fixed (float* p = data) return Device.CreateBuffer(desc, new SubresourceData(p));
    }

    /// <summary>Structured float4 buffer with SRV + UAV, used for GPU histograms and LUTs.</summary>
    public (ID3D11Buffer Buffer, ID3D11ShaderResourceView Srv, ID3D11UnorderedAccessView Uav) CreateRwFloat4(int count)
    {
        // Default usage lets shaders write through the UAV. The buffer has no initial data, and
        // each element is one 16-byte float4.
        var desc = new BufferDescription((uint)(count * 16), BindFlags.ShaderResource | BindFlags.UnorderedAccess,
            ResourceUsage.Default, CpuAccessFlags.None, ResourceOptionFlags.BufferStructured, 16);
        var buf = Device.CreateBuffer(desc);
        var srv = Device.CreateShaderResourceView(buf, new ShaderResourceViewDescription
        {
            Format = DXFormat.Unknown, ViewDimension = ShaderResourceViewDimension.Buffer,
            Buffer = new BufferShaderResourceView { FirstElement = 0, NumElements = (uint)count },
        });
        var uav = Device.CreateUnorderedAccessView(buf, new UnorderedAccessViewDescription
        {
            Format = DXFormat.Unknown, ViewDimension = UnorderedAccessViewDimension.Buffer,
            Buffer = new BufferUnorderedAccessView { FirstElement = 0, NumElements = (uint)count },
        });
        return (buf, srv, uav);
    }

    /// <summary>Copies a GPU texture back to CPU memory (tightly packed rows).</summary>
    public unsafe void Readback(GpuTexture tex, Span<byte> destination, int bytesPerPixel)
    {
        var desc = tex.Texture.Description;
        // One staging texture is kept per context and reused while width, height and format match;
        // otherwise it is replaced.
        if (_staging is null || _staging.Description.Width != desc.Width || _staging.Description.Height != desc.Height || _staging.Description.Format != desc.Format)
        {
            _staging?.Dispose();
            _staging = Device.CreateTexture2D(new Texture2DDescription
            {
                Width = desc.Width, Height = desc.Height, MipLevels = 1, ArraySize = 1, Format = desc.Format,
                SampleDescription = new SampleDescription(1, 0), Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Read,
            });
        }
        // A read map waits for this copy to finish, so `Readback` returns only once the GPU result
        // is available.
        Context.CopyResource(_staging, tex.Texture);
        var map = Context.Map(_staging, 0, MapMode.Read);
        try
        {
            // Rows are copied one at a time because `RowPitch` may include padding. `destination`
            // must hold `Width × Height × bytesPerPixel` bytes; for example, 1080×1350 at 8 bytes
            // per pixel needs 11,664,000.
            int rowBytes = tex.Width * bytesPerPixel;
            fixed (byte* dstBase = &destination.GetPinnableReference())
            {
                for (int y = 0; y < tex.Height; y++)
                    System.Buffer.MemoryCopy(
                        (void*)(map.DataPointer + (nint)(y * (long)map.RowPitch)),
                        dstBase + (long)y * rowBytes, rowBytes, rowBytes);
            }
        }
        finally
        {
            // Unmapped in `finally` so the staging texture is never left mapped after a copy
            // error.
            Context.Unmap(_staging!, 0);
        }
    }

    /// <summary>Compile (cached) and return a compute shader from an embedded HLSL file.</summary>
    public ID3D11ComputeShader Shader(string file, string entry, params (string Name, string Value)[] defines)
    {
        // Defines join the key in the order given, so the same defines listed in a different order
        // compile and cache separately.
        string key = file + "|" + entry + "|" + string.Join(";", defines.Select(d => d.Name + "=" + d.Value));
        return _shaders.GetOrAdd(key, _ =>
        {
            var bytes = CompileCached(file, entry, defines);
            return Device.CreateComputeShader(bytes);
        });
    }

    /// <summary>
    /// Resources are looked up as "Shaders." plus the name. Each `#include` is replaced recursively
    /// by the included file, loaded through the same cache.
    /// </summary>
    private static string LoadSource(string file) => SourceCache.GetOrAdd(file, static f =>
    {
        using var stream = typeof(GpuContext).Assembly.GetManifestResourceStream("Shaders." + f)
            ?? throw new FileNotFoundException("Shader not found: " + f);
        using var reader = new StreamReader(stream);
        return Regex.Replace(reader.ReadToEnd(), "#include\\s+\"([^\"]+)\"",
            m => LoadSource(m.Groups[1].Value));
    });

    private static byte[] CompileCached(string file, string entry, (string Name, string Value)[] defines)
    {
        string source = LoadSource(file);
        string defKey = string.Join(";", defines.Select(d => d.Name + "=" + d.Value));
        // The hash covers the fully inlined source, entry point, defines and a fixed suffix.
        // Changing any of them yields a new disk entry, so bytecode compiled from an old include
        // is not reused.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(source + "\n" + entry + "\n" + defKey + "\nv3"));
        // The first 32 hex characters (128 bits) of the hash form the file name.
        string fileKey = Convert.ToHexString(hash)[..32];
        string cacheFile = Path.Combine(CacheDirectory, fileKey + ".cso");
        try
        {
            if (File.Exists(cacheFile)) return File.ReadAllBytes(cacheFile);
        }
        catch { /* corrupt cache entry: recompile */ }

        byte[] compiled;
        lock (CompileLock)
        {
            var macros = defines.Select(d => new ShaderMacro(d.Name, d.Value)).ToArray();
            // Includes are already inlined, so no include handler is passed. The file name only
            // labels compiler messages, and the target profile is `cs_5_0`.
            var result = Vortice.D3DCompiler.Compiler.Compile(
                source, macros, null, entry, file, "cs_5_0",
                Vortice.D3DCompiler.ShaderFlags.OptimizationLevel3, Vortice.D3DCompiler.EffectFlags.None, out var blob, out var errors);
            if (result.Failure || blob is null)
            {
                // The message uses the compiler's error text when there is any, and otherwise the
                // result code's text.
                string message = errors is not null ? errors.AsString() : result.ToString();
                errors?.Dispose();
                throw new InvalidOperationException($"Shader compile error in {file}:{entry}\n{message}");
            }
            compiled = blob.AsBytes();
            blob.Dispose();
            errors?.Dispose();
        }
        try
        {
            // If writing fails, the freshly compiled bytecode is still returned and only the disk
            // copy is skipped.
            Directory.CreateDirectory(CacheDirectory);
            File.WriteAllBytes(cacheFile, compiled);
        }
        catch { /* caching is best effort */ }
        return compiled;
    }

    // Per-call temporary GPU resources: constant buffers keyed by rounded byte size (reused).
    private readonly Dictionary<int, ID3D11Buffer> _constantBuffers = new();
    /// <summary>
    /// Shared by every `Readback` call on this context.
    /// </summary>
    private ID3D11Texture2D? _staging;

    public void Dispose()
    {
        // Only objects this context cached are released here; textures and buffers handed out to
        // callers remain theirs to dispose.
        foreach (var s in _shaders.Values) s.Dispose();
        _shaders.Clear();
        foreach (var b in _constantBuffers.Values) b.Dispose();
        _constantBuffers.Clear();
        _staging?.Dispose();
        _eventQuery?.Dispose();
        LinearClamp.Dispose();
        // Clear device state and flush outstanding commands before releasing the device.
        Context.ClearState();
        Context.Flush();
        Context.Dispose();
        Device.Dispose();
    }
}
