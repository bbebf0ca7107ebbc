// Replacement for Vortice.Direct3D11 on Linux: reads the resources a SPIR-V compute shader from glslangValidator binds
// (the descriptor set layout that Direct3D 11 would take from its registers), and lets the storage images it only writes
// take the format of whatever view is bound (glslang declares float4 UAVs Rgba32f; lavapipe cannot read without a format,
// so images the shader reads keep theirs).
using System.Runtime.InteropServices;
using System.Text;
using Vortice.Vulkan;

namespace Vortice.Direct3D11;

/// <summary>One resource of a shader: its binding (t0-15 → 0-15, s → 16-31, b → 32-47, u → 48-63) and descriptor type.</summary>
internal readonly record struct SpirvBinding(uint Binding, VkDescriptorType Type);

internal static class Spirv
{
    private const uint StorageImageWriteWithoutFormat = 56;

    /// <summary>
    /// Returns the code with the format of every storage image that is only written set to Unknown (<c>Patched</c> tells
    /// whether any was), the entry point's name and the bindings.
    /// </summary>
    public static (byte[] Code, bool Patched, string EntryPoint, SpirvBinding[] Bindings) Prepare(byte[] bytes)
    {
        var code = MemoryMarshal.Cast<byte, uint>(bytes).ToArray();
        string entry = "main";
        bool hasCapability = false;
        var bindings = new Dictionary<uint, uint>();    // variable → Binding
        var blocks = new Dictionary<uint, uint>();      // struct → Block (2) or BufferBlock (3)
        var images = new Dictionary<uint, int>();       // OpTypeImage → its word index
        var samplers = new HashSet<uint>();
        var pointers = new Dictionary<uint, (uint Class, uint Type)>();
        var variables = new List<(uint Id, uint PointerType, uint Class)>();
        var types = new Dictionary<uint, uint>();       // loaded value or variable → its type
        var readImages = new HashSet<uint>();           // image types read (OpImageRead) or used atomically
        for (int i = 5; i < code.Length; i += (int)(code[i] >> 16))
        {
            switch (code[i] & 0xFFFF)
            {
                case 17: hasCapability |= code[i + 1] == StorageImageWriteWithoutFormat; break;
                case 15: entry = ReadString(code, i + 3); break;
                case 71 when code[i + 2] == 33: bindings[code[i + 1]] = code[i + 3]; break;
                case 71 when code[i + 2] is 2 or 3: blocks[code[i + 1]] = code[i + 2]; break;
                case 25: images[code[i + 1]] = i; break;
                case 26: samplers.Add(code[i + 1]); break;
                case 32: pointers[code[i + 1]] = (code[i + 2], code[i + 3]); break;
                case 59: variables.Add((code[i + 2], code[i + 1], code[i + 3])); types[code[i + 2]] = code[i + 1]; break;
                case 61: types[code[i + 2]] = code[i + 1]; break;
                case 98: readImages.Add(types.GetValueOrDefault(code[i + 3])); break;
                case 60: readImages.Add(pointers.GetValueOrDefault(types.GetValueOrDefault(code[i + 3])).Type); break;
            }
        }

        bool patched = false;
        foreach (var (type, at) in images)
        {
            if (code[at + 7] == 2 && code[at + 3] != 5 && code[at + 8] != 0 && !readImages.Contains(type))
            {
                code[at + 8] = 0;
                patched = true;
            }
        }

        var result = new List<SpirvBinding>();
        foreach (var (id, pointerType, storageClass) in variables)
        {
            if (!bindings.TryGetValue(id, out uint binding)) continue;
            uint type = pointers[pointerType].Type;
            if (images.TryGetValue(type, out int at))
            {
                if (code[at + 3] > 2) throw new NotSupportedException("Only Texture1D/2D/3D resources are supported, binding " + binding);
                result.Add(new SpirvBinding(binding, code[at + 7] == 2 ? VkDescriptorType.StorageImage : VkDescriptorType.SampledImage));
            }
            else if (samplers.Contains(type))
                result.Add(new SpirvBinding(binding, VkDescriptorType.Sampler));
            else
                result.Add(new SpirvBinding(binding, storageClass == 2 && blocks.GetValueOrDefault(type) == 2
                    ? VkDescriptorType.UniformBuffer : VkDescriptorType.StorageBuffer));
        }

        if (patched && !hasCapability)
            code = [.. code[..5], (2u << 16) | 17, StorageImageWriteWithoutFormat, .. code[5..]];
        return (MemoryMarshal.AsBytes(code.AsSpan()).ToArray(), patched, entry, result.ToArray());
    }

    private static string ReadString(uint[] code, int at)
    {
        var bytes = MemoryMarshal.AsBytes(code.AsSpan(at));
        return Encoding.UTF8.GetString(bytes[..bytes.IndexOf((byte)0)]);
    }
}
