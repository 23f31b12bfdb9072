/*
 * Writes one material's header and its data blocks in two passes. WriteHeader emits the magic,
 * flags and name. It reserves a pointer slot for each table and returns them as a Slots value.
 * WriteBody is called later with that value; it emits each table and resolves the matching slot to
 * where the table landed. Most tables are resolved only when they hold data, and the
 * texture-related slots are reserved only when the material references textures.
 */
using System;
using System.Linq;

using BfresSharp.Model.Material;
using BfresSharp.Switch.Common;
using BfresSharp.Switch.IO;

namespace BfresSharp.Switch.Models;

/// <summary>v10 <c>FMAT</c> header and tables. The header reserves a pointer for each table;
/// <see cref="WriteBody"/> emits the tables and resolves those pointers.</summary>
public static class MaterialV10Writer
{
    /// <summary>
    /// Runtime space per sampler, in 8-byte words: 15 × 8 = 120 bytes, so 3 samplers get 360 zero
    /// bytes.
    /// </summary>
    private const int SamplerRuntimeLongs = 15;

    public static Slots WriteHeader(SwitchWriter writer, Material material, int index)
    {
        writer.Out.Bytes("FMAT"u8).U32(material.Flags);
        writer.StringPointer(material.Name);

        bool hasTexture = material.TextureRefs.Count > 0;
        // Reserves a real pointer only when textures exist; otherwise an unlisted zero is written
        // instead.
        int TexBlock() => hasTexture ? writer.Pointer() : writer.Unlisted(0);

        // The order of these calls is the header layout, so reordering them moves fields in the
        // output.
        int info = writer.Pointer();
        int textureTable = TexBlock();
        int textureNames = TexBlock();
        int samplerTable = writer.Pointer();
        int samplers = writer.Pointer();
        int samplerDict = writer.Pointer();
        int renderInfoData = writer.Pointer();
        int renderInfoCounts = writer.Pointer();
        int renderInfoOffsets = writer.Pointer();
        int paramData = writer.Pointer();
        int paramIndices = writer.Pointer();
        writer.Unlisted(0);
        int userArray = writer.Pointer();
        int userDict = writer.Pointer();
        int volatileBlock = writer.Pointer();
        writer.Unlisted(0);

        // The two TexBlock calls run in argument order after the trailing unlisted zero, so the
        // sampler-slot entry comes before the texture-slot entry.
        Slots slots = new(info, textureTable, textureNames, samplerTable, samplers, samplerDict,
            renderInfoData, renderInfoCounts, renderInfoOffsets, paramData, paramIndices, userArray,
            userDict, volatileBlock, TexBlock(), TexBlock());

        // The texture and sampler counts are stored in one byte each; the user data count and the
        // info size are stored in 16 bits.
        writer.Out.U16((ushort)index).U8((byte)material.TextureRefs.Count).U8((byte)material.Samplers.Count)
                  .U16(0).U16((ushort)material.UserData.Count).U16(InfoDataSize(material)).U16(0).U16(0).U16(0);
        return slots;
    }

