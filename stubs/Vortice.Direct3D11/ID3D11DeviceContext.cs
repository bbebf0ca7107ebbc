// Replacement for Vortice.Direct3D11 on Linux: the immediate context's compute state and commands, each recorded into a
// Vulkan command buffer and run to completion before the call returns (ID3D11Device.Submit).
using System.Numerics;
using Vortice.Mathematics;
using Vortice.Vulkan;

namespace Vortice.Direct3D11;

public sealed unsafe class ID3D11DeviceContext : ID3D11DeviceChild
{
    private const int Slots = 16;
    private const ulong WholeSize = ulong.MaxValue;

    private ID3D11ComputeShader? _shader;
    private readonly ID3D11ShaderResourceView?[] _srvs = new ID3D11ShaderResourceView?[Slots];
    private readonly ID3D11UnorderedAccessView?[] _uavs = new ID3D11UnorderedAccessView?[Slots];
    private readonly ID3D11Buffer?[] _constantBuffers = new ID3D11Buffer?[Slots];
    private readonly ID3D11SamplerState?[] _samplers = new ID3D11SamplerState?[Slots];

    internal ID3D11DeviceContext(ID3D11Device device) : base(device, true) { }

    public void CSSetShader(ID3D11ComputeShader? computeShader) => _shader = computeShader;

    public void CSSetShaderResources(uint startSlot, uint numViews, ID3D11ShaderResourceView?[] shaderResourceViews) =>
        Array.Copy(shaderResourceViews, 0, _srvs, startSlot, numViews);

    public void CSSetUnorderedAccessViews(uint startSlot, uint numUAVs, ID3D11UnorderedAccessView?[] unorderedAccessViews) =>
        Array.Copy(unorderedAccessViews, 0, _uavs, startSlot, numUAVs);

    public void CSSetConstantBuffer(uint slot, ID3D11Buffer? constantBuffer) => _constantBuffers[slot] = constantBuffer;

    public void CSSetSampler(uint slot, ID3D11SamplerState? sampler) => _samplers[slot] = sampler;

    /// <summary>Runs the compute shader with what is bound now; an empty slot gets a null descriptor, which reads as zero.</summary>
    public void Dispatch(uint threadGroupCountX, uint threadGroupCountY, uint threadGroupCountZ)
    {
        var shader = _shader ?? throw new InvalidOperationException("No compute shader is set.");
        var bindings = shader.Bindings;
        var images = new VkDescriptorImageInfo[bindings.Length];
        var buffers = new VkDescriptorBufferInfo[bindings.Length];
        for (int i = 0; i < bindings.Length; i++)
        {
            var (binding, type) = bindings[i];
            uint slot = binding % Slots;
            buffers[i].range = WholeSize;
            images[i].imageLayout = VkImageLayout.General;
            if (type == VkDescriptorType.Sampler)
                images[i].sampler = (_samplers[slot] ?? Device.DefaultSampler).Handle;
            else if (type == VkDescriptorType.UniformBuffer)
            {
                if (_constantBuffers[slot] is { } constants) buffers[i].buffer = constants.Buffer;
            }
            else if ((binding >= 3 * Slots ? _uavs[slot] : (ID3D11View?)_srvs[slot]) is { } view)
            {
                images[i].imageView = view.ImageView;
                buffers[i] = new VkDescriptorBufferInfo { buffer = view.Resource.Buffer, offset = view.Offset, range = view.Range };
            }
        }

        Device.Submit(commands =>
        {
            var set = Device.AllocateSet(shader.SetLayout);
            var writes = stackalloc VkWriteDescriptorSet[bindings.Length];
            fixed (VkDescriptorImageInfo* pImages = images)
            fixed (VkDescriptorBufferInfo* pBuffers = buffers)
            {
                for (int i = 0; i < bindings.Length; i++)
                {
                    writes[i] = new VkWriteDescriptorSet
                    {
                        dstSet = set, dstBinding = bindings[i].Binding, descriptorCount = 1, descriptorType = bindings[i].Type,
                        pImageInfo = pImages + i, pBufferInfo = pBuffers + i,
                    };
                }
                Api.vkUpdateDescriptorSets((uint)bindings.Length, writes, 0, null);
            }
            Api.vkCmdBindPipeline(commands, VkPipelineBindPoint.Compute, shader.Pipeline);
            Api.vkCmdBindDescriptorSets(commands, VkPipelineBindPoint.Compute, shader.Layout, 0, 1, &set, 0, null);
            Api.vkCmdDispatch(commands, threadGroupCountX, threadGroupCountY, threadGroupCountZ);
        });
    }

