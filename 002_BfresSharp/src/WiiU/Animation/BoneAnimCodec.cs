using System.Numerics;
using BfresSharp.Errors;
using BfresSharp.Model.Animation;
using BfresSharp.WiiU.IO;

namespace BfresSharp.WiiU.Animation;

/// <summary>
/// The WiiU bone animation record: flags, name, the first rotate and translate indices, the curve count, the
/// first base translate index and the first curve index, then the curves and the base data, whose members
/// are present as the base flags say.
/// </summary>
public static class BoneAnimCodec
{
    public const int Size = 24;

    public static BoneAnim Read(WiiUReader reader, long at)
    {
        var view = reader.View;
        var bone = new BoneAnim
        {
            Flags = view.U32(at),
            Name = reader.String(at + 4) ?? "",
            BeginRotate = view.U8(at + 8),
            BeginTranslate = view.U8(at + 9),
            BeginBaseTranslate = view.U8(at + 11),
            BeginCurve = view.U8(at + 12) | (view.U8(at + 13) << 8) | (view.U8(at + 14) << 16) | (view.U8(at + 15) << 24),
        };

        // The curve count is one byte at +10, which is why writing refuses more than 255 curves.
        bone.Curves = CurveCodec.ReadList(reader, at + 16, view.U8(at + 10));
        var baseAt = reader.Offset(at + 20);
        if (baseAt != 0)
            bone.BaseData = ReadBase(reader, baseAt, bone.FlagsBase);

        return bone;
    }

    public static void Write(WiiUWriter writer, BoneAnim bone)
    {
        if (bone.Curves.Count > byte.MaxValue)
            throw new BfresFormatException("A bone has more than 255 curves");

        var output = writer.Out;
        output.U32(bone.Flags);
        writer.Name(bone.Name);
        output.U8(bone.BeginRotate).U8(bone.BeginTranslate).U8((byte)bone.Curves.Count)
            .U8(bone.BeginBaseTranslate).U8((byte)bone.BeginCurve).U8((byte)(bone.BeginCurve >> 8))
            .U8((byte)(bone.BeginCurve >> 16)).U8((byte)(bone.BeginCurve >> 24));
        // An empty curve list still gets a reference when the bone has base data.
        CurveCodec.WriteList(writer, bone.Curves, bone.BaseData is not null);
        writer.Item(bone.BaseData, -1, (data, _) => WriteBase(writer, data, bone.FlagsBase));
    }

    /// <summary>Places the base data and the curves, then the curves' key data.</summary>
    public static void PlaceChildren(WiiUWriter writer, BoneAnim bone)
    {
        // Base data and curves go out before the curves' key data, so the key data follows them.
        writer.Place(bone.BaseData, bone.Curves);
        CurveCodec.PlaceData(writer, bone.Curves);
    }

    static BoneAnimData ReadBase(WiiUReader reader, long at, BoneAnimFlagsBase flags)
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

    static void WriteBase(WiiUWriter writer, BoneAnimData data, BoneAnimFlagsBase flags)
    {
        var output = writer.Out;
        // Only flagged members are written, in the order ReadBase expects them; unflagged values
        // are dropped.
        if (flags.HasFlag(BoneAnimFlagsBase.Scale))
            output.F32(data.Scale.X).F32(data.Scale.Y).F32(data.Scale.Z);

        if (flags.HasFlag(BoneAnimFlagsBase.Rotate))
            output.F32(data.Rotate.X).F32(data.Rotate.Y).F32(data.Rotate.Z).F32(data.Rotate.W);

        if (flags.HasFlag(BoneAnimFlagsBase.Translate))
            output.F32(data.Translate.X).F32(data.Translate.Y).F32(data.Translate.Z);
    }
}
