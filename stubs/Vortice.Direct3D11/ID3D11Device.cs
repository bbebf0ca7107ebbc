// Replacement for Vortice.Direct3D11 on Linux: D3D11CreateDevice and ID3D11Device over a Vulkan device (Debian's lavapipe,
// mesa-vulkan-drivers) through Vortice.Vulkan. Work runs synchronously: every dispatch, copy, clear or upload is submitted
// and waited for, so Map, the event query and Flush have nothing left to wait for.
using Vortice.Direct3D;
using Vortice.DXGI;
using Vortice.Vulkan;

namespace Vortice.Direct3D11;

public static class D3D11
{
    /// <summary>
    /// The driver type, creation flags and feature levels are ignored and no chosen level is
    /// reported back; Direct3D 11 checks them, for example refusing a driver type other than
    /// Unknown when an adapter is given.
    /// </summary>
    public static Result D3D11CreateDevice(IDXGIAdapter? adapter, DriverType driverType, DeviceCreationFlags flags,
        FeatureLevel[] featureLevels, out ID3D11Device device, out ID3D11DeviceContext immediateContext)
    {
        if (adapter is null) return D3D11CreateDevice(IntPtr.Zero, driverType, flags, featureLevels, out device, out immediateContext);
        device = new ID3D11Device(adapter.PhysicalDevice);
        immediateContext = new ID3D11DeviceContext(device);
        return Result.Ok;
    }

    /// <summary>Creates the device on the default adapter (the first Vulkan device); <paramref name="adapterPtr"/> is zero.</summary>
    public static Result D3D11CreateDevice(IntPtr adapterPtr, DriverType driverType, DeviceCreationFlags flags,
        FeatureLevel[] featureLevels, out ID3D11Device device, out ID3D11DeviceContext immediateContext)
    {
        // The first device is the best-ranked one, so with no adapter this takes a discrete GPU
        // when there is one; Direct3D 11 takes the first DXGI adapter instead.
        var devices = VulkanInstance.PhysicalDevices;
        if (devices.Length > 0)
            return D3D11CreateDevice(new IDXGIAdapter1(devices[0]), driverType, flags, featureLevels, out device, out immediateContext);
        device = null!;
        immediateContext = null!;
        return Result.Fail("No Vulkan device (Debian: mesa-vulkan-drivers).");
    }
}

/// <summary>
/// A Vulkan device with one queue. It lives until it and every object made from it are disposed, as with Direct3D's
/// reference counts.
/// </summary>
public sealed unsafe class ID3D11Device : CppObject
{
    private readonly object _lock = new();
    private readonly VkQueue _queue;
    private readonly VkCommandPool _commandPool;
    private readonly VkCommandBuffer _commands;
    private readonly VkFence _fence;
    private readonly VkDescriptorPool _descriptorPool;
    private readonly VkPhysicalDeviceMemoryProperties _memory;
    private ID3D11SamplerState? _defaultSampler;
    private int _references = 1;

