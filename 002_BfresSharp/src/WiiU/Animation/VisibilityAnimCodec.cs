/*
 * Reads and writes the visibility animation block, which pairs per-element names, bind indices and
 * a bitset of base visibility with a list of curves. Read rejects versions before v3.4 and a bound
 * model pointer at 0x1C, then reads each optional array using the single element count at 0x14.
 * Write emits the header, queues the arrays through writer.Array along with the curve list, and
 * then places them in file order, followed by curve data and user data.
 */
using System.Linq;
using BfresSharp.Binary;
using BfresSharp.Model.Animation;
using BfresSharp.WiiU.Common;
using BfresSharp.WiiU.IO;

namespace BfresSharp.WiiU.Animation;

/// <summary>
/// The FVIS visibility animation block.
/// </summary>
public static class VisibilityAnimCodec
{
    const uint MinVersion = 0x03040000; // v3.4

    public static VisibilityAnim Read(WiiUReader reader, long at)
    {
        if (!reader.AtLeast(MinVersion))
            throw new Errors.BfresUnsupportedException(
                "Visibility animations before version 3.4 are not supported yet", at);

        if (reader.Offset(at + 0x1C) != 0)
            throw new Errors.BfresUnsupportedException(
                "A bound model inside an animation is not supported yet", at + 0x1C);

        var view = reader.View;
        // Write takes this count from Names, so BindIndices and BaseData read back with that many
        // entries, whatever their own lengths were.
        var elementCount = view.U16(at + 0x14);
        var anim = new VisibilityAnim
        {
            Name = reader.String(at + 0x4) ?? "",
            Path = reader.String(at + 0x8) ?? "",
            Flags = view.U16(at + 0xC),
            FrameCount = view.I32(at + 0x10),
            BakedSize = view.U32(at + 0x18),
            Curves = CurveCodec.ReadList(reader, at + 0x28, view.U16(at + 0x16)),
            UserData = UserDataCodec.ReadDict(reader, at + 0x30),
        };

        var bind = reader.Offset(at + 0x20);
        var names = reader.Offset(at + 0x24);
        var bits = reader.Offset(at + 0x2C);
        if (bind != 0)
            anim.BindIndices = Enumerable.Range(0, elementCount)
                .Select(index => view.U16(bind + index * 2L)).ToArray();
        if (names != 0)
            anim.Names = Enumerable.Range(0, elementCount)
                .Select(index => reader.String(names + index * 4L) ?? "").ToList();
        if (bits != 0)
            anim.BaseData = Enumerable.Range(0, elementCount)
                .Select(index => (view.U32(bits + (index / 32) * 4L) >> (index % 32) & 1) != 0)
                .ToArray();
        return anim;
    }

    public static void Write(WiiUWriter writer, VisibilityAnim anim)
    {
        var b = writer.Out;
        b.Bytes("FVIS"u8);
        writer.Name(anim.Name);
        writer.Name(anim.Path);
        // Flags and the user data count share the word at 0xC; the element count at 0x14 is
        // written from Names.Count, and the curve count follows it at 0x16.
        b.U16(anim.Flags)
         .U16((ushort)anim.UserData.Count)
         .U32((uint)anim.FrameCount)
         .U16((ushort)anim.Names.Count)
         .U16((ushort)anim.Curves.Count)
         .U32(anim.BakedSize)
         .U32(0); // Reserved.

        var bindBlock = writer.Array(() =>
        {
            foreach (var index in anim.BindIndices)
                b.U16(index);
        });
        var nameBlock = writer.Array(() =>
        {
            foreach (var name in anim.Names)
                writer.Name(name);
        });
        CurveCodec.WriteList(writer, anim.Curves);
        var bitsBlock = writer.Array(() => WriteBits(b, anim.BaseData));
        UserDataCodec.WriteDict(writer, anim.UserData);

        // This order matches the pointer slots at 0x20, 0x24, 0x28 and 0x2C.
        writer.Place(bindBlock, nameBlock, anim.Curves, bitsBlock);
        CurveCodec.PlaceData(writer, anim.Curves);
        writer.PlaceAll(anim.UserData);
    }

    static void WriteBits(ByteBuilder b, bool[] bits)
    {
        // Rounds up to whole words: 33 flags need 2 words, no flags need none, and unused high
        // bits stay zero.
        var words = new uint[(bits.Length + 31) / 32];
        for (var i = 0; i < bits.Length; i++)
            if (bits[i])
                words[i / 32] |= 1u << (i % 32);

        foreach (var word in words)
            b.U32(word);
    }
}
