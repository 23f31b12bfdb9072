using System.Linq;
using BfresSharp.Binary;
using BfresSharp.Errors;
using BfresSharp.Model.Animation;
using BfresSharp.Switch.Common;
using BfresSharp.Switch.IO;

namespace BfresSharp.Switch.Animation;

/// <summary>
/// The skeletal animation container (FSKA). Reading normalises the older reordered header; writing emits the
/// header for the profile. A bound skeleton <em>inside</em> a skeletal animation is not supported and
/// throws on read.
/// </summary>
public static class SkeletalAnimCodec
{
    /// <summary>Serialized size.</summary>
    public static int Size(SwitchProfile profile) => profile.Modern ? 0x50 : 0x60;

    /// <summary>Reads one skeletal animation.</summary>
    public static SkeletalAnim Read(SwitchReader reader, long at)
    {
        var view = reader.View;
        bool modern = reader.Profile.Modern;

        long info = at + (modern ? 0x8 : 0x10);
        // The older header is 12 bytes longer before the fields, and its flag sits at 0x48, just
        // before them.
        long fields = at + (modern ? 0x40 : 0x4C);
        var anim = new SkeletalAnim { Name = reader.String(info) ?? "", Path = reader.String(info + 8) ?? "" };
        anim.Flags = view.U32(modern ? at + 0x4 : at + 0x48);
        // The curve total at fields + 4 is skipped on read and rebuilt on write from the bone
        // curves.
        anim.FrameCount = view.I32(fields);
        anim.BakedSize = view.U32(fields + 8);
        // A non-null bound skeleton pointer stops the read, so anything read back has no skeleton
        // to write. The writer leaves that slot unlisted.
        if (reader.Pointer(info + 16) != 0)
            throw new BfresUnsupportedException("A bound skeleton inside an animation is not supported yet", info + 16);
        int boneCount = view.U16(fields + 12);
        var bindIndices = reader.Pointer(info + 0x18);
        var entries = reader.Pointer(info + 0x20);
        anim.UserData = UserDataCodec.ReadDict(reader, info + 0x30, info + 0x28);
        anim.BoneAnims = reader
            .ReadArray(entries, boneCount, BoneAnimCodec.Size(reader.Profile),
                offset => BoneAnimCodec.Read(reader, offset))
            .ToList();
        // A null bind table becomes an empty array, so the writer omits it and resolves no
        // pointer.
        anim.BindIndices = bindIndices == 0
            ? []
            : reader.ReadArray(bindIndices, boneCount, 2, offset => view.U16(offset));
        return anim;
    }

    /// <summary>Writes the header.</summary>
    public static Slots WriteHeader(SwitchWriter writer, SkeletalAnim anim)
    {
        bool modern = writer.Profile.Modern;
        writer.Out.Bytes("FSKA"u8);
        if (modern) writer.Out.U32(anim.Flags);
        else writer.Block();
        writer.StringPointer(anim.Name);
        writer.StringPointer(anim.Path);
        writer.Unlisted();
        var slots = new Slots(
            BindIndices: writer.Pointer(),
            BoneAnims: writer.Pointer(),
            UserArray: writer.Pointer(),
            UserDict: writer.Pointer());
        // The older layout repeats the flag after the pointers, and adds four zero bytes at the
        // end, up to 0x60.
        if (!modern) writer.Out.U32(anim.Flags);
        writer.Out
            .U32((uint)anim.FrameCount).U32((uint)anim.BoneAnims.Sum(bone => bone.Curves.Count)).U32(anim.BakedSize)
            .U16((ushort)anim.BoneAnims.Count).U16((ushort)anim.UserData.Count);
        if (!modern) writer.Out.U32(0);
        return slots;
    }

    /// <summary>Writes the bind indices, the bone animations and the user data, each aligned to 8.</summary>
    public static void WriteBody(SwitchWriter writer, SkeletalAnim anim, Slots slots)
    {
        if (anim.BindIndices.Length != 0)
        {
            writer.Align(8).Resolve(slots.BindIndices);
            foreach (ushort index in anim.BindIndices)
                writer.Out.U16(index);
        }

        var boneSlots = new List<(int Curve, int Base)>();
        if (anim.BoneAnims.Count > 0)
        {
            writer.Align(8).Resolve(slots.BoneAnims);
            foreach (var bone in anim.BoneAnims)
                boneSlots.Add(BoneAnimCodec.WriteHeader(writer, bone));
        }

        // As with shapes, the user array sits between the bone headers and their data. Its value
        // slots go to the dictionary write at the end.
        int[] valueSlots = UserDataCodec.WriteArray(writer, anim.UserData, slots.UserArray);
        // This indexes boneSlots in step with BoneAnims. That holds because headers were added for
        // every bone whenever any bone exists.
        for (int i = 0; i < anim.BoneAnims.Count; i++)
            WriteBoneData(writer, anim.BoneAnims[i], boneSlots[i]);
        UserDataCodec.WriteDictAndValues(writer, anim.UserData, slots.UserDict, valueSlots);
    }

    /// <summary>A bone's base data, then its curves.</summary>
    private static void WriteBoneData(SwitchWriter writer, BoneAnim bone, (int Curve, int Base) slots)
    {
        // The base slot is resolved only when base data exists.
        if (bone.BaseData is not null)
        {
            writer.Align(8).Resolve(slots.Base);
            BoneAnimCodec.WriteBase(writer, bone);
        }
        CurveCodec.WriteList(writer, bone.Curves, slots.Curve);
    }

    /// <summary>The pointer slots between <see cref="WriteHeader"/> and <see cref="WriteBody"/>.</summary>
    public readonly record struct Slots(int BindIndices, int BoneAnims, int UserArray, int UserDict);
}