    public static void WriteBody(SwitchWriter writer, Material material, Slots slots, ShaderAssignSet assigns)
    {
        // Blocks are emitted in this fixed order, and each Align(8) before a Resolve puts the
        // resolved table on an 8-byte boundary.
        WriteRenderInfos(writer, material, slots);
        if (material.TextureRefs.Count > 0)
        {
            // Eight zero bytes per texture reference, so 4 textures give 32 bytes.
            WriteZeros(writer, slots.TextureTable, material.TextureRefs.Count * 8);
        }
        if (material.Samplers.Count > 0)
        {
            writer.Align(8).Resolve(slots.Samplers);
            foreach (Sampler sampler in material.Samplers.Values)
            {
                SamplerCodec.Write(writer, sampler);
            }
            WriteZeros(writer, slots.SamplerTable, material.Samplers.Count * SamplerRuntimeLongs * 8);
        }
        if (material.ShaderParamData.Length > 0)
        {
            writer.Align(8).Resolve(slots.ParamData);
            writer.Out.Bytes(material.ShaderParamData);
        }
        if (material.ParamIndices.Length > 0)
        {
            writer.Align(8).Resolve(slots.ParamIndices);
            foreach (int index in material.ParamIndices)
            {
                writer.Out.U32((uint)index);
            }
        }
        if (material.VolatileFlags.Length > 0)
        {
            writer.Align(8).Resolve(slots.Volatile);
            writer.Out.Bytes(material.VolatileFlags);
        }
        // The returned offsets are kept for WriteValuesAligned, which writes the user values only
        // after the shader info block.
        int[] userValueOffsets = UserDataCodec.WriteArray(writer, material.UserData, slots.UserArray);
        WriteSlots(writer, material.SamplerSlots, slots.SamplerSlots);
        WriteSlots(writer, material.TextureSlots, slots.TextureSlots);
        WriteTextureNames(writer, material, slots);

        writer.Align(8).Resolve(slots.Info);
        ShaderInfoCodec.Write(writer, material, assigns.PositionOf(material));
        UserDataCodec.WriteValuesAligned(writer, material.UserData, userValueOffsets);
        if (material.Samplers.Count > 0)
        {
            SwitchDictCodec.WriteAt(writer, slots.SamplerDict, material.Samplers);
        }
        UserDataCodec.WriteDict(writer, material.UserData, slots.UserDict);
    }

    private static void WriteRenderInfos(SwitchWriter writer, Material material, Slots slots)
    {
        if (material.RenderInfos.Count == 0)
        {
            return;
        }

        // The DataOffset values written further down are read after PlaceValues has run over the
        // same values.
        RenderInfoCodec.PlaceValues(material.RenderInfos.Values);
        writer.Align(8).Resolve(slots.RenderInfoData);
        RenderInfoCodec.WriteBlock(writer, material.RenderInfos.Values, InfoDataSize(material));

        // Counts and data offsets are parallel 16-bit arrays in the dictionary's enumeration
        // order.
        writer.Align(8).Resolve(slots.RenderInfoCounts);
        foreach (RenderInfo info in material.RenderInfos.Values)
        {
            writer.Out.U16((ushort)info.Count);
        }
        writer.Align(8).Resolve(slots.RenderInfoOffsets);
        foreach (RenderInfo info in material.RenderInfos.Values)
        {
            writer.Out.U16((ushort)info.DataOffset);
        }
    }

    /// <summary>
    /// Takes the larger of the summed value lengths and the stored RenderInfoSize; lengths summing
    /// to 24 with a stored 32 give 32. The header and WriteBlock both use this value, so they
    /// agree.
    /// </summary>
    private static ushort InfoDataSize(Material material) =>
        (ushort)Math.Max(material.RenderInfos.Values.Sum(RenderInfoCodec.ValueLength), material.RenderInfoSize);

    private static void WriteTextureNames(SwitchWriter writer, Material material, Slots slots)
    {
        if (material.TextureRefs.Count == 0)
        {
            return;
        }
        writer.Align(8).Resolve(slots.TextureNames);
        foreach (string name in material.TextureRefs)
        {
            writer.StringPointer(name);
        }
    }

    private static void WriteZeros(SwitchWriter writer, int slot, int length)
    {
        writer.Align(8).Resolve(slot);
        writer.Out.Zeros(length);
    }

    private static void WriteSlots(SwitchWriter writer, long[] values, int slot)
    {
        // An empty array leaves the slot unresolved; otherwise each value is written as a raw
        // 64-bit word.
        if (values.Length == 0)
        {
            return;
        }
        writer.Align(8).Resolve(slot);
        foreach (long value in values)
        {
            writer.Out.U64((ulong)value);
        }
    }

    /// <summary>Buffer slots filled by <see cref="WriteBody"/>.</summary>
    public readonly record struct Slots(int Info, int TextureTable, int TextureNames, int SamplerTable,
        int Samplers, int SamplerDict, int RenderInfoData, int RenderInfoCounts, int RenderInfoOffsets,
        int ParamData, int ParamIndices, int UserArray, int UserDict, int Volatile, int SamplerSlots,
        int TextureSlots);
}
