/*
 * Reads an FMAT material from fixed offsets into a Material and writes it back in the same layout.
 * Write emits the fixed 0x4C-byte record first and leaves a pointer slot for each child through
 * the writer's Dict, Item, List, Custom and Array calls. The closing Place calls then decide the
 * order in which those children follow the record. Texture references are written as name plus
 * texture pairs, with each texture looked up by name in the model's texture dictionary.
 */
using BfresSharp.Binary;
using BfresSharp.Model;
using BfresSharp.Model.Material;
using BfresSharp.WiiU.Common;
using BfresSharp.WiiU.IO;
using BfresSharp.WiiU.Texture;

namespace BfresSharp.WiiU.Models;

/// <summary>
/// Serializes the WiiU <c>FMAT</c> material record.
/// </summary>
public static class MaterialCodec
{
    /// <summary>
    /// Serialized structure size.
    /// </summary>
    public const int Size = 0x4C;

    /// <summary>
    /// Each texture-reference entry is a name pointer followed by a texture pointer. Read uses only
    /// the name.
    /// </summary>
    const int TextureRefSize = 8;

    /// <summary>
    /// Reads an <c>FMAT</c> structure from <paramref name="reader"/> at <paramref name="at"/>.
    /// </summary>
    public static Material Read(WiiUReader reader, long at)
    {
        var view = reader.View;
        // The byte at 0x11 holds the texture-reference count, and the u16 at 0x12 is read as the
        // number of volatile flag bits.
        var textureRefCount = view.U8(at + 0x11);
        var volatileFlagCount = view.U16(at + 0x12);
        var material = new Material
        {
            Name = reader.String(at + 0x04) ?? "",
            Flags = view.U32(at + 0x08),
            RenderInfos = reader.ReadDict(at + 0x1C, offset => RenderInfoCodec.Read(reader, offset)),
            RenderState = reader.ReadOne(at + 0x20, offset => RenderStateCodec.Read(reader, offset)),
            Samplers = ReadSamplers(reader, at),
            ShaderParams = reader.ReadDict(at + 0x38, offset => ShaderCodec.ReadParam(reader, offset)),
            UserData = UserDataCodec.ReadDict(reader, at + 0x40),
            TextureRefs = reader.ReadList(at + 0x28, textureRefCount, TextureRefSize,
                offset => reader.String(offset) ?? ""),
        };
        // ReadOne gives null when the 0x24 pointer is empty, so the default assignment from the
        // Material initializer is kept.
        material.ShaderAssign = reader.ReadOne(at + 0x24, offset => ShaderCodec.ReadAssign(reader, offset)) ?? material.ShaderAssign;
        var paramDataOffset = reader.Offset(at + 0x3C);
        var volatileOffset = reader.Offset(at + 0x44);
        // The parameter block length comes from the u16 at 0x16, the same field Write fills with
        // ShaderParamData.Length.
        if (paramDataOffset != 0) material.ShaderParamData = view.Slice(paramDataOffset, view.U16(at + 0x16)).Span.ToArray();
        // Volatile flags are one bit each, rounded up to whole bytes. For example, 10 flags give
        // (10 + 7) / 8 = 2 bytes.
        if (volatileOffset != 0) material.VolatileFlags = view.Slice(volatileOffset, (volatileFlagCount + 7) / 8).Span.ToArray();
        return material;
    }

