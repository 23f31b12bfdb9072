/*
 * Decodes and encodes the two material animation layouts, shader parameter and texture pattern.
 * They share a header read by ReadCommon and written by WriteCommon, and differ in where the item
 * count sits and in their trailing pointers. Reading rejects files older than v3.4 and any block
 * with a bound model pointer, then reads the items through MaterialAnimItemCodec. Writing emits
 * the header, the count fields and the pointers in file order through WriteTail. It then places
 * the pointed-to data: bind indices, items, each item's children and user data, with the pattern
 * form adding its texture name dict.
 */
using System;
using System.Linq;
using BfresSharp.Binary;
using BfresSharp.Model;
using BfresSharp.Model.Animation;
using BfresSharp.WiiU.Common;
using BfresSharp.WiiU.IO;

namespace BfresSharp.WiiU.Animation;

/// <summary>
/// The FMAA and FTXP animation blocks.
/// </summary>
public static class MaterialAnimCodec
{
    const uint MinVersion = 0x03040000; // v3.4

    public static MaterialAnim ReadParam(WiiUReader reader, long at)
    {
        CheckSupported(reader, at);
        var view = reader.View;

        var anim = ReadCommon(reader, at);
        // Parameter layout: the item count is at 0x14, the items pointer at 0x2C and the user data
        // dict at 0x30.
        anim.Items = reader.ReadList(at + 0x2C, view.U16(at + 0x14), MaterialAnimItemCodec.ParamItemSize, o =>
            MaterialAnimItemCodec.ReadParam(reader, o));
        anim.UserData = UserDataCodec.ReadDict(reader, at + 0x30);
        return anim;
    }

    public static MaterialAnim ReadPattern(WiiUReader reader, long at)
    {
        CheckSupported(reader, at);
        var view = reader.View;

        var anim = ReadCommon(reader, at);
        // Pattern layout: the texture name count is at 0x14, the item count at 0x16, items at
        // 0x2C, the texture name dict at 0x30 and user data at 0x34; a missing name becomes an
        // empty string.
        anim.Items = reader.ReadList(at + 0x2C, view.U16(at + 0x16), MaterialAnimItemCodec.PatternItemSize, o =>
            MaterialAnimItemCodec.ReadPattern(reader, o));
        anim.TextureNames = reader.ReadDict(at + 0x30, o =>
            reader.String(o) ?? "").Values.ToList();
        anim.UserData = UserDataCodec.ReadDict(reader, at + 0x34);
        return anim;
    }

    public static void WriteParam(WiiUWriter writer, MaterialAnim anim)
    {
        var b = writer.Out;
        b.Bytes("FSHU"u8);
        WriteCommon(writer, anim);
        b.U16((ushort)anim.Items.Count)
         .U16((ushort)anim.UserData.Count)
         .U32((uint)anim.Items.Sum(item => item.ParamCount))
         .U32((uint)anim.Items.Sum(item => item.Curves.Count))
         .U32(anim.BakedSize)
         .U32(0);
        WriteTail(writer, anim, MaterialAnimItemCodec.WriteParam, out var bindBlock);

        UserDataCodec.WriteDict(writer, anim.UserData);
        writer.Place(bindBlock, anim.Items);
        foreach (var item in anim.Items)
            MaterialAnimItemCodec.PlaceParamChildren(writer, item);
        writer.PlaceAll(anim.UserData);
    }

    public static void WritePattern(WiiUWriter writer, MaterialAnim anim)
    {
        var b = writer.Out;
        b.Bytes("FTXP"u8);
        WriteCommon(writer, anim);
        b.U16((ushort)anim.TextureNames.Count)
         .U16((ushort)anim.Items.Count)
         .U32((uint)anim.Items.Sum(item => item.PatternAnimInfos.Count))
         .U32((uint)anim.Items.Sum(item => item.Curves.Count))
         .U32(anim.BakedSize)
         .U32(0);
        WriteTail(writer, anim, MaterialAnimItemCodec.WritePattern, out var bindBlock);

        // TextureNameArrayOffs points at an array of dict string entries,
        // whose second field is a reserved pointer.
        var references = new ResDict<TextureRef>();
        foreach (var name in anim.TextureNames)
            references.Add(name, new TextureRef(name));

        // Each entry is a name reference followed by a reserved zero, and ReadPattern reads back
        // only the name.
        writer.Dict(references, (reference, _) =>
        {
            writer.Name(reference.Name);
            b.U32(0);
        });

        UserDataCodec.WriteDict(writer, anim.UserData);
        writer.Place(bindBlock, anim.Items);
        writer.PlaceValues(references);
        foreach (var item in anim.Items)
            MaterialAnimItemCodec.PlacePatternChildren(writer, item);
        writer.Place(references);
        writer.PlaceAll(anim.UserData);
    }

    static void CheckSupported(WiiUReader reader, long at)
    {
        // Both readers call this before touching anything else, so an unsupported block fails
        // before any item is read.
        if (!reader.AtLeast(MinVersion))
            throw new Errors.BfresUnsupportedException(
                "Material animations before version 3.4 are not supported yet", at);

        if (reader.Offset(at + 0x24) != 0)
            throw new Errors.BfresUnsupportedException(
                "A bound model inside an animation is not supported yet", at + 0x24);
    }

    static MaterialAnim ReadCommon(WiiUReader reader, long at)
    {
        var view = reader.View;
        var flagsWord = view.U32(at + 0xC);
        var anim = new MaterialAnim
        {
            Name = reader.String(at + 0x4) ?? "",
            Path = reader.String(at + 0x8) ?? "",
            Flags = (ushort)flagsWord,
            Pad = (ushort)(flagsWord >> 16),
            FrameCount = view.I32(at + 0x10),
            BakedSize = view.U32(at + 0x20),
        };

        var bind = reader.Offset(at + 0x28);
        // Picks the item count field by the magic word: 0x16 for the compared value, otherwise
        // 0x14, matching the two layouts the writers emit; the bind array then holds one U16 per
        // item.
        var elementCount = view.U16(at + (view.U32(at) == 0x46545850u ? 0x16 : 0x14));
        if (bind != 0)
            anim.BindIndices = Enumerable.Range(0, elementCount)
                .Select(index => view.U16(bind + index * 2L)).ToArray();
        return anim;
    }

    static void WriteCommon(WiiUWriter writer, MaterialAnim anim)
    {
        writer.Name(anim.Name);
        writer.Name(anim.Path);
        // Rebuilds the word that ReadCommon splits; for example, Pad 0x0001 and Flags 0x0003 give
        // 0x00010003.
        writer.Out.U32(((uint)anim.Pad << 16) | anim.Flags)
                  .U32((uint)anim.FrameCount);
    }

    static void WriteTail(WiiUWriter writer, MaterialAnim anim,
        Action<WiiUWriter, MaterialAnimItem> writeItem, out object? bindIndices)
    {
        var b = writer.Out;
        // No indices write the empty reference, so the reader keeps its default rather than
        // reading one index per item from whatever follows.
        bindIndices = anim.BindIndices.Length == 0 ? null : anim.BindIndices;
        writer.Custom(bindIndices, () =>
        {
            foreach (var index in anim.BindIndices)
                b.U16(index);
        });
        // The bind pointer lands at 0x28 and the item list pointer at 0x2C, right after the header
        // fields.
        writer.List(anim.Items, (item, _) => writeItem(writer, item), pointWhenEmpty: true);
    }

    /// <summary>A texture pattern entry, named via its dict name offset.</summary>
    sealed record TextureRef(string Name);
}
