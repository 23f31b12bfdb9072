/*
 * Converts a visibility animation to and from its binary record, handling two header layouts
 * chosen by the profile's Modern flag. Modern records keep Flags and Pad right after the magic and
 * start the body at offset 8. Older records put a block header there, start the body at 16 and
 * keep Flags in the closing block. Writing happens in two steps. WriteHeader emits the record with
 * six pointer slots, and WriteBody then writes the arrays and resolves those slots before it fills
 * in curve data and user data.
 */
using System.Collections.Generic;
using System.Linq;
using BfresSharp.Binary;
using BfresSharp.Model.Animation;
using BfresSharp.Switch.Common;
using BfresSharp.Switch.IO;
using static BfresSharp.Switch.Animation.CurveCodec;

namespace BfresSharp.Switch.Animation;

public static class VisibilityAnimCodec
{
    /// <summary>
    /// Both layouts share an 88-byte body, made of 72 bytes of fields and pointers followed by a
    /// 16-byte block, so the sizes are 8 + 88 = 96 and 16 + 88 = 104.
    /// </summary>
    public static int Size(SwitchProfile profile) => profile.Modern ? 96 : 104;

    public static VisibilityAnim Read(SwitchReader reader, long at)
    {
        ByteView v = reader.View;
        bool modern = reader.Profile.Modern;
        long body = at + (modern ? 8 : 16);
        long block = body + 72;

        var anim = new VisibilityAnim
        {
            Name = reader.String(body) ?? "",
            Path = reader.String(body + 8) ?? "",
            Flags = v.U16(modern ? at + 4 : block),
            Pad = modern ? v.U16(at + 6) : (ushort)0,
            Spare = modern ? v.U16(block) : (ushort)0,
            FrameCount = v.I32(block + 4),
            BakedSize = v.U32(block + 12),
        };
        // A single count at block+8 sizes the bind indices, the names and the visibility bits
        // alike, and WriteHeader fills it from Names.Count.
        int count = v.U16(block + 8);
        int curveCount = v.U16(block + 10);
        long bindPtr = reader.Pointer(body + 24);
        long curvePtr = reader.Pointer(body + 32);
        long basePtr = reader.Pointer(body + 40);
        long namesPtr = reader.Pointer(body + 48);
        // The user data pointers sit at body+56 and body+64, matching the UserArray and UserDict
        // slots that WriteHeader reserves.
        anim.UserData = UserDataCodec.ReadDict(reader, body + 64, body + 56);
        if (bindPtr != 0)
        {
            anim.BindIndices = reader.ReadArray(bindPtr, count, 2, (offset) => v.U16(offset));
        }
        if (namesPtr != 0)
        {
            anim.Names = reader
                .ReadArray(namesPtr, count, 8, (offset) => reader.String(offset) ?? "")
                .ToList();
        }
        if (curvePtr != 0)
        {
            anim.Curves = ReadList(reader, curvePtr, curveCount);
        }
        if (basePtr != 0)
        {
            anim.BaseData = ReadBits(reader, basePtr, count);
        }
        return anim;
    }

    public readonly record struct Slots(
        int BindIndices,
        int Curves,
        int BaseData,
        int Names,
        int UserArray,
        int UserDict
    );

    public static Slots WriteHeader(SwitchWriter writer, VisibilityAnim anim)
    {
        bool modern = writer.Profile.Modern;
        writer.Out.Bytes("FBVS"u8);
        if (modern)
        {
            writer.Out.U16(anim.Flags).U16(anim.Pad);
        }
        else
        {
            writer.Block();
        }
        writer.StringPointer(anim.Name);
        writer.StringPointer(anim.Path);
        writer.Unlisted(0);
        var slots = new Slots(
            writer.Pointer(),
            writer.Pointer(),
            writer.Pointer(),
            writer.Pointer(),
            writer.Pointer(),
            writer.Pointer()
        );
        // In the modern layout Flags was already written after the magic, so Spare fills the
        // block's first field. The older layout stores Flags there instead, which mirrors Read.
        writer
            .Out.U16(modern ? anim.Spare : anim.Flags)
            .U16((ushort)anim.UserData.Count)
            .U32((uint)anim.FrameCount)
            .U16((ushort)anim.Names.Count)
            .U16((ushort)anim.Curves.Count)
            .U32(anim.BakedSize);
        return slots;
    }

    public static void WriteBody(SwitchWriter writer, VisibilityAnim anim, Slots slots)
    {
        if (anim.BindIndices.Length != 0)
        {
            writer.Align(8).Resolve(slots.BindIndices);
            foreach (var value in anim.BindIndices)
            {
                writer.Out.U16(value);
            }
            writer.Align(8);
        }
        if (anim.Names.Count > 0)
        {
            writer.Resolve(slots.Names);
            foreach (var name in anim.Names)
            {
                writer.StringPointer(name);
            }
            writer.Align(8);
        }
        // Curve headers are written here, but their frame and key arrays come only after the base
        // bits and the user data array, filled through the returned slots.
        List<(int FramesSlot, int KeysSlot)> curves = CurveCodec.WriteHeaders(
            writer,
            anim.Curves,
            slots.Curves
        );
        if (anim.BaseData.Length != 0)
        {
            writer.Align(8).Resolve(slots.BaseData);
            WriteBits(writer, anim.BaseData);
            writer.Align(8);
        }
        int[] valueSlots = UserDataCodec.WriteArray(writer, anim.UserData, slots.UserArray);
        CurveCodec.WriteData(writer, anim.Curves, curves);
        UserDataCodec.WriteDictAndValues(writer, anim.UserData, slots.UserDict, valueSlots);
    }

    private static bool[] ReadBits(SwitchReader reader, long at, int count)
    {
        var bits = new bool[count];
        for (int i = 0; i < count; i++)
        {
            // Bits are packed least significant first into 32-bit words, so bit 35 is bit 3 of the
            // second word, at at+4.
            bits[i] = (reader.View.U32(at + (i / 32) * 4) >> (i % 32) & 1) != 0;
        }
        return bits;
    }

    private static void WriteBits(SwitchWriter writer, bool[] bits)
    {
        // The word count rounds up, so 33 flags need 2 words and an empty array writes nothing.
        // Unused high bits of the last word stay zero.
        var words = new uint[(bits.Length + 31) / 32];
        for (int i = 0; i < bits.Length; i++)
        {
            if (bits[i])
            {
                words[i / 32] |= 1u << (i % 32);
            }
        }
        foreach (var word in words)
        {
            writer.Out.U32(word);
        }
    }
}
