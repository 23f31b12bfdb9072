using BfresSharp.Binary;
using BfresSharp.Model.Skeleton;
using BfresSharp.WiiU.Common;
using BfresSharp.WiiU.IO;

namespace BfresSharp.WiiU.Models;

/// <summary>
/// Serializes the WiiU <c>FBON</c> bone record.
/// </summary>
public static class BoneCodec
{
    /// <summary>
    /// Serialized structure size.
    /// </summary>
    public const int Size = 0x40;

    /// <summary>
    /// Reads an <c>FBON</c> structure from <paramref name="reader"/> at <paramref name="at"/>.
    /// </summary>
    public static Bone Read(WiiUReader reader, long at)
    {
        var view = reader.View;
        // Index fields are stored unsigned and read back as signed shorts, so a stored 0xFFFF
        // becomes -1.
        return new()
        {
            Name = reader.String(at + 0x00) ?? "",
            ParentIndex = (short)view.U16(at + 0x06),
            SmoothMatrixIndex = (short)view.U16(at + 0x08),
            RigidMatrixIndex = (short)view.U16(at + 0x0A),
            BillboardIndex = (short)view.U16(at + 0x0C),
            RawFlags = view.U32(at + 0x10),
            Scale = new(view.F32(at + 0x14), view.F32(at + 0x18), view.F32(at + 0x1C)),
            Rotation = new(view.F32(at + 0x20), view.F32(at + 0x24), view.F32(at + 0x28), view.F32(at + 0x2C)),
            Position = new(view.F32(at + 0x30), view.F32(at + 0x34), view.F32(at + 0x38)),
            UserData = UserDataCodec.ReadDict(reader, at + 0x3C),
        };
    }

    /// <summary>
    /// Writes <paramref name="bone"/> as an <c>FBON</c> structure, appending the name string and
    /// user-data dictionary section through <paramref name="writer"/>.
    /// </summary>
    public static void Write(WiiUWriter writer, Bone bone, int index)
    {
        var output = writer.Out;
        // The name pointer comes first at 0x00; the record has no magic.
        writer.Name(bone.Name); // 0x00
        // The bone's own index is written from the argument at 0x04, and the reader ignores it;
        // negative indices wrap, so -1 is written as 0xFFFF.
        output.U16((ushort)index)
            .U16((ushort)bone.ParentIndex).U16((ushort)bone.SmoothMatrixIndex)
            .U16((ushort)bone.RigidMatrixIndex).U16((ushort)bone.BillboardIndex)
            .U16((ushort)bone.UserData.Count)
            .U32(bone.RawFlags);
        output.F32(bone.Scale.X).F32(bone.Scale.Y).F32(bone.Scale.Z);
        output.F32(bone.Rotation.X).F32(bone.Rotation.Y).F32(bone.Rotation.Z).F32(bone.Rotation.W);
        output.F32(bone.Position.X).F32(bone.Position.Y).F32(bone.Position.Z);
        // The user-data dictionary pointer closes the record at 0x3C, giving the 0x40 Size.
        UserDataCodec.WriteDict(writer, bone.UserData); // 0x3C
    }
}