    internal ID3D11Device(VkPhysicalDevice physicalDevice)
    {
        var instance = VulkanInstance.Api;
        uint count = 0;
        instance.vkGetPhysicalDeviceQueueFamilyProperties(physicalDevice, &count, null);
        var families = stackalloc VkQueueFamilyProperties[(int)count];
        instance.vkGetPhysicalDeviceQueueFamilyProperties(physicalDevice, &count, families);
        uint family = 0;
        while ((families[family].queueFlags & VkQueueFlags.Compute) == 0) family++;

        // Every supported feature on: robust buffer and image access read 0 out of range as Direct3D does, null
        // descriptors stand for empty slots (reads give 0, writes are dropped), storage images can be written without a format.
        VkPhysicalDeviceRobustness2FeaturesKHR robustness2 = new();
        VkPhysicalDeviceVulkan13Features features13 = new() { pNext = &robustness2 };
        VkPhysicalDeviceVulkan12Features features12 = new() { pNext = &features13 };
        VkPhysicalDeviceVulkan11Features features11 = new() { pNext = &features12 };
        VkPhysicalDeviceFeatures2 features = new() { pNext = &features11 };
        instance.vkGetPhysicalDeviceFeatures2(physicalDevice, &features);
        float priority = 1;
        VkDeviceQueueCreateInfo queueInfo = new() { queueFamilyIndex = family, queueCount = 1, pQueuePriorities = &priority };
        VkDevice device;
        fixed (byte* robustness2Name = "VK_EXT_robustness2\0"u8)
        {
            byte* extension = robustness2Name;
            VkDeviceCreateInfo deviceInfo = new()
            {
                pNext = &features, queueCreateInfoCount = 1, pQueueCreateInfos = &queueInfo,
                enabledExtensionCount = 1, ppEnabledExtensionNames = &extension,
            };
            instance.vkCreateDevice(physicalDevice, &deviceInfo, &device).CheckResult();
        }
        Api = new VkDeviceApi(instance, device);
        instance.vkGetPhysicalDeviceMemoryProperties(physicalDevice, out _memory);

        Api.vkGetDeviceQueue(family, 0, out _queue);
        VkCommandPoolCreateInfo poolInfo = new() { flags = VkCommandPoolCreateFlags.ResetCommandBuffer, queueFamilyIndex = family };
        Api.vkCreateCommandPool(&poolInfo, out _commandPool).CheckResult();
        VkCommandBufferAllocateInfo commandInfo = new() { commandPool = _commandPool, level = VkCommandBufferLevel.Primary, commandBufferCount = 1 };
        VkCommandBuffer commands;
        Api.vkAllocateCommandBuffers(&commandInfo, &commands).CheckResult();
        _commands = commands;
        VkFenceCreateInfo fenceInfo = new();
        Api.vkCreateFence(&fenceInfo, out _fence).CheckResult();
        var sizes = stackalloc VkDescriptorPoolSize[]
        {
            new(VkDescriptorType.Sampler, 16), new(VkDescriptorType.SampledImage, 16), new(VkDescriptorType.StorageImage, 16),
            new(VkDescriptorType.UniformBuffer, 16), new(VkDescriptorType.StorageBuffer, 32),
        };
        VkDescriptorPoolCreateInfo descriptorInfo = new() { maxSets = 1, poolSizeCount = 5, pPoolSizes = sizes };
        Api.vkCreateDescriptorPool(&descriptorInfo, out _descriptorPool).CheckResult();
    }

    internal VkDeviceApi Api { get; }

    /// <summary>
    /// Each call makes a new sampler, whereas Direct3D 11 hands back the existing object when the
    /// same description was used before.
    /// </summary>
    public ID3D11SamplerState CreateSamplerState(SamplerDescription description) => new(this, description);

    public ID3D11Texture1D CreateTexture1D(in Texture1DDescription description, SubresourceData? initialData = null) =>
        new(this, description, initialData);

    public ID3D11Texture2D CreateTexture2D(in Texture2DDescription description, SubresourceData? initialData = null) =>
        new(this, description, initialData);

    public ID3D11Texture3D CreateTexture3D(in Texture3DDescription description, SubresourceData? initialData = null) =>
        new(this, description, initialData);

    public ID3D11Buffer CreateBuffer(in BufferDescription description, SubresourceData? initialData = null) =>
        new(this, description, initialData);

    /// <summary>
    /// Only the description's buffer element range is used; its format and dimension are ignored,
    /// whereas Direct3D 11 reads the resource through the view's format. Without a description both
    /// range values are passed as 0.
    /// </summary>
    public ID3D11ShaderResourceView CreateShaderResourceView(ID3D11Resource resource, ShaderResourceViewDescription? description = null) =>
        new(resource, description?.Buffer.FirstElement ?? 0, description?.Buffer.NumElements ?? 0);

    public ID3D11UnorderedAccessView CreateUnorderedAccessView(ID3D11Resource resource, UnorderedAccessViewDescription? description = null) =>
        new(resource, description?.Buffer.FirstElement ?? 0, description?.Buffer.NumElements ?? 0);

