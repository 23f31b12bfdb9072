/*
 * Reads and writes pre-version-10 Switch FMAT material records. Read finds the field block after
 * the record header (8 bytes in from the start for the modern profile, 16 otherwise) and the
 * counts 144 bytes past it (plus 4 when not modern), then follows each non-zero pointer to fill a
 * Material. Writing takes two passes. WriteHeader emits the fixed header and reserves pointer
 * slots, returning them as a Slots value. WriteBody later emits each referenced block, aligning to
 * 8 and resolving the matching slot just before its bytes, so each material's Slots must be kept
 * from its header pass until its body is written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BfresSharp.Errors;
using BfresSharp.Model;
using BfresSharp.Model.Material;
using BfresSharp.Switch.IO;

namespace BfresSharp.Switch.Models;

/// <summary>
/// FMAT pre-v10 (NW4F-NX / Switch 1). Byte-for-byte with the reference
/// importer: the file walks one shared pointer cursor (shader assigns, samplers,
/// params, ..., user data), so the slots here are written in file order as they're
/// encountered. Version 10 materials begin differently; MaterialV10Codec handles that.
/// </summary>
public static class MaterialCodec
{
    /// <summary>
    /// Number of 8-byte zero words written per sampler into the SamplerUnknown block, so two
    /// samplers give 2 * 15 * 8 = 240 zero bytes.
    /// </summary>
    private const int SamplerRuntimeLongs = 15;

    /// <summary>
    /// Modern: 8 header bytes + 144 field bytes + 16 count bytes = 168 = 0xA8; otherwise 16 + 144 +
    /// 4 (flags) + 16 + 4 (trailing zero) = 184 = 0xB8, matching what WriteHeader emits.
    /// </summary>
    public static int Size(SwitchProfile profile) => profile.Modern ? 0xA8 : 0xB8;

    public static Material Read(SwitchReader reader, long at)
    {
        // Version 10 and later records have a different layout; MaterialV10Codec.Read handles
        // them.
        if (reader.Profile.Version.Major >= 10)
        {
            throw new BfresUnsupportedException("Reading version 10 materials is not supported yet", at);
        }
        var view = reader.View;
        var profile = reader.Profile;
        // The field block starts right after magic and flags (modern) or after the 16-byte header
        // WriteHeader produces with Block(); the name string pointer is its first entry.
        var fields = at + (profile.Modern ? 8 : 16);
        // In the legacy layout a 4-byte flags word sits at fields + 144, which pushes the counts
        // back by 4.
        var counts = fields + 144 + (profile.Modern ? 0 : 4);

        // The counts block holds index at +0, render-info count at +2, texture count at +4,
        // sampler count at +5, param count at +6, param-data size at +10 and user-data count at
        // +14, as WriteHeader lays them out.
        var textureCount = view.U8(counts + 4);
        var samplerCount = view.U8(counts + 5);
        var shaderParamCount = view.U16(counts + 6);

        // Each dictionary is read from its dictionary pointer and its array pointer, 8 bytes apart
        // (for example, sampler dict at +64, sampler array at +56), with the per-entry size of its
        // codec.
        var material = new Material
        {
            Name = reader.String(fields) ?? "",
            Flags = view.U32(profile.Modern ? at + 4 : fields + 144),
            RenderInfos = reader.ReadDict<RenderInfo>(fields + 16, fields + 8, RenderInfoCodec.Size, o => RenderInfoCodec.Read(reader, o)),
            Samplers = reader.ReadDict<Sampler>(fields + 64, fields + 56, SamplerCodec.Size, o => SamplerCodec.Read(reader, o)),
            ShaderParams = reader.ReadDict<ShaderParam>(fields + 80, fields + 72, ShaderParamCodec.Size, o => ShaderParamCodec.Read(reader, o)),
            UserData = Common.UserDataCodec.ReadDict(reader, fields + 104, fields + 96),
        };
        // Optional blocks are read only when their pointer is non-zero; otherwise the Material
        // keeps its default for that member.
        var assignPointer = reader.Pointer(fields + 24);
        if (assignPointer != 0)
        {
            material.ShaderAssign = ShaderAssignCodec.Read(reader, assignPointer);
        }
        var textureNames = reader.Pointer(fields + 40);
        if (textureNames != 0)
        {
            // The texture-name table is an array of 8-byte string pointers whose length is the
            // header's texture count, not derived from the table itself.
            material.TextureRefs = reader.ReadArray(textureNames, textureCount, 8,
                o => reader.String(o) ?? "").ToList();
        }
        var paramData = reader.Pointer(fields + 88);
        if (paramData != 0)
        {
            // The byte length comes from the header's param-data size at counts + 10, not from the
            // param count.
            material.ShaderParamData = view.Slice(paramData, view.U16(counts + 10)).Span.ToArray();
        }
        var volatilePointer = reader.Pointer(fields + 112);
        if (volatilePointer != 0)
        {
            // One bit per shader param, rounded up to whole bytes: 9 params give (9 + 7) / 8 = 2
            // bytes.
            material.VolatileFlags = view.Slice(volatilePointer, (shaderParamCount + 7) / 8).Span.ToArray();
        }
        var samplerSlots = reader.Pointer(fields + 128);
        if (samplerSlots != 0)
        {
            // Both slot tables hold one 8-byte value per sampler or texture, stored as long;
            // WriteSlots writes them back as raw U64.
            material.SamplerSlots = reader.ReadArray(samplerSlots, samplerCount, 8, o => (long)view.U64(o));
        }
        var textureSlots = reader.Pointer(fields + 136);
        if (textureSlots != 0)
        {
            material.TextureSlots = reader.ReadArray(textureSlots, textureCount, 8, o => (long)view.U64(o));
        }
        return material;
    }

    /// <summary>
    /// Writes one material's header and resolves its name, leaving its slots pending. The
    /// body names shared, unlisted blocks (samplers, params) at its fixed pointer positions,
    /// so every material's place in the unlisted region is established before any body is
    /// written; <see cref="WriteBody"/> resolves each material's slots afterwards.
    /// </summary>
    public static Slots WriteHeader(SwitchWriter writer, Material material, int index)
    {
        var profile = writer.Profile;
        var bytes = writer.Out;
        // Header order here must match the field offsets Read uses: name at fields + 0, then one
        // 8-byte pointer per slot from fields + 8 to fields + 136.
        bytes.Bytes("FMAT"u8);
        if (profile.Modern)
        {
            bytes.U32(material.Flags);
        }
        else
        {
            // The legacy layout puts a header block here instead of flags; flags are written after
            // the pointer table instead.
            writer.Block();
        }
        writer.StringPointer(material.Name);

        // With no texture references the four texture-related slots are reserved with Unlisted
        // rather than Pointer, and WriteBody writes nothing for them.
        var textured = material.TextureRefs.Count > 0;
        int Textured() => textured ? writer.Pointer() : writer.Unlisted();

        // Initialisation order sets slot positions: RenderInfos lands at fields + 8 and Volatile
        // at fields + 112, the offsets Read follows.
        var slots = new Slots
        {
            RenderInfos = writer.Pointer(),
            RenderInfoDict = writer.Pointer(),
            ShaderAssign = writer.Pointer(),
            TextureUnknown = Textured(),
            TextureNames = Textured(),
            SamplerUnknown = writer.Pointer(),
            Samplers = writer.Pointer(),
            SamplerDict = writer.Pointer(),
            Params = writer.Pointer(),
            ParamDict = writer.Pointer(),
            ParamData = writer.Pointer(),
            UserArray = writer.Pointer(),
            UserDict = writer.Pointer(),
            Volatile = writer.Pointer(),
        };
        // Fills fields + 120 without keeping a slot, so SamplerSlots and TextureSlots land at
        // fields + 128 and + 136.
        writer.Unlisted();
        // Slots is a readonly record struct with init-only members, so the two trailing slots are
        // added through a copy.
        slots = slots with { SamplerSlots = Textured(), TextureSlots = Textured() };
        if (!profile.Modern)
        {
            bytes.U32(material.Flags);
        }
        // The casts keep only the low bits, so counts above 255 (textures, samplers) or 65535 (the
        // rest) do not survive; the param-data length written at +10 is what Read uses to size
        // ShaderParamData.
        bytes.U16((ushort)index)
            .U16((ushort)material.RenderInfos.Count)
            .U8((byte)material.TextureRefs.Count)
            .U8((byte)material.Samplers.Count)
            .U16((ushort)material.ShaderParams.Count)
            .U16(0)
            .U16((ushort)material.ShaderParamData.Length)
            .U16(0)
            .U16((ushort)material.UserData.Count);
        if (!profile.Modern)
        {
            // Trailing zero word of the legacy layout, completing the 0xB8 record.
            bytes.U32(0);
        }
        return slots;
    }

    /// <summary>
    /// Writes the bodies the header named and resolves each material's slots, in the
    /// reference file's order: render infos, then textures, samplers, params, volatile
    /// flags, user data, slot tables.
    /// </summary>
    public static void WriteBody(SwitchWriter writer, Material material, Slots slots)
    {
        // Render-info records come first and return their offsets, which WriteValues needs to
        // place each record's values.
        var renderInfoOffsets = WriteRenderInfos(writer, material, slots);
        if (renderInfoOffsets.Count > 0)
        {
            RenderInfoCodec.WriteValues(writer, material.RenderInfos.Values, renderInfoOffsets);
        }
        // Eight zero bytes per texture reference; with none, the slot stays unresolved.
        WriteZeros(writer, slots.TextureUnknown, material.TextureRefs.Count * 8);
        WriteSamplers(writer, material, slots);
        WriteParams(writer, material, slots);
        // An empty volatile array writes nothing and leaves its slot unresolved; Read then sees a
        // zero pointer and skips it.
        if (material.VolatileFlags.Length != 0)
        {
            writer.Align(8).Resolve(slots.Volatile);
            writer.Out.Bytes(material.VolatileFlags);
        }
        // The array pass returns value information that WriteDictAndValues consumes at the end, so
        // user data is split across this position and the end of the body.
        var userValues = Common.UserDataCodec.WriteArray(writer, material.UserData, slots.UserArray);
        WriteSlots(writer, material.SamplerSlots, slots.SamplerSlots);
        WriteSlots(writer, material.TextureSlots, slots.TextureSlots);
        WriteTextures(writer, material, slots);
        // Unlike the other blocks, the shader-assign block is resolved and written without an
        // emptiness check.
        writer.Align(8).Resolve(slots.ShaderAssign);
        var assignSlots = ShaderAssignCodec.WriteHeader(writer, material.ShaderAssign);
        ShaderAssignCodec.WriteBody(writer, material.ShaderAssign, assignSlots);
        // Dictionaries come last, each after every block of its material.
        WriteDictionary(writer, slots.RenderInfoDict, material.RenderInfos);
        WriteDictionary(writer, slots.SamplerDict, material.Samplers);
        WriteDictionary(writer, slots.ParamDict, material.ShaderParams);
        Common.UserDataCodec.WriteDictAndValues(writer, material.UserData, slots.UserDict, userValues);
    }

    /// <summary>
    /// Returns one offset per render-info record in dictionary order; with none, nothing is aligned
    /// or resolved and the empty list makes WriteBody skip the values.
    /// </summary>
    private static List<int> WriteRenderInfos(SwitchWriter writer, Material material, Slots slots)
    {
        if (material.RenderInfos.Count == 0)
        {
            return new List<int>();
        }
        writer.Align(8).Resolve(slots.RenderInfos);
        return material.RenderInfos.Values.Select(info => RenderInfoCodec.WriteRecord(writer, info)).ToList();
    }

    /// <summary>
    /// An empty dictionary leaves its slot unresolved and writes no bytes.
    /// </summary>
    private static void WriteDictionary<T>(SwitchWriter writer, int slot, ResDict<T> dict)
    {
        if (dict.Count == 0)
        {
            return;
        }
        writer.Align(8).Resolve(slot);
        SwitchDictCodec.Write(writer, dict);
    }

    private static void WriteZeros(SwitchWriter writer, int slot, int length)
    {
        if (length == 0)
        {
            return;
        }
        writer.Align(8).Resolve(slot);
        writer.Out.Zeros(length);
    }

    private static void WriteTextures(SwitchWriter writer, Material material, Slots slots)
    {
        if (material.TextureRefs.Count == 0)
        {
            return;
        }
        writer.Align(8).Resolve(slots.TextureNames);
        foreach (var name in material.TextureRefs)
        {
            writer.StringPointer(name);
        }
    }

    /// <summary>
    /// With no samplers, both sampler slots are still resolved, at the same aligned position with
    /// no bytes behind them; with samplers, the records come first, then 15 zero longs per sampler.
    /// </summary>
    private static void WriteSamplers(SwitchWriter writer, Material material, Slots slots)
    {
        if (material.Samplers.Count == 0)
        {
            writer.Align(8).Resolve(slots.Samplers);
            writer.Resolve(slots.SamplerUnknown);
            return;
        }
        writer.Align(8).Resolve(slots.Samplers);
        foreach (var sampler in material.Samplers.Values)
        {
            SamplerCodec.Write(writer, sampler);
        }
        WriteZeros(writer, slots.SamplerUnknown, material.Samplers.Count * SamplerRuntimeLongs * 8);
    }

    /// <summary>
    /// Records and raw data are handled independently, so param data is written even when there are
    /// no param records, as long as it is non-empty.
    /// </summary>
    private static void WriteParams(SwitchWriter writer, Material material, Slots slots)
    {
        if (material.ShaderParams.Count > 0)
        {
            writer.Align(8).Resolve(slots.Params);
            foreach (var param in material.ShaderParams.Values)
            {
                ShaderParamCodec.Write(writer, param);
            }
        }
        if (material.ShaderParamData.Length == 0)
        {
            return;
        }
        writer.Align(8).Resolve(slots.ParamData);
        writer.Out.Bytes(material.ShaderParamData);
    }

    /// <summary>
    /// Writes each value as an unsigned 8-byte word, the inverse of Read's U64 cast to long; an
    /// empty array leaves the slot unresolved.
    /// </summary>
    private static void WriteSlots(SwitchWriter writer, long[] values, int slot)
    {
        if (values.Length == 0)
        {
            return;
        }
        writer.Align(8).Resolve(slot);
        foreach (var value in values)
        {
            writer.Out.U64((ulong)value);
        }
    }

    /// <summary>
    /// One FMAT body laid out by the switch writer (see <see cref="MaterialCodec"/>). Each
    /// field is the slot resolving to that block's offset. A value type, so a material's
    /// slots are one unit threaded through the header pass and the body pass without a
    /// shared dictionary of them.
    /// </summary>
    public readonly record struct Slots
    {
        public int RenderInfos { get; init; }
        public int RenderInfoDict { get; init; }
        public int ShaderAssign { get; init; }
        public int TextureUnknown { get; init; }
        public int TextureNames { get; init; }
        public int SamplerUnknown { get; init; }
        public int Samplers { get; init; }
        public int SamplerDict { get; init; }
        public int Params { get; init; }
        public int ParamDict { get; init; }
        public int ParamData { get; init; }
        public int UserArray { get; init; }
        public int UserDict { get; init; }
        public int Volatile { get; init; }
        /// <summary>
        /// Set after the header's extra Unlisted entry through the with-copy in WriteHeader.
        /// </summary>
        public int SamplerSlots { get; init; }
        public int TextureSlots { get; init; }
    }
}
