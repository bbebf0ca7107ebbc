// Replacement for Vortice.Direct3D11 on Linux: buffers, textures, views, sampler, query and compute shader objects over
// Vulkan (Vortice.Vulkan). Buffers and the textures the CPU reads back (staging) live in host-visible memory, mapped for good;
// other textures are images kept in the GENERAL layout, so that one image serves as SRV, UAV and copy source alike.
using System.Text;
using Vortice.Direct3D;
using Vortice.DXGI;
using Vortice.Vulkan;

namespace Vortice.Direct3D11;

/// <summary>An object made by a device; it keeps the device alive until disposed.</summary>
public abstract class ID3D11DeviceChild : CppObject
{
    private readonly bool _counted;

    private protected ID3D11DeviceChild(ID3D11Device device, bool counted)
    {
        Device = device;
        _counted = counted;
        if (counted) device.AddReference();
    }

    internal ID3D11Device Device { get; }

    private protected VkDeviceApi Api => Device.Api;

    private protected sealed override void Release()
    {
        Free();
        if (_counted) Device.ReleaseReference();
    }

    private protected abstract void Free();
}

public abstract unsafe class ID3D11Resource : ID3D11DeviceChild
{
    private protected ID3D11Resource(ID3D11Device device) : base(device, true) { }

    internal VkBuffer Buffer;
    internal VkImage Image;
    internal VkDeviceMemory Memory;
    internal byte* Mapped;
    internal ulong Size;
    internal uint Stride;
    internal VkImageType ImageType;
    internal VkFormat VkFormat;
    internal VkExtent3D Extent;
    internal uint TexelBytes;

    /// <summary>A texture: an image, or a host-visible buffer of tightly packed rows when the CPU reads it back.</summary>
    private protected void InitTexture(VkImageType type, Format format, uint width, uint height, uint depth,
        BindFlags bindFlags, ResourceUsage usage, SubresourceData? data)
    {
        var (vkFormat, bytes) = FormatInfo.Of(format);
        if (usage != ResourceUsage.Staging)
            InitImage(type, vkFormat, bytes, width, height, depth, (bindFlags & BindFlags.UnorderedAccess) != 0, data);
        else
        {
            (Extent, TexelBytes) = (new VkExtent3D(width, height, depth), bytes);
            InitBuffer((ulong)width * height * depth * bytes, null);
        }
    }

    /// <summary>An image in the GENERAL layout, filled from <paramref name="data"/> or cleared to zero.</summary>
    private protected void InitImage(VkImageType type, VkFormat format, uint texelBytes, uint width, uint height, uint depth,
        bool storage, SubresourceData? data)
    {
        (ImageType, VkFormat, Extent, TexelBytes) = (type, format, new VkExtent3D(width, height, depth), texelBytes);
        // Every texture gets one mip level and one array layer here, whatever its description asks
        // for, whereas Direct3D 11 creates the MipLevels and ArraySize the description gives.
        VkImageCreateInfo info = new()
        {
            imageType = type, format = format, extent = Extent, mipLevels = 1, arrayLayers = 1, samples = VkSampleCountFlags.Count1,
            tiling = VkImageTiling.Optimal, initialLayout = VkImageLayout.Undefined,
            usage = VkImageUsageFlags.Sampled | VkImageUsageFlags.TransferSrc | VkImageUsageFlags.TransferDst
                | (storage ? VkImageUsageFlags.Storage : VkImageUsageFlags.None),
        };
        Api.vkCreateImage(&info, out Image).CheckResult();
        Api.vkGetImageMemoryRequirements(Image, out var requirements);
        Memory = Device.Allocate(requirements, VkMemoryPropertyFlags.None);
        Api.vkBindImageMemory(Image, Memory, 0).CheckResult();

        UploadBuffer? upload = null;
        if (data is { } source)
        {
            uint row = width * texelBytes, rowPitch = source.RowPitch != 0 ? source.RowPitch : row;
            uint slicePitch = source.SlicePitch != 0 ? source.SlicePitch : rowPitch * height;
            upload = new UploadBuffer(Device);
            upload.InitBuffer((ulong)row * height * depth, null);
            for (uint z = 0; z < depth; z++)
                for (uint y = 0; y < height; y++)
                    System.Buffer.MemoryCopy((byte*)source.DataPointer + (long)z * slicePitch + (long)y * rowPitch,
                        upload.Mapped + ((long)z * height + y) * row, row, row);
        }
        Device.Submit(commands =>
        {
            var range = new VkImageSubresourceRange(VkImageAspectFlags.Color, 0, 1, 0, 1);
            VkImageMemoryBarrier toGeneral = new()
            {
                dstAccessMask = VkAccessFlags.TransferWrite, oldLayout = VkImageLayout.Undefined, newLayout = VkImageLayout.General,
                image = Image, subresourceRange = range,
            };
            Api.vkCmdPipelineBarrier(commands, VkPipelineStageFlags.TopOfPipe, VkPipelineStageFlags.Transfer, 0, 0, null, 0, null, 1, &toGeneral);
            if (upload is null)
            {
                VkClearColorValue zero = default;
                Api.vkCmdClearColorImage(commands, Image, VkImageLayout.General, &zero, 1, &range);
            }
            else
            {
                VkBufferImageCopy region = new() { imageSubresource = new(VkImageAspectFlags.Color, 0, 0, 1), imageExtent = Extent };
                Api.vkCmdCopyBufferToImage(commands, upload.Buffer, Image, VkImageLayout.General, 1, &region);
            }
        });
        upload?.Dispose();
    }

