/*
 * Converts one vertex shape animation record of Size bytes to and from the model object. Read
 * follows three pointers to the key shape infos, the base data floats and the curves, and skips
 * any pointer that is null. Writing happens in two steps. WriteHeader emits the fixed record and
 * reserves the three pointer slots. WriteData, called later, writes the arrays and resolves a slot
 * only for an array that is non-empty.
 */
using System.Linq;
using BfresSharp.Binary;
using BfresSharp.Model.Animation;
using BfresSharp.Switch.IO;
using static BfresSharp.Switch.Animation.CurveCodec;

namespace BfresSharp.Switch.Animation;

public static class VertexShapeAnimCodec
{
    public const int Size = 48;
    /// <summary>
    /// Each info entry is an 8-byte name pointer, two signed index bytes and six zero bytes.
    /// </summary>
    private const int InfoSize = 16;

    public static VertexShapeAnim Read(SwitchReader reader, long at)
    {
        ByteView v = reader.View;
        int curveCount = v.U16(at + 32);
        int count = v.U16(at + 34);

        var shape = new VertexShapeAnim
        {
            Name = reader.String(at) ?? "",
            BeginCurve = v.I32(at + 36),
            BeginKeyShapeAnim = v.I32(at + 40),
        };

        long curvesPtr = reader.Pointer(at + 8);
        long basePtr = reader.Pointer(at + 16);
        long infosPtr = reader.Pointer(at + 24);

        if (infosPtr != 0)
        {
            shape.KeyShapeAnimInfos = reader.ReadArray(
                    infosPtr,
                    count,
                    InfoSize,
                    (offset) => ReadInfo(reader, offset)
                ).ToList();
        }
        if (curvesPtr != 0)
        {
            shape.Curves = CurveCodec.ReadList(reader, curvesPtr, curveCount);
        }
        if (basePtr != 0)
        {
            // Base data holds one float fewer than the info count, so 3 infos give 2 floats, and a
            // count of 0 is clamped to an empty array.
            shape.BaseData = reader.ReadArray(basePtr, Math.Max(count - 1, 0), 4, (offset) => v.F32(offset));
        }
        return shape;
    }

    public readonly record struct Slots(int Curves, int BaseData, int Infos);

    public static Slots WriteHeader(SwitchWriter writer, VertexShapeAnim shape)
    {
        writer.StringPointer(shape.Name);
        // The slot order Curves, BaseData, Infos matches the pointers Read takes at offsets 8, 16
        // and 24, and the trailing U32 zero pads the record out to Size.
        var slots = new Slots(writer.Pointer(), writer.Pointer(), writer.Pointer());
        writer
            .Out.U16((ushort)shape.Curves.Count)
            .U16((ushort)shape.KeyShapeAnimInfos.Count)
            .U32((uint)shape.BeginCurve)
            .U32((uint)shape.BeginKeyShapeAnim)
            .U32(0);

        return slots;
    }

    public static void WriteData(SwitchWriter writer, VertexShapeAnim shape, Slots slots)
    {
        if (shape.KeyShapeAnimInfos.Count > 0)
        {
            writer.Align(8).Resolve(slots.Infos);
            foreach (var info in shape.KeyShapeAnimInfos)
            {
                writer.StringPointer(info.Name);
                // Signed indices are stored as their byte pattern, so -1 is written as 0xFF and
                // ReadInfo turns it back into -1.
                writer.Out.U8((byte)info.CurveIndex).U8((byte)info.SubBindIndex).Zeros(6);
            }
        }
        if (shape.BaseData.Length != 0)
        {
            writer.Align(8).Resolve(slots.BaseData);
            foreach (var value in shape.BaseData)
            {
                writer.Out.F32(value);
            }
        }
        WriteList(writer, shape.Curves, slots.Curves);
    }

    private static KeyShapeAnimInfo ReadInfo(SwitchReader reader, long at) =>
        new()
        {
            Name = reader.String(at) ?? "",
            CurveIndex = (sbyte)reader.View.U8(at + 8),
            SubBindIndex = (sbyte)reader.View.U8(at + 9),
        };
}
