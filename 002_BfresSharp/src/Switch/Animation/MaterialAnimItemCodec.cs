/*
 * Reads and writes one 64-byte material animation entry in the Switch layout. Read takes the four
 * array counts from the fixed fields at offset 40. It then follows the pointers at offsets 8, 16,
 * 24 and 32 to the param, pattern, curve and constant arrays. Writing is split in two: WriteHeader
 * emits the name, the four pointer slots and the fixed fields and returns the slots. WriteBody
 * must run afterwards to emit the arrays and resolve those slots.
 */
using System.Linq;
using BfresSharp.Binary;
using BfresSharp.Model.Animation;
using BfresSharp.Switch.IO;

namespace BfresSharp.Switch.Animation;

/// <summary>The animation material info: 64 bytes in every supported layout.</summary>
public static class MaterialAnimItemCodec
{
    /// <summary>Serialized size, identical in every supported layout.</summary>
    public const int Size = 64;

    /// <summary>
    /// Entry sizes match the writers: a param is an 8-byte name field, six u16 values and a zero
    /// u32 (8+12+4=24), and a pattern is the name field, two u16 values, one byte and three zeros
    /// (8+4+1+3=16).
    /// </summary>
    private const int ParamSize = 24;
    private const int PatternSize = 16;
    private const int ConstantSize = 8;

    /// <summary>Reads one animation material info.</summary>
    public static MaterialAnimItem Read(SwitchReader reader, long at)
    {
        var view = reader.View;
        // The fixed fields follow the name field and the four pointers at 8, 16, 24 and 32, so
        // they fill bytes 40 to 63: nine u16 values (18 bytes) plus six zero bytes.
        var fields = at + 40;
        int paramCount = view.U16(fields + 10);
        // The counts sit in the order params, patterns, constants, curves, while the pointers run
        // params, patterns, curves, constants; WriteHeader keeps the same two orders.
        int patternCount = view.U16(fields + 12);
        int constantCount = view.U16(fields + 14);
        int curveCount = view.U16(fields + 16);
        var (name, hash) = reader.NameOrHash(at);
        return new MaterialAnimItem
        {
            Name = name,
            NameHash = hash,
            ShaderParamCurveIndex = view.U16(fields),
            TexturePatternCurveIndex = view.U16(fields + 2),
            VisualConstantIndex = view.U16(fields + 4),
            VisualCurveIndex = view.U16(fields + 6),
            BeginVisualConstantIndex = view.U16(fields + 8),
            ParamAnimInfos = reader
                .ReadArray(reader.Pointer(at + 8), paramCount, ParamSize, offset => ReadParam(reader, offset))
                .ToList(),
            PatternAnimInfos = reader
                .ReadArray(reader.Pointer(at + 16), patternCount, PatternSize, offset => ReadPattern(reader, offset))
                .ToList(),
            Curves = CurveCodec.ReadList(reader, reader.Pointer(at + 24), curveCount),
            Constants = reader
                .ReadArray(reader.Pointer(at + 32), constantCount, ConstantSize, offset =>
                    new AnimConstant(view.U32(offset), view.U32(offset + 4)))
                .ToList(),
        };
    }

    /// <summary>
    /// Writes the header — the name plus the four array pointers ordered params, patterns,
    /// curves, constants.
    /// </summary>
    /// <returns>The pointer slots for <see cref="WriteBody"/>.</returns>
    public static Slots WriteHeader(SwitchWriter writer, MaterialAnimItem item)
    {
        // An empty array gets an Unlisted slot instead of a pointer, and WriteBody then skips
        // resolving that slot for params, patterns and constants.
        int Slot(int count) => count > 0 ? writer.Pointer() : writer.Unlisted();

        writer.NamePointer(item.Name, item.NameHash);
        var slots = new Slots(
            Params: Slot(item.ParamAnimInfos.Count),
            Patterns: Slot(item.PatternAnimInfos.Count),
            Curves: Slot(item.Curves.Count),
            Constants: Slot(item.Constants.Count));
        // The four counts are cast to ushort to fit their 16-bit fields.
        writer.Out
            .U16(item.ShaderParamCurveIndex).U16(item.TexturePatternCurveIndex)
            .U16(item.VisualConstantIndex).U16(item.VisualCurveIndex).U16(item.BeginVisualConstantIndex)
            .U16((ushort)item.ParamAnimInfos.Count).U16((ushort)item.PatternAnimInfos.Count)
            .U16((ushort)item.Constants.Count).U16((ushort)item.Curves.Count)
            .Zeros(6);
        return slots;
    }

