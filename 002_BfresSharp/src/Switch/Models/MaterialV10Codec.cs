/*
 * Reads version 10 and later Switch FMAT records. Fields start 8 bytes in, after magic and flags,
 * and counts start 0x98 bytes after that. Samplers and user data are read as dictionaries from the
 * material itself. Render-info and param names and types come from the tables that
 * ShaderInfoCodec.Read returns for the shader-info pointer, while their counts, value offsets and
 * data come from the material's own pointers. Those tables also set how many entries and bytes are
 * read for params, volatile flags and param indices.
 */
using System.Linq;
using BfresSharp.Model.Material;
using BfresSharp.Switch.Common;
using BfresSharp.Switch.IO;

namespace BfresSharp.Switch.Models;

/// <summary>
/// Switch FMAT version 10+: the material begins with its magic and flags, then its fields
/// (the shader-info pointer, dictionaries and data pointers), then the counts. Render infos
/// and params are described by the shader-info tables.
/// </summary>
public static class MaterialV10Codec
{
    /// <summary>
    /// 8 header bytes + 0x98 field bytes + 0x10 count bytes = 176.
    /// </summary>
    public const int Size = 0xB0; // 176
    /// <summary>
    /// Stride of one render-info entry in the shader-info render-info list; the type byte is at +8.
    /// </summary>
    private const int RenderInfoEntry = 16;
    /// <summary>
    /// Stride of one param entry in the shader-info param list: name at +8, data offset at +16,
    /// type at +18.
    /// </summary>
    private const int ParamEntry = 24;

    public static Material Read(SwitchReader reader, long at)
    {
        var view = reader.View;
        // Layout: magic, flags, then the fields.
        var fields = at + 8;
        var counts = fields + 0x98;
        // In this layout the texture and sampler counts sit at counts + 2 and + 3, and the
        // render-info size at + 8.
        int textureCount = view.U8(counts + 2);
        int samplerCount = view.U8(counts + 3);

        var material = new Material
        {
            Name = reader.String(fields) ?? "",
            Flags = view.U32(at + 4),
            RenderInfoSize = view.U16(counts + 8),
            Samplers = reader.ReadDict(fields + 0x30, fields + 0x28, SamplerCodec.Size, o => SamplerCodec.Read(reader, o)),
            UserData = UserDataCodec.ReadDict(reader, fields + 0x70, fields + 0x68),
        };
        var infoPointer = reader.Pointer(fields + 0x8);
        // Must run before the render-info, param and volatile reads, which all take their entry
        // counts from these tables.
        var tables = ShaderInfoCodec.Read(reader, infoPointer, material.ShaderAssign);
        ReadRenderInfos(reader, material, tables, fields);
        ReadParams(reader, material, tables, fields);
        var textureNames = reader.Pointer(fields + 0x18);
        if (textureNames != 0)
        {
            material.TextureRefs = reader.ReadArray(textureNames, textureCount, 8, o => reader.String(o) ?? "").ToList();
        }
        var volatilePointer = reader.Pointer(fields + 0x78);
        if (volatilePointer != 0)
        {
            // The bit count comes from the shader-info param count, not from a material count: 17
            // params give (17 + 7) / 8 = 3 bytes.
            material.VolatileFlags = view.Slice(volatilePointer, (tables.ParamCount + 7) / 8).Span.ToArray();
        }
        var samplerSlots = reader.Pointer(fields + 0x88);
        var textureSlots = reader.Pointer(fields + 0x90);
        if (samplerSlots != 0)
        {
            material.SamplerSlots = reader.ReadArray(samplerSlots, samplerCount, 8, o => (long)view.U64(o));
        }
        if (textureSlots != 0)
        {
            material.TextureSlots = reader.ReadArray(textureSlots, textureCount, 8, o => (long)view.U64(o));
        }
        return material;
    }

    /// <summary>
    /// For entry i, name and type come from the shader-info list and count and data offset from the
    /// material's parallel U16 arrays; the values live at values + offset, so offset 0x10 reads
    /// from values + 0x10.
    /// </summary>
    private static void ReadRenderInfos(SwitchReader reader, Material material, ShaderAssignV10Codec.Tables tables, long fields)
    {
        var view = reader.View;
        var values = reader.Pointer(fields + 0x38);
        var counts = reader.Pointer(fields + 0x40);
        var offsets = reader.Pointer(fields + 0x48);
        for (var i = 0; i < tables.RenderInfoCount; i++)
        {
            var entry = tables.RenderInfoList + i * RenderInfoEntry;
            var (name, hash) = NameOf(reader, entry);
            int dataOffset = view.U16(offsets + i * 2);
            var info = new RenderInfo
            {
                Name = name,
                NameHash = hash ?? 0,
                DataOffset = dataOffset,
            };
            int count = view.U16(counts + i * 2);
            var valueOffset = values + dataOffset;
            var type = (RenderInfoType)view.U8(entry + 8);
            RenderInfoCodec.ReadValues(reader, info, type, valueOffset, count);
            material.RenderInfos.Add(name, info, hash);
        }
        // The table's node layout is kept only when at least one key is a hash, since such keys
        // have no real names.
        if (material.RenderInfos.HasHashedKeys)
        {
            material.RenderInfos.Layout = tables.RenderInfoNodes;
        }
    }

    /// <summary>
    /// The type is stored as a U16 of which only the low byte is kept.
    /// </summary>
    private static void ReadParams(SwitchReader reader, Material material, ShaderAssignV10Codec.Tables tables, long fields)
    {
        var view = reader.View;
        for (var i = 0; i < tables.ParamCount; i++)
        {
            var entry = tables.ParamList + i * ParamEntry;
            var (name, hash) = NameOf(reader, entry + 8);
            var param = new ShaderParam
            {
                Name = name,
                NameHash = hash ?? 0,
                DataOffset = view.U16(entry + 16),
                Type = (ShaderParamType)(byte)view.U16(entry + 18),
            };
            material.ShaderParams.Add(name, param, hash);
        }
        if (material.ShaderParams.HasHashedKeys)
        {
            material.ShaderParams.Layout = tables.ParamNodes;
        }
        var paramData = reader.Pointer(fields + 0x50);
        if (paramData != 0)
        {
            // Param data length comes from the shader-info tables' ParamSize.
            material.ShaderParamData = view.Slice(paramData, tables.ParamSize).Span.ToArray();
        }
        var indices = reader.Pointer(fields + 0x58);
        if (indices != 0)
        {
            // One 4-byte signed index per param, using the same count as the param list.
            material.ParamIndices = reader.ReadArray(indices, tables.ParamCount, 4, o => view.I32(o));
        }
    }

    /// <summary>A param or render-info name: a string offset, or an 8-byte hash when the offset is 0.</summary>
    private static (string Name, ulong? Hash) NameOf(SwitchReader reader, long at)
    {
        // A hash key becomes a 16-digit hex name, so hash 0xAB is named "0x00000000000000AB"; a
        // zero string address with no hash gives an empty name.
        var (stringAddress, hash) = reader.PointerOrHash(at);
        return hash is { } value
            ? ($"0x{value:X16}", value)
            : (stringAddress == 0 ? "" : reader.StringAtTarget(stringAddress), null);
    }
}
