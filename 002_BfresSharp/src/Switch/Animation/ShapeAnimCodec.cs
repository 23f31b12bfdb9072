using System.Linq;
using System.Collections.Generic;
using BfresSharp.Binary;
using BfresSharp.Errors;
using BfresSharp.Model.Animation;
using BfresSharp.Switch.Common;
using BfresSharp.Switch.IO;

namespace BfresSharp.Switch.Animation;

/// <summary>
/// The shape animation container (FSHA). The older header is larger and orders its fields differently — the
/// flag sits after the pointers and the counts come before the frame count and baked size. Reading normalises
/// it; writing emits the header for the profile.
/// </summary>
public static class ShapeAnimCodec
{
    /// <summary>Serialized size.</summary>
    public static int Size(SwitchProfile profile) => profile.Modern ? 0x50 : 0x60;

    /// <summary>Reads one shape animation.</summary>
    public static ShapeAnim Read(SwitchReader reader, long at)
    {
        var view = reader.View;
        bool modern = reader.Profile.Modern;

        // The older header is 8 bytes longer before the name, so every body offset moves with it.
        long body = at + (modern ? 0x8 : 0x10);
        // The older layout puts a 16-bit flag at 0x38 first, so its counts start 2 bytes later.
        long fields = body + 0x38 + (modern ? 0 : 2);
        var shape = new ShapeAnim
        {
            Name = reader.String(body) ?? "",
            Path = reader.String(body + 0x8) ?? "",
            Flags = modern ? view.U32(at + 0x4) : view.U16(body + 0x38),
            FrameCount = view.I32(modern ? fields : fields + 6),
            BakedSize = view.U32(modern ? fields + 4 : fields + 10),
        };
        // One count sizes both the bind index table and the entry array, so the two must stay the
        // same length.
        int count = view.U16(modern ? fields + 0xA : fields + 2);
        var bindIndices = reader.Pointer(body + 0x18);
        var entries = reader.Pointer(body + 0x20);
        shape.UserData = UserDataCodec.ReadDict(reader, body + 0x30, body + 0x28);
        // A null bind pointer leaves the model's default bind indices unchanged.
        if (bindIndices != 0)
            shape.BindIndices = reader.ReadArray(bindIndices, count, 2, offset => view.U16(offset));
        shape.VertexShapeAnims = reader
            .ReadArray(entries, count, VertexShapeAnimCodec.Size, offset => VertexShapeAnimCodec.Read(reader, offset))
            .ToList();
        return shape;
    }

    /// <summary>
    /// Writes the header — the magic, the in-between field, the name and path, the pointers and the
    /// fields after them.
    /// </summary>
    public static Slots WriteHeader(SwitchWriter writer, ShapeAnim anim)
    {
        bool modern = writer.Profile.Modern;
        writer.Out.Bytes("FSHA"u8);
        if (modern)
            writer.Out.U32(anim.Flags);
        else
            writer.Block();
        writer.StringPointer(anim.Name);
        writer.StringPointer(anim.Path);
        // This unlisted slot stands for a pointer field that is never filled when writing this
        // container.
        writer.Unlisted();
        var slots = new Slots(
            BindIndices: writer.Pointer(),
            Entries: writer.Pointer(),
            UserArray: writer.Pointer(),
            UserDict: writer.Pointer());
        // In the older layout the flag follows the pointers, and nothing fills the block reserved
        // after the magic.
        if (!modern)
            writer.Out.U16((ushort)anim.Flags);
        // These totals are derived from the entries, not stored, so edited entries keep the header
        // consistent. Totals above 65535 wrap when cast.
        ushort keyShapeAnimCount = (ushort)anim.VertexShapeAnims.Sum(shape => shape.KeyShapeAnimInfos.Count);
        ushort curveCount = (ushort)anim.VertexShapeAnims.Sum(shape => shape.Curves.Count);
        if (modern)
        {
            writer.Out
                .U32((uint)anim.FrameCount).U32(anim.BakedSize)
                .U16((ushort)anim.UserData.Count).U16((ushort)anim.VertexShapeAnims.Count)
                .U16(keyShapeAnimCount).U16(curveCount);
        }
        else
        {
            writer.Out
                .U16((ushort)anim.UserData.Count).U16((ushort)anim.VertexShapeAnims.Count).U16(keyShapeAnimCount)
                .U32((uint)anim.FrameCount).U32(anim.BakedSize).U16(curveCount);
        }
        writer.Align(8);
        return slots;
    }

    /// <summary>Writes the tables and the curves in the header's order.</summary>
    public static void WriteBody(SwitchWriter writer, ShapeAnim anim, Slots slots)
    {
        if (anim.BindIndices.Length != 0)
        {
            writer.Align(8).Resolve(slots.BindIndices);
            foreach (ushort index in anim.BindIndices)
                writer.Out.U16(index);
        }

        var animSlots = new List<VertexShapeAnimCodec.Slots>();
        if (anim.VertexShapeAnims.Count > 0)
        {
            writer.Align(8).Resolve(slots.Entries);
            foreach (var shape in anim.VertexShapeAnims)
                animSlots.Add(VertexShapeAnimCodec.WriteHeader(writer, shape));
        }

        // The user data array goes after the entry headers and before their data, so the value
        // slots must be kept for the dictionary write at the end.
        int[] valueSlots = UserDataCodec.WriteArray(writer, anim.UserData, slots.UserArray);
        // Entry data comes after all entry headers, because each header's slots point forward into
        // this data.
        for (int i = 0; i < animSlots.Count; i++)
            VertexShapeAnimCodec.WriteData(writer, anim.VertexShapeAnims[i], animSlots[i]);
        UserDataCodec.WriteDictAndValues(writer, anim.UserData, slots.UserDict, valueSlots);
    }

    /// <summary>The pointer slots between <see cref="WriteHeader"/> and <see cref="WriteBody"/>.</summary>
    public readonly record struct Slots(int BindIndices, int Entries, int UserArray, int UserDict);
}