    /// <summary>A host-visible buffer, mapped for good, filled from <paramref name="data"/> or zero.</summary>
    private protected void InitBuffer(ulong size, void* data)
    {
        Size = size;
        VkBufferCreateInfo info = new()
        {
            size = size,
            usage = VkBufferUsageFlags.TransferSrc | VkBufferUsageFlags.TransferDst | VkBufferUsageFlags.UniformBuffer | VkBufferUsageFlags.StorageBuffer,
        };
        Api.vkCreateBuffer(&info, out Buffer).CheckResult();
        Api.vkGetBufferMemoryRequirements(Buffer, out var requirements);
        Memory = Device.Allocate(requirements, VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent);
        Api.vkBindBufferMemory(Buffer, Memory, 0).CheckResult();
        void* mapped;
        Api.vkMapMemory(Memory, 0, size, 0, &mapped).CheckResult();
        Mapped = (byte*)mapped;
        if (data is null) System.Runtime.InteropServices.NativeMemory.Clear(Mapped, (nuint)size);
        else System.Buffer.MemoryCopy(data, Mapped, size, size);
    }

    private protected override void Free()
    {
        if (Image.IsNotNull) Api.vkDestroyImage(Image);
        if (Buffer.IsNotNull) Api.vkDestroyBuffer(Buffer);
        Api.vkFreeMemory(Memory);
    }
}

/// <summary>The staging buffer of an upload.</summary>
internal sealed class UploadBuffer(ID3D11Device device) : ID3D11Resource(device);

public sealed unsafe class ID3D11Buffer : ID3D11Resource
{
    internal ID3D11Buffer(ID3D11Device device, in BufferDescription description, SubresourceData? data) : base(device)
    {
        Stride = description.StructureByteStride;
        InitBuffer(description.ByteWidth, data is { } source ? (void*)source.DataPointer : null);
    }
}

public sealed class ID3D11Texture1D : ID3D11Resource
{
    internal ID3D11Texture1D(ID3D11Device device, in Texture1DDescription d, SubresourceData? data) : base(device) =>
        InitTexture(VkImageType.Image1D, d.Format, d.Width, 1, 1, d.BindFlags, d.Usage, data);
}

public sealed class ID3D11Texture2D : ID3D11Resource
{
    internal ID3D11Texture2D(ID3D11Device device, in Texture2DDescription d, SubresourceData? data) : base(device)
    {
        Description = d;
        InitTexture(VkImageType.Image2D, d.Format, d.Width, d.Height, 1, d.BindFlags, d.Usage, data);
    }

    public Texture2DDescription Description { get; }
}

public sealed class ID3D11Texture3D : ID3D11Resource
{
    internal ID3D11Texture3D(ID3D11Device device, in Texture3DDescription d, SubresourceData? data) : base(device) =>
        InitTexture(VkImageType.Image3D, d.Format, d.Width, d.Height, d.Depth, d.BindFlags, d.Usage, data);
}

/// <summary>A view: the whole image of a texture, or a range of a buffer's elements (all of it when none is given).</summary>
public abstract unsafe class ID3D11View : ID3D11DeviceChild
{
    private protected ID3D11View(ID3D11Resource resource, uint firstElement, uint numElements) : base(resource.Device, true)
    {
        Resource = resource;
        if (resource.Image.IsNotNull)
        {
            // The image view always takes the resource's own format and its single mip and layer,
            // whereas a Direct3D 11 view gets its format and subresource range from its view
            // description.
            VkImageViewCreateInfo info = new()
            {
                image = resource.Image, viewType = (VkImageViewType)resource.ImageType, format = resource.VkFormat,
                subresourceRange = new VkImageSubresourceRange(VkImageAspectFlags.Color, 0, 1, 0, 1),
            };
            Api.vkCreateImageView(&info, out ImageView).CheckResult();
        }
        else
        {
            uint stride = resource.Stride != 0 ? resource.Stride : 4;
            Offset = (ulong)firstElement * stride;
            Range = numElements != 0 ? (ulong)numElements * stride : resource.Size;
        }
    }

    internal ID3D11Resource Resource { get; }
    internal VkImageView ImageView;
    internal ulong Offset, Range;

    private protected override void Free()
    {
        if (ImageView.IsNotNull) Api.vkDestroyImageView(ImageView);
    }
}

public sealed class ID3D11ShaderResourceView : ID3D11View
{
    internal ID3D11ShaderResourceView(ID3D11Resource resource, uint firstElement, uint numElements) : base(resource, firstElement, numElements) { }
}