    public ID3D11Query CreateQuery(QueryDescription description) => new(this);

    public ID3D11ComputeShader CreateComputeShader(byte[] shaderBytecode) => new(this, shaderBytecode);

    /// <summary>Records commands into the device's command buffer, submits them and waits until they have run.</summary>
    internal void Submit(Action<VkCommandBuffer> record)
    {
        lock (_lock)
        {
            Api.vkBeginCommandBuffer(_commands, VkCommandBufferUsageFlags.OneTimeSubmit).CheckResult();
            Barrier(_commands, VkPipelineStageFlags.AllCommands, VkAccessFlags.MemoryRead | VkAccessFlags.MemoryWrite);
            record(_commands);
            Barrier(_commands, VkPipelineStageFlags.Host, VkAccessFlags.HostRead);
            Api.vkEndCommandBuffer(_commands).CheckResult();
            VkCommandBuffer commands = _commands;
            VkSubmitInfo submit = new() { commandBufferCount = 1, pCommandBuffers = &commands };
            Api.vkQueueSubmit(_queue, 1, &submit, _fence).CheckResult();
            Api.vkWaitForFences(_fence, true, ulong.MaxValue).CheckResult();
            Api.vkResetFences(_fence).CheckResult();
            Api.vkResetDescriptorPool(_descriptorPool, 0).CheckResult();
        }
    }

    /// <summary>Makes all earlier writes visible to the given stage.</summary>
    internal void Barrier(VkCommandBuffer commands, VkPipelineStageFlags stage, VkAccessFlags access)
    {
        VkMemoryBarrier barrier = new() { srcAccessMask = VkAccessFlags.MemoryWrite, dstAccessMask = access };
        Api.vkCmdPipelineBarrier(commands, VkPipelineStageFlags.AllCommands, stage, 0, 1, &barrier, 0, null, 0, null);
    }

    /// <summary>The descriptor set of one dispatch (valid until its submit returns).</summary>
    internal VkDescriptorSet AllocateSet(VkDescriptorSetLayout layout)
    {
        VkDescriptorSetAllocateInfo info = new() { descriptorPool = _descriptorPool, descriptorSetCount = 1, pSetLayouts = &layout };
        VkDescriptorSet set;
        Api.vkAllocateDescriptorSets(&info, &set).CheckResult();
        return set;
    }

    internal VkDeviceMemory Allocate(VkMemoryRequirements requirements, VkMemoryPropertyFlags flags)
    {
        uint type = 0;
        while ((requirements.memoryTypeBits & (1u << (int)type)) == 0 || (_memory.memoryTypes[(int)type].propertyFlags & flags) != flags)
            type++;
        VkMemoryAllocateInfo info = new() { allocationSize = requirements.size, memoryTypeIndex = type };
        Api.vkAllocateMemory(&info, out VkDeviceMemory memory).CheckResult();
        return memory;
    }

    /// <summary>Direct3D's state for an empty sampler slot: linear filtering, clamped.</summary>
    internal ID3D11SamplerState DefaultSampler => _defaultSampler ??= new ID3D11SamplerState(this,
        new SamplerDescription(Filter.MinMagMipLinear, TextureAddressMode.Clamp, TextureAddressMode.Clamp, TextureAddressMode.Clamp,
            0, 1, ComparisonFunction.Never, float.MinValue, float.MaxValue), counted: false);

    internal void AddReference() => Interlocked.Increment(ref _references);

    internal void ReleaseReference()
    {
        if (Interlocked.Decrement(ref _references) != 0) return;
        _defaultSampler?.Dispose();
        Api.vkDestroyDescriptorPool(_descriptorPool);
        Api.vkDestroyFence(_fence);
        Api.vkDestroyCommandPool(_commandPool);
        Api.vkDestroyDevice();
    }

    private protected override void Release() => ReleaseReference();
}