    /// <summary>
    /// Writes <paramref name="material"/> as an <c>FMAT</c> structure, appending the name,
    /// dictionary sections, parameter arrays, and user data through <paramref name="writer"/>.
    /// </summary>
    /// <param name="textures">The model's texture dictionary; every material texture reference is looked up by name.</param>
    public static void Write(WiiUWriter writer, Material material, ResDict<Model.Texture.Texture> textures, int index)
    {
        var output = writer.Out;
        output.Bytes("FMAT"u8);
        writer.Name(material.Name); // 0x04
        // These counts and zero words fill 0x0C through 0x1B, so the first pointer slot lands at
        // 0x1C.
        output.U32(material.Flags)
            .U16((ushort)index)
            .U16((ushort)material.RenderInfos.Count)
            .U8((byte)material.Samplers.Count)
            .U8((byte)material.TextureRefs.Count)
            .U16((ushort)material.ShaderParams.Count)
            .U16(0)
            .U16((ushort)material.ShaderParamData.Length)
            .U16(0)
            .U16((ushort)material.UserData.Count);
        writer.Dict(material.RenderInfos, (info, _) => RenderInfoCodec.Write(writer, info)); // 0x1C
        writer.Item(material.RenderState, -1, (state, _) => RenderStateCodec.Write(writer, state)); // 0x20
        writer.Item(material.ShaderAssign, -1, (assign, _) => ShaderCodec.WriteAssign(writer, assign)); // 0x24

        // The refs list is built once because the same instance is passed to Place below, where
        // its entries are laid out.
        var refs = material.TextureRefs.Select(name => new TextureRef(name)).ToList();
        writer.List(refs, (reference, _) => WriteTextureRef(writer, reference, textures), true); // 0x28
        // Samplers are emitted twice: as a plain list at 0x2C and as a dictionary at 0x30. Read
        // takes only the dictionary.
        writer.List(material.Samplers.Values, (sampler, samplerIndex) =>
            ShaderCodec.WriteSampler(writer, sampler, material.Samplers.Keys[samplerIndex], samplerIndex), true); // 0x2C
        writer.Dict(material.Samplers, (sampler, samplerIndex) =>
            ShaderCodec.WriteSampler(writer, sampler, material.Samplers.Keys[samplerIndex], samplerIndex)); // 0x30
        writer.List(material.ShaderParams.Values, (param, _) =>
            ShaderCodec.WriteParam(writer, param), false); // 0x34
        writer.Dict(material.ShaderParams, (param, _) =>
            ShaderCodec.WriteParam(writer, param)); // 0x38
        // An empty parameter block is passed as null. Read skips ShaderParamData when the 0x3C
        // offset is zero.
        writer.Custom(material.ShaderParamData.Length == 0 ? null : material.ShaderParamData, () =>
            output.Bytes(material.ShaderParamData)); // 0x3C
        UserDataCodec.WriteDict(writer, material.UserData); // 0x40
        // The handle returned here is passed to Place so the flag bytes are laid out with the
        // other children.
        var volatileFlags = writer.Array(() => output.Bytes(material.VolatileFlags)); // 0x44
        // This word at 0x48 brings the record to Size, 0x4C bytes.
        output.U32(0); // pad
        writer.PlaceValues(material.RenderInfos);
        // The children follow the record in this argument order: render state, texture refs,
        // samplers, parameters, parameter data, volatile flags, shader assign. Render-info values
        // come before them and the dictionaries and user data after.
        writer.Place(material.RenderState, refs, material.Samplers.Values, material.ShaderParams.Values,
            material.ShaderParamData, volatileFlags, material.ShaderAssign);
        writer.Place(material.RenderInfos, material.Samplers, material.ShaderParams);
        writer.PlaceAll(material.UserData);
    }

    /// <summary>
    /// Only the sampler dictionary at 0x30 is read. The list at 0x2C is not used on load.
    /// </summary>
    static ResDict<Sampler> ReadSamplers(WiiUReader reader, long at) =>
        reader.ReadDict(at + 0x30, offset => ShaderCodec.ReadSampler(reader, offset));

    static void WriteTextureRef(WiiUWriter writer, TextureRef reference, ResDict<Model.Texture.Texture> textures)
    {
        writer.Name(reference.Name);
        // A name missing from the model's texture dictionary gives a null texture, so only the
        // name is written for that entry.
        writer.Item(textures.TryGetValue(reference.Name, out var found) ? found : null, -1,
            (texture, _) => TextureCodec.Write(writer, texture));
    }

    sealed record TextureRef(string Name);
}
