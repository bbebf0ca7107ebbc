// Replacement for Vortice.Direct3D11 on Linux: the enums and descriptions of Direct3D 11 that the core fills in,
// read by the Vulkan-backed device (ID3D11Device.cs).
using Vortice.Direct3D;
using Vortice.DXGI;

namespace Vortice.Direct3D11;

[Flags]
public enum BindFlags { None = 0, ConstantBuffer = 0x4, ShaderResource = 0x8, UnorderedAccess = 0x80 }

public enum ResourceUsage { Default = 0, Immutable = 1, Dynamic = 2, Staging = 3 }

[Flags]
public enum CpuAccessFlags { None = 0, Write = 0x10000, Read = 0x20000 }

[Flags]
public enum ResourceOptionFlags { None = 0, BufferAllowRawViews = 0x20, BufferStructured = 0x40 }

public enum MapMode { Read = 1, WriteDiscard = 4 }

[Flags]
public enum MapFlags { None = 0 }

[Flags]
public enum DeviceCreationFlags { None = 0 }

public enum QueryType { Event = 0 }

public enum Filter { MinMagMipLinear = 0x15 }

public enum TextureAddressMode { Clamp = 3 }

public enum ComparisonFunction { Never = 1 }

public enum UnorderedAccessViewDimension { Unknown = 0, Buffer = 1 }

[Flags]
public enum BufferUnorderedAccessViewFlags { None = 0, Raw = 1 }

/// <summary>
/// Unlike Direct3D 11's descriptions, this one and the 3D one below have no CPUAccessFlags or
/// MiscFlags fields, and the 2D one has no MiscFlags.
/// </summary>
public struct Texture1DDescription
{
    public uint Width, MipLevels, ArraySize;
    public Format Format;
    public ResourceUsage Usage;
    public BindFlags BindFlags;
}

public struct Texture2DDescription
{
    public uint Width, Height, MipLevels, ArraySize;
    public Format Format;
    public SampleDescription SampleDescription;
    public ResourceUsage Usage;
    public BindFlags BindFlags;
    public CpuAccessFlags CPUAccessFlags;
}

public struct Texture3DDescription
{
    public uint Width, Height, Depth, MipLevels;
    public Format Format;
    public ResourceUsage Usage;
    public BindFlags BindFlags;
}

public struct BufferDescription(uint byteWidth, BindFlags bindFlags, ResourceUsage usage = ResourceUsage.Default,
    CpuAccessFlags cpuAccessFlags = CpuAccessFlags.None, ResourceOptionFlags miscFlags = ResourceOptionFlags.None,
    uint structureByteStride = 0)
{
    public uint ByteWidth = byteWidth;
    public BindFlags BindFlags = bindFlags;
    public ResourceUsage Usage = usage;
    public CpuAccessFlags CPUAccessFlags = cpuAccessFlags;
    public ResourceOptionFlags MiscFlags = miscFlags;
    public uint StructureByteStride = structureByteStride;
}

/// <summary>Initial data: the first byte, and the bytes from one row (and one depth slice) to the next.</summary>
public readonly unsafe struct SubresourceData(void* dataPointer, uint rowPitch = 0, uint slicePitch = 0)
{
    public nint DataPointer { get; } = (nint)dataPointer;
    public uint RowPitch { get; } = rowPitch;
    public uint SlicePitch { get; } = slicePitch;
}

public readonly record struct SamplerDescription(Filter Filter, TextureAddressMode AddressU, TextureAddressMode AddressV,
    TextureAddressMode AddressW, float MipLODBias, uint MaxAnisotropy, ComparisonFunction ComparisonFunction,
    float MinLOD, float MaxLOD);

public readonly record struct QueryDescription(QueryType QueryType);

public struct BufferShaderResourceView
{
    public uint FirstElement, NumElements;
}

/// <summary>
/// Only the buffer member of Direct3D 11's view union is here, so a description can give a buffer's
/// element range but no mip or array range of a texture.
/// </summary>
public struct ShaderResourceViewDescription
{
    public Format Format;
    public ShaderResourceViewDimension ViewDimension;
    public BufferShaderResourceView Buffer;
}

public struct BufferUnorderedAccessView
{
    public uint FirstElement, NumElements;
    public BufferUnorderedAccessViewFlags Flags;
}

public struct UnorderedAccessViewDescription
{
    public Format Format;
    public UnorderedAccessViewDimension ViewDimension;
    public BufferUnorderedAccessView Buffer;
}

/// <summary>A mapped resource: its first byte and, for textures, the bytes from one row to the next.</summary>
public struct MappedSubresource
{
    public nint DataPointer;
    public uint RowPitch;
}