    /// <summary>Copies a whole texture to a texture or to a staging texture, or a buffer to a buffer.</summary>
    public void CopyResource(ID3D11Resource dstResource, ID3D11Resource srcResource) => Device.Submit(commands =>
    {
        // Only the first mip level and array layer are copied, sized by the source; Direct3D 11's
        // CopyResource copies every subresource and asks for matching sizes, while buffers here
        // copy the smaller of the two sizes.
        var layers = new VkImageSubresourceLayers(VkImageAspectFlags.Color, 0, 0, 1);
        if (srcResource.Image.IsNull)
        {
            VkBufferCopy region = new() { size = Math.Min(srcResource.Size, dstResource.Size) };
            Api.vkCmdCopyBuffer(commands, srcResource.Buffer, dstResource.Buffer, 1, &region);
        }
        else if (dstResource.Image.IsNull)
        {
            VkBufferImageCopy region = new() { imageSubresource = layers, imageExtent = srcResource.Extent };
            Api.vkCmdCopyImageToBuffer(commands, srcResource.Image, VkImageLayout.General, dstResource.Buffer, 1, &region);
        }
        else
        {
            VkImageCopy region = new() { srcSubresource = layers, dstSubresource = layers, extent = srcResource.Extent };
            Api.vkCmdCopyImage(commands, srcResource.Image, VkImageLayout.General, dstResource.Image, VkImageLayout.General, 1, &region);
        }
    });

    public MappedSubresource Map(ID3D11Buffer resource, MapMode mode, MapFlags flags = MapFlags.None) => Map(resource, 0, mode, flags);

    /// <summary>Buffers and staging textures stay mapped; a staging texture's rows are tightly packed.</summary>
    public MappedSubresource Map(ID3D11Resource resource, uint subresource, MapMode mode, MapFlags flags = MapFlags.None)
    {
        // The subresource, mode and flags are ignored: every call hands back the same persistently
        // mapped memory, and Unmap does nothing.
        if (resource.Mapped == null) throw new InvalidOperationException("Only buffers and staging textures can be mapped.");
        return new MappedSubresource { DataPointer = (nint)resource.Mapped, RowPitch = resource.Extent.width * resource.TexelBytes };
    }

    public void Unmap(ID3D11Resource resource, uint subresource) { }

    /// <summary>
    /// A buffer view is filled with the bits of X alone in every 32-bit word, and an image is
    /// cleared at its first mip and layer only; Direct3D 11 clears the whole view using its format.
    /// </summary>
    public void ClearUnorderedAccessView(ID3D11UnorderedAccessView unorderedAccessView, Vector4 values) => Device.Submit(commands =>
        Clear(commands, unorderedAccessView, new VkClearColorValue(values.X, values.Y, values.Z, values.W), BitConverter.SingleToUInt32Bits(values.X)));

    public void ClearUnorderedAccessView(ID3D11UnorderedAccessView unorderedAccessView, Int4 values) => Device.Submit(commands =>
        Clear(commands, unorderedAccessView, new VkClearColorValue((uint)values.X, (uint)values.Y, (uint)values.Z, (uint)values.W), (uint)values.X));

    /// <summary>Work is finished when each call returns, so the event query is signalled at once.</summary>
    public void End(ID3D11Asynchronous async) { }

    public bool IsDataAvailable(ID3D11Asynchronous async) => true;

    public void Flush() { }

    public void ClearState()
    {
        _shader = null;
        Array.Clear(_srvs);
        Array.Clear(_uavs);
        Array.Clear(_constantBuffers);
        Array.Clear(_samplers);
    }

    /// <summary>Fills an image view with <paramref name="color"/>, or a buffer view with the 32-bit <paramref name="word"/>.</summary>
    private void Clear(VkCommandBuffer commands, ID3D11View view, VkClearColorValue color, uint word)
    {
        if (view.ImageView.IsNull)
        {
            Api.vkCmdFillBuffer(commands, view.Resource.Buffer, view.Offset, view.Range, word);
            return;
        }
        var range = new VkImageSubresourceRange(VkImageAspectFlags.Color, 0, 1, 0, 1);
        Api.vkCmdClearColorImage(commands, view.Resource.Image, VkImageLayout.General, &color, 1, &range);
    }

    private protected override void Free() { }
}