    /// <summary>Writes the params, patterns and constants, each aligned to 8, then the curves.</summary>
    public static void WriteBody(SwitchWriter writer, MaterialAnimItem item, Slots slots)
    {
        // Each block is aligned to 8 before its slot is resolved, so the stored pointer refers to
        // the aligned start; empty lists add neither padding nor a resolve.
        if (item.ParamAnimInfos.Count > 0)
        {
            writer.Align(8).Resolve(slots.Params);
            foreach (var info in item.ParamAnimInfos)
                WriteParam(writer, info);
        }

        if (item.PatternAnimInfos.Count > 0)
        {
            writer.Align(8).Resolve(slots.Patterns);
            foreach (var info in item.PatternAnimInfos)
                WritePattern(writer, info);
        }

        if (item.Constants.Count > 0)
        {
            writer.Align(8).Resolve(slots.Constants);
            foreach (var constant in item.Constants)
                writer.Out.U32(constant.AnimDataOffset).U32(constant.Value);
        }

        // Curves come last, and CurveCodec.WriteList is given the curve slot to resolve itself.
        CurveCodec.WriteList(writer, item.Curves, slots.Curves);
    }

    private static ParamAnimInfo ReadParam(SwitchReader reader, long at)
    {
        var view = reader.View;
        var (name, hash) = reader.NameOrHash(at);
        return new ParamAnimInfo
        {
            Name = name,
            NameHash = hash,
            BeginCurve = view.U16(at + 8),
            FloatCurveCount = view.U16(at + 10),
            IntCurveCount = view.U16(at + 12),
            BeginConstant = view.U16(at + 14),
            ConstantCount = view.U16(at + 16),
            SubBindIndex = view.U16(at + 18),
        };
    }

    private static PatternAnimInfo ReadPattern(SwitchReader reader, long at)
    {
        var view = reader.View;
        var (name, hash) = reader.NameOrHash(at);
        // CurveIndex is read as a signed short, so a stored 0xFFFF becomes -1. WritePattern casts
        // it back unchecked, so -1 is written again as 0xFFFF.
        return new PatternAnimInfo
        {
            Name = name,
            NameHash = hash,
            CurveIndex = unchecked((short)view.U16(at + 8)),
            BeginConstant = view.U16(at + 10),
            SubBindIndex = unchecked((sbyte)view.U8(at + 12)),
        };
    }

    private static void WriteParam(SwitchWriter writer, ParamAnimInfo info)
    {
        writer.NamePointer(info.Name, info.NameHash);
        // The trailing U32(0) pads the param entry from 20 to its 24-byte ParamSize.
        writer.Out
            .U16(info.BeginCurve).U16(info.FloatCurveCount).U16(info.IntCurveCount)
            .U16(info.BeginConstant).U16(info.ConstantCount).U16(info.SubBindIndex)
            .U32(0);
    }

    private static void WritePattern(SwitchWriter writer, PatternAnimInfo info)
    {
        writer.NamePointer(info.Name, info.NameHash);
        // The three zero bytes pad the pattern entry from 13 to its 16-byte PatternSize.
        writer.Out
            .U16(unchecked((ushort)info.CurveIndex)).U16(info.BeginConstant).U8(unchecked((byte)info.SubBindIndex))
            .Zeros(3);
    }

    /// <summary>The pointer slots between <see cref="WriteHeader"/> and <see cref="WriteBody"/>.</summary>
    public readonly record struct Slots(int Params, int Patterns, int Curves, int Constants);
}