public sealed class ID3D11UnorderedAccessView : ID3D11View
{
    internal ID3D11UnorderedAccessView(ID3D11Resource resource, uint firstElement, uint numElements) : base(resource, firstElement, numElements) { }
}

public sealed unsafe class ID3D11SamplerState : ID3D11DeviceChild
{
    internal ID3D11SamplerState(ID3D11Device device, SamplerDescription d, bool counted = true) : base(device, counted)
    {
        var filter = d.Filter == Filter.MinMagMipLinear ? VkFilter.Linear : VkFilter.Nearest;
        // Only Filter.MinMagMipLinear samples linearly here, and every other filter, anisotropic
        // and comparison filters included, samples nearest, whereas Direct3D 11 applies each
        // filter the description names. anisotropyEnable is never set, so Vulkan ignores the
        // MaxAnisotropy passed below.
        VkSamplerCreateInfo info = new()
        {
            magFilter = filter, minFilter = filter,
            mipmapMode = d.Filter == Filter.MinMagMipLinear ? VkSamplerMipmapMode.Linear : VkSamplerMipmapMode.Nearest,
            // Clamp is the only address mode the core uses.
            addressModeU = VkSamplerAddressMode.ClampToEdge, addressModeV = VkSamplerAddressMode.ClampToEdge,
            addressModeW = VkSamplerAddressMode.ClampToEdge,
            mipLodBias = d.MipLODBias, maxAnisotropy = d.MaxAnisotropy,
            minLod = Math.Clamp(d.MinLOD, 0, 1000), maxLod = Math.Clamp(d.MaxLOD, 0, 1000),
        };
        Api.vkCreateSampler(&info, out Handle).CheckResult();
    }

    internal VkSampler Handle;

    private protected override void Free() => Api.vkDestroySampler(Handle);
}

public abstract class ID3D11Asynchronous(ID3D11Device device) : ID3D11DeviceChild(device, true)
{
    private protected override void Free() { }
}

/// <summary>The event query: the device finishes each piece of work before returning, so it is always signalled.</summary>
public sealed class ID3D11Query(ID3D11Device device) : ID3D11Asynchronous(device);

/// <summary>A compute pipeline built from SPIR-V, with the descriptor set layout its bindings call for.</summary>
public sealed unsafe class ID3D11ComputeShader : ID3D11DeviceChild
{
    private readonly VkShaderModule _module;

    internal ID3D11ComputeShader(ID3D11Device device, byte[] bytecode) : base(device, true)
    {
        // The bytecode goes through Spirv.Prepare, and its output becomes a Vulkan shader module,
        // whereas Direct3D 11 takes compiled HLSL bytecode.
        var (code, _, entryPoint, bindings) = Spirv.Prepare(bytecode);
        Bindings = bindings;
        fixed (byte* p = code)
        {
            VkShaderModuleCreateInfo moduleInfo = new() { codeSize = (nuint)code.Length, pCode = (uint*)p };
            Api.vkCreateShaderModule(&moduleInfo, out _module).CheckResult();
        }
        var layoutBindings = stackalloc VkDescriptorSetLayoutBinding[bindings.Length];
        for (int i = 0; i < bindings.Length; i++)
        {
            layoutBindings[i] = new VkDescriptorSetLayoutBinding
            {
                binding = bindings[i].Binding, descriptorType = bindings[i].Type, descriptorCount = 1, stageFlags = VkShaderStageFlags.Compute,
            };
        }
        VkDescriptorSetLayoutCreateInfo setInfo = new() { bindingCount = (uint)bindings.Length, pBindings = layoutBindings };
        Api.vkCreateDescriptorSetLayout(&setInfo, out SetLayout).CheckResult();
        VkDescriptorSetLayout setLayout = SetLayout;
        VkPipelineLayoutCreateInfo layoutInfo = new() { setLayoutCount = 1, pSetLayouts = &setLayout };
        Api.vkCreatePipelineLayout(&layoutInfo, out Layout).CheckResult();
        fixed (byte* name = Encoding.UTF8.GetBytes(entryPoint + "\0"))
        {
            VkComputePipelineCreateInfo pipelineInfo = new()
            {
                stage = new VkPipelineShaderStageCreateInfo { stage = VkShaderStageFlags.Compute, module = _module, pName = name },
                layout = Layout,
            };
            VkPipeline pipeline;
            Api.vkCreateComputePipelines(default, 1, &pipelineInfo, &pipeline).CheckResult();
            Pipeline = pipeline;
        }
    }

    internal SpirvBinding[] Bindings { get; }
    internal VkDescriptorSetLayout SetLayout;
    internal VkPipelineLayout Layout;
    internal VkPipeline Pipeline;

    private protected override void Free()
    {
        Api.vkDestroyPipeline(Pipeline);
        Api.vkDestroyPipelineLayout(Layout);
        Api.vkDestroyDescriptorSetLayout(SetLayout);
        Api.vkDestroyShaderModule(_module);
    }
}
