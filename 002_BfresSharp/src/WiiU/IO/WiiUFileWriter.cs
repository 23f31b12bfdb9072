/*
 * Serializes a ResFile into a Wii U resource image in one growing buffer. The 0x6C-byte header is
 * written first, with zero placeholders for the file size and the name pool. Each Dict call leaves
 * an offset slot, and the later Place and PlaceValues calls lay out the dictionaries and their
 * entries. The closing patches read the buffer length and pool position after Finish.
 */
using BfresSharp.Model;
using BfresSharp.WiiU.Animation;
using BfresSharp.WiiU.Common;
using BfresSharp.WiiU.Models;
using BfresSharp.WiiU.Texture;

namespace BfresSharp.WiiU.IO;

/// <summary>A Wii U <c>.bfres</c> file.</summary>
public static class WiiUFileWriter
{
    private const int FileSizeAt = 12;
    private const int PoolSizeAt = 24;

    public static byte[] Write(ResFile file) => Build(file).ToArray();

    public static void Write(ResFile file, Stream destination) => destination.Write(Build(file).Written);

    private static Binary.ByteBuilder Build(ResFile file)
    {
        var writer = new WiiUWriter(file.Version.Raw, (int)file.DataAlignment);
        var o = writer.Out;

        // Header layout: magic, version at 4, byte-order mark at 8, header length 16 at 10, file
        // size at 12, alignment at 16, name at 20, pool size at 24 and pool offset at 28.
        o.Bytes("FRES"u8)
         .U32(file.Version.Raw)
         .U16(0xFEFF)
         .U16(16)
         .U32(0) // file size
         .U32(file.DataAlignment);
        writer.Name(file.Name);
        o.U32(0) // name pool size
         .U32(0); // name pool offset

        // The slots here must follow the order the reader expects, starting at 0x20.
        writer.Dict(file.Models, (model, _) => ModelCodec.Write(writer, model, file.Textures));
        writer.Dict(file.Textures, (texture, _) => TextureCodec.Write(writer, texture));
        writer.Dict(file.SkeletalAnims, (anim, _) => SkeletalAnimCodec.Write(writer, anim));
        writer.Dict(file.ShaderParamAnims, (anim, _) => MaterialAnimCodec.WriteParam(writer, anim));
        writer.Dict(file.ColorAnims, (anim, _) => MaterialAnimCodec.WriteParam(writer, anim));
        writer.Dict(file.TexSrtAnims, (anim, _) => MaterialAnimCodec.WriteParam(writer, anim));
        writer.Dict(file.TexPatternAnims, (anim, _) => MaterialAnimCodec.WritePattern(writer, anim));
        writer.Dict(file.VisibilityAnims, (anim, _) => VisibilityAnimCodec.Write(writer, anim));
        writer.Dict(file.MatVisibilityAnims, (anim, _) => VisibilityAnimCodec.Write(writer, anim));

        o.Zeros(8); // shape animations, scene animations
        // ExternalFiles takes the 0x4C slot after the two zeroed ones. Twelve 16-bit counts and a
        // reserved word follow, and the header ends at 0x6C.
        writer.Dict(file.ExternalFiles, (external, _) => ExternalFileCodec.Write(writer, external));
        WriteCounts(o, file);
        o.U32(0); // reserved

        // External file contents are placed before any dictionary. The dictionaries then go in an
        // order that differs from their slots, with pattern animations before shader-parameter
        // ones.
        writer.PlaceValues(file.ExternalFiles);
        writer.Place(file.Models, file.Textures, file.SkeletalAnims,
                     file.TexPatternAnims, file.ShaderParamAnims, file.ColorAnims, file.TexSrtAnims,
                     file.VisibilityAnims, file.MatVisibilityAnims, file.ExternalFiles);
        writer.PlaceValues(file.Models);
        writer.PlaceValues(file.Textures);
        writer.PlaceValues(file.SkeletalAnims);
        writer.PlaceValues(file.TexPatternAnims);
        writer.PlaceValues(file.ShaderParamAnims);
        writer.PlaceValues(file.ColorAnims);
        writer.PlaceValues(file.TexSrtAnims);
        writer.PlaceValues(file.VisibilityAnims);
        writer.PlaceValues(file.MatVisibilityAnims);
        writer.Finish();

        o.SetU32(FileSizeAt, (uint)o.Length);
        o.SetU32(PoolSizeAt, (uint)writer.Pool.Size);
        // The pool offset is relative to its own field at 28: a pool starting at 0x1000 stores
        // 0xFE4.
        o.SetU32(16 + 12, (uint)(writer.Pool.Start - (16 + 12)));
        return o;
    }

    private static void WriteCounts(Binary.ByteBuilder o, ResFile file)
    {
        o.U16((ushort)file.Models.Count)
         .U16((ushort)file.Textures.Count)
         .U16((ushort)file.SkeletalAnims.Count)
         .U16((ushort)file.ShaderParamAnims.Count)
         .U16((ushort)file.ColorAnims.Count)
         .U16((ushort)file.TexSrtAnims.Count)
         .U16((ushort)file.TexPatternAnims.Count)
         .U16((ushort)file.VisibilityAnims.Count)
         .U16((ushort)file.MatVisibilityAnims.Count)
         .U16(0) // shape anims, as their offset above
         .U16(0) // scene anims
         .U16((ushort)file.ExternalFiles.Count);
    }
}
