/*
 * Reads and writes the skeletal animation block, refusing versions before v3.4 and blocks with a
 * bound skeleton pointer. Read takes the header fields and reads one bone animation record per
 * bone from the pointer at 0x20 through BoneAnimCodec. It also reads an optional bind index array
 * of the same length. Write emits the header in the same layout with pointers pending, then places
 * bind indices, bone records, each bone's children and user data, in that order.
 */
using System.Linq;
using BfresSharp.Binary;
using BfresSharp.Model.Animation;
using BfresSharp.WiiU.Common;
using BfresSharp.WiiU.IO;

namespace BfresSharp.WiiU.Animation;

/// <summary>
/// The FSKA skeletal animation block.
/// </summary>
public static class SkeletalAnimCodec
{
    const uint MinVersion = 0x03040000; // v3.4

    public static SkeletalAnim Read(WiiUReader reader, long at)
    {
        if (!reader.AtLeast(MinVersion))
            throw new Errors.BfresUnsupportedException(
                "Skeletal animations before version 3.4 are not supported yet", at);

        var view = reader.View;
        if (reader.Offset(at + 0x24) != 0)
            throw new Errors.BfresUnsupportedException(
                "A bound skeleton inside an animation is not supported yet", at + 0x24);

        // The bone count at 0x14 sizes both the bone list and the bind index array.
        var boneCount = view.U16(at + 0x14);
        var anim = new SkeletalAnim
        {
            Name = reader.String(at + 0x4) ?? "",
            Path = reader.String(at + 0x8) ?? "",
            Flags = view.U32(at + 0xC),
            FrameCount = view.I32(at + 0x10),
            BakedSize = view.U32(at + 0x1C),
            BoneAnims = reader.ReadList(at + 0x20, boneCount, BoneAnimCodec.Size, o =>
                BoneAnimCodec.Read(reader, o)),
            UserData = UserDataCodec.ReadDict(reader, at + 0x2C),
        };

        // A zero pointer at 0x28 leaves BindIndices at its default rather than reading boneCount
        // entries.
        var bind = reader.Offset(at + 0x28);
        if (bind != 0)
            anim.BindIndices = Enumerable.Range(0, boneCount)
                .Select(index => view.U16(bind + index * 2L)).ToArray();
        return anim;
    }

    public static void Write(WiiUWriter writer, SkeletalAnim anim)
    {
        var b = writer.Out;
        b.Bytes("FSKA"u8);
        writer.Name(anim.Name);
        writer.Name(anim.Path);
        b.U32(anim.Flags)
         .U32((uint)anim.FrameCount)
         .U16((ushort)anim.BoneAnims.Count)
         .U16((ushort)anim.UserData.Count)
         .U32((uint)anim.BoneAnims.Sum(bone => bone.Curves.Count))
         .U32(anim.BakedSize);
        // Unlike the material item lists, this passes pointWhenEmpty as false.
        writer.List(anim.BoneAnims, (bone, _) => BoneAnimCodec.Write(writer, bone),
            pointWhenEmpty: false);
        // Zero for the bound skeleton pointer at 0x24, which Read rejects when it is set.
        b.U32(0);

        // Empty bind indices give the empty reference, so Read skips the array on the way back in.
        writer.Custom(anim.BindIndices.Length == 0 ? null : anim.BindIndices, () =>
        {
            foreach (var index in anim.BindIndices)
                b.U16(index);
        });
        UserDataCodec.WriteDict(writer, anim.UserData);

        writer.Place(anim.BindIndices, anim.BoneAnims);
        foreach (var bone in anim.BoneAnims)
            BoneAnimCodec.PlaceChildren(writer, bone);
        writer.PlaceAll(anim.UserData);
    }
}
