/*
 * Converts bone animation records between their binary layout and BoneAnim objects. Read decodes a
 * header, then follows its pointers to an optional base transform block and to a run of curve
 * headers, which CurveCodec decodes. Writing is split in two: WriteHeader emits the header and
 * returns its curve and base pointer slots for later resolution, and WriteBase emits the base
 * transform block. The modern profile adds two 64-bit fields to the header.
 */
using System.Numerics;
using BfresSharp.Model.Animation;
using BfresSharp.Switch.IO;

namespace BfresSharp.Switch.Animation;

public static class BoneAnimCodec
{
    /// <summary>
    /// The header holds the name, curve and base pointers (24 bytes), then 16 bytes of flags, begin
    /// indices and curve start, plus 16 reserved bytes in the modern profile, which gives 40 or 56
    /// bytes.
    /// </summary>
    public static int Size(SwitchProfile profile) => profile.Modern ? 56 : 40;

    public static BoneAnim Read(SwitchReader reader, long at)
    {
        var view = reader.View;
        var bone = new BoneAnim { Name = reader.String(at) ?? "" };
        long curves = reader.Pointer(at + 8);
        long baseData = reader.Pointer(at + 16);
        long header = at + 24;
        if (reader.Profile.Modern)
        {
            bone.Reserved = [view.U64(header), view.U64(header + 8)];
            header += 16;
        }
        bone.Flags = view.U32(header);
        bone.BeginRotate = view.U8(header + 4);
        bone.BeginTranslate = view.U8(header + 5);
        // The curve count takes one byte, so at most 255 curves are counted, and WriteHeader
        // stores Curves.Count in that same byte.
        int curveCount = view.U8(header + 6);
        bone.BeginBaseTranslate = view.U8(header + 7);
        bone.BeginCurve = view.I32(header + 8);
        if (baseData != 0)
            bone.BaseData = ReadBase(reader, baseData, bone.FlagsBase);
        for (int i = 0; i < curveCount; i++)
            bone.Curves.Add(CurveCodec.Read(reader, curves + (i * CurveCodec.HeaderSize)));
        return bone;
    }

    public static (int, int) WriteHeader(SwitchWriter writer, BoneAnim bone)
    {
        writer.StringPointer(bone.Name);
        int curveSlot = bone.Curves.Count > 0 ? writer.Pointer() : writer.Unlisted();
        int baseSlot = writer.Pointer();
        if (writer.Profile.Modern)
        {
            // In the modern profile Reserved must hold at least two values.
            writer.Pointer((long)bone.Reserved[0]);
            writer.Pointer((long)bone.Reserved[1]);
        }
        writer.Out.U32(bone.Flags)
            .U8(bone.BeginRotate)
            .U8(bone.BeginTranslate)
            .U8((byte)bone.Curves.Count)
            .U8(bone.BeginBaseTranslate)
            .U32((uint)bone.BeginCurve)
            .U32(0);
        return (curveSlot, baseSlot);
    }

    /// <summary>
    /// Components are written in ReadBase's order, and each one only when its FlagsBase bit is set;
    /// with Scale and Translate set, 24 bytes are written and Translate starts at offset 12.
    /// </summary>
    public static void WriteBase(SwitchWriter writer, BoneAnim bone)
    {
        var data = bone.BaseData;
        if (bone.FlagsBase.HasFlag(BoneAnimFlagsBase.Scale))
            WriteVector(writer, data.Scale);
        if (bone.FlagsBase.HasFlag(BoneAnimFlagsBase.Rotate))
            writer.Out.F32(data.Rotate.X).F32(data.Rotate.Y).F32(data.Rotate.Z).F32(data.Rotate.W);
        if (bone.FlagsBase.HasFlag(BoneAnimFlagsBase.Translate))
            WriteVector(writer, data.Translate);
    }

    private static BoneAnimData ReadBase(SwitchReader reader, long at, BoneAnimFlagsBase flags)
    {
        var view = reader.View;
        var data = new BoneAnimData();
        if (flags.HasFlag(BoneAnimFlagsBase.Scale))
        {
            data.Scale = new Vector3(view.F32(at), view.F32(at + 4), view.F32(at + 8));
            at += 12;
        }
        if (flags.HasFlag(BoneAnimFlagsBase.Rotate))
        {
            data.Rotate = new Vector4(view.F32(at), view.F32(at + 4), view.F32(at + 8), view.F32(at + 12));
            at += 16;
        }
        if (flags.HasFlag(BoneAnimFlagsBase.Translate))
            data.Translate = new Vector3(view.F32(at), view.F32(at + 4), view.F32(at + 8));
        return data;
    }

    private static void WriteVector(SwitchWriter writer, Vector3 value) => writer.Out.F32(value.X).F32(value.Y).F32(value.Z);
}
