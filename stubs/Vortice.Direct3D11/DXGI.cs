// Replacement for Vortice.DXGI on Linux: the factory lists the Vulkan physical devices (Debian's lavapipe from
// mesa-vulkan-drivers) as adapters, and Format names the DXGI formats the core uses, with their Vulkan equivalents.
using Vortice.Direct3D;
using Vortice.Vulkan;
using static Vortice.Vulkan.Vulkan;

namespace Vortice.DXGI;

public enum Format
{
    Unknown = 0,
    R32G32B32A32_Float = 2,
    R16G16B16A16_Float = 10,
    R16G16B16A16_UNorm = 11,
    R16G16B16A16_UInt = 12,
    R32G32_Float = 16,
    R8G8B8A8_UNorm = 28,
    R32_Typeless = 39,
    R32_Float = 41,
    R16_UInt = 57,
}

public readonly record struct SampleDescription(uint Count, uint Quality);

public enum GpuPreference { HighPerformance = 2 }

public static class DXGI
{
    public static T CreateDXGIFactory1<T>() where T : IDXGIFactory6 => (T)new IDXGIFactory6();
}

/// <summary>Lists the Vulkan devices, fastest kind first.</summary>
public class IDXGIFactory6 : CppObject
{
    /// <summary>
    /// The preference argument is ignored: adapters always come in VulkanInstance's rank order
    /// (discrete, integrated, virtual, CPU, then any other), whereas DXGI orders them by the
    /// preference passed. An index past the last device gives DXGI_ERROR_NOT_FOUND and a null
    /// adapter, as in DXGI.
    /// </summary>
    public Result EnumAdapterByGpuPreference(uint adapter, GpuPreference preference, out IDXGIAdapter1? adapterOut)
    {
        var devices = VulkanInstance.PhysicalDevices;
        adapterOut = adapter < devices.Length ? new IDXGIAdapter1(devices[adapter]) : null;
        return adapterOut is null ? new Result(unchecked((int)0x887A0002), "DXGI_ERROR_NOT_FOUND") : Result.Ok;
    }

    private protected override void Release() { }
}

public class IDXGIAdapter : CppObject
{
    internal IDXGIAdapter(VkPhysicalDevice physicalDevice) => PhysicalDevice = physicalDevice;

    internal VkPhysicalDevice PhysicalDevice { get; }

    private protected override void Release() { }
}

public sealed class IDXGIAdapter1 : IDXGIAdapter
{
    internal IDXGIAdapter1(VkPhysicalDevice physicalDevice) : base(physicalDevice) { }

    public unsafe AdapterDescription1 Description1
    {
        get
        {
            VulkanInstance.Api.vkGetPhysicalDeviceProperties(PhysicalDevice, out var props);
            // Only the adapter name is filled in; DXGI's description also gives vendor and device
            // identifiers and memory sizes.
            return new AdapterDescription1 { Description = new string((sbyte*)props.deviceName) };
        }
    }
}

public struct AdapterDescription1
{
    public string Description;
}

/// <summary>The process-wide Vulkan instance and its physical devices, discrete GPUs first and CPU (lavapipe) last.</summary>
internal static unsafe class VulkanInstance
{
    private static readonly Lazy<(VkInstanceApi Api, VkPhysicalDevice[] Devices)> State = new(Create);

    public static VkInstanceApi Api => State.Value.Api;

    public static VkPhysicalDevice[] PhysicalDevices => State.Value.Devices;

    private static (VkInstanceApi, VkPhysicalDevice[]) Create()
    {
        vkInitialize(null!).CheckResult();
        VkApplicationInfo app = new() { apiVersion = VkVersion.Version_1_3 };
        VkInstanceCreateInfo info = new() { pApplicationInfo = &app };
        vkCreateInstance(&info, out VkInstance instance).CheckResult();
        var api = GetApi(instance);
        uint count = 0;
        api.vkEnumeratePhysicalDevices(&count, null).CheckResult();
        var devices = new VkPhysicalDevice[count];
        fixed (VkPhysicalDevice* p = devices) api.vkEnumeratePhysicalDevices(&count, p).CheckResult();
        int Rank(VkPhysicalDevice d)
        {
            api.vkGetPhysicalDeviceProperties(d, out var props);
            return props.deviceType switch
            {
                VkPhysicalDeviceType.DiscreteGpu => 0, VkPhysicalDeviceType.IntegratedGpu => 1,
                VkPhysicalDeviceType.VirtualGpu => 2, VkPhysicalDeviceType.Cpu => 3, _ => 4,
            };
        }
        return (api, devices.OrderBy(Rank).ToArray());
    }
}

/// <summary>The Vulkan format and texel size of each DXGI format.</summary>
internal static class FormatInfo
{
    public static (VkFormat Vk, uint Bytes) Of(Format format) => format switch
    {
        Format.R32G32B32A32_Float => (VkFormat.R32G32B32A32Sfloat, 16),
        Format.R16G16B16A16_Float => (VkFormat.R16G16B16A16Sfloat, 8),
        Format.R16G16B16A16_UNorm => (VkFormat.R16G16B16A16Unorm, 8),
        Format.R16G16B16A16_UInt => (VkFormat.R16G16B16A16Uint, 8),
        Format.R32G32_Float => (VkFormat.R32G32Sfloat, 8),
        Format.R8G8B8A8_UNorm => (VkFormat.R8G8B8A8Unorm, 4),
        Format.R32_Typeless => (VkFormat.R32Uint, 4),
        Format.R32_Float => (VkFormat.R32Sfloat, 4),
        Format.R16_UInt => (VkFormat.R16Uint, 2),
        _ => throw new NotSupportedException("DXGI format " + format),
    };
}
