/*
 * Reads and writes 48-byte animation curve headers and passes the frame and key arrays to
 * CurveData. On write, WriteHeaders emits every header back to back and collects each curve's
 * frames and keys pointer slots. WriteData then resolves those slots in the same order as it emits
 * the arrays, and WriteList chains the two steps.
 */
using BfresSharp.Model.Animation;
using BfresSharp.Switch.IO;

namespace BfresSharp.Switch.Animation;

public static class CurveCodec
{
    /// <summary>
    /// Two pointers, then 16 bytes of flags, key count, data offset and frame range, then 16 bytes
    /// whose order depends on compression.
    /// </summary>
    public const int HeaderSize = 48;

    public static AnimCurve Read(SwitchReader reader, long at)
    {
        var view = reader.View;
        var curve = new AnimCurve
        {
            Flags = view.U16(at + 16),
            AnimDataOffset = view.U32(at + 20),
            StartFrame = view.F32(at + 24),
            EndFrame = view.F32(at + 28)
        };
        // One count serves both the frame array and the key array, and WriteHeader stores
        // Frames.Length here.
        int keyCount = view.U16(at + 18);
        long framesAt = reader.Pointer(at);
        long keysAt = reader.Pointer(at + 8);
        // A compressed curve puts an extra word before scale, offset and delta, while an
        // uncompressed one writes a zero in the last four bytes instead.
        if (curve.IsCompressed)
        {
            curve.CompressedHeaderWord = view.U32(at + 32);
            curve.Scale = view.F32(at + 36);
            curve.Offset = view.F32(at + 40);
            curve.Delta = view.F32(at + 44);
        }
        else
        {
            curve.Scale = view.F32(at + 32);
            curve.Offset = view.F32(at + 36);
            curve.Delta = view.F32(at + 40);
        }
        curve.Frames = framesAt == 0
            ? []
            : CurveData.ReadFrames(reader.View, curve.FrameType, framesAt, keyCount);
        if (keysAt != 0)
            CurveData.ReadKeys(reader.View, curve, keysAt, keyCount);
        return curve;
    }

    public static List<AnimCurve> ReadList(SwitchReader reader, long at, int count) =>
        [.. reader.ReadArray(at, count, HeaderSize, offset => Read(reader, offset))];

    public static List<(int, int)> WriteHeaders(SwitchWriter writer, IReadOnlyList<AnimCurve> curves, int slot)
    {
        var slots = new List<(int, int)>();
        // With no curves nothing is written, and the list slot is not resolved here.
        if (curves.Count == 0)
            return slots;
        writer.Align(8).Resolve(slot);
        foreach (var curve in curves)
        {
            WriteHeader(writer, curve, out int framesSlot, out int keysSlot);
            slots.Add((framesSlot, keysSlot));
        }
        return slots;
    }

    public static void WriteData(SwitchWriter writer, IReadOnlyList<AnimCurve> curves, List<(int, int)> slots)
    {
        for (int i = 0; i < curves.Count; i++)
        {
            // The header block starts 8-aligned and is a multiple of 48 bytes, and each pass of
            // the loop ends aligned, so the frames need no alignment of their own.
            writer.Resolve(slots[i].Item1);
            CurveData.WriteFrames(writer.Out, curves[i]);
            writer.Align(8).Resolve(slots[i].Item2);
            CurveData.WriteKeys(writer.Out, curves[i]);
            writer.Align(8);
        }
    }

    public static void WriteList(SwitchWriter writer, IReadOnlyList<AnimCurve> curves, int slot) =>
        WriteData(writer, curves, WriteHeaders(writer, curves, slot));

    public static void WriteHeader(SwitchWriter writer, AnimCurve curve, out int framesSlot, out int keysSlot)
    {
        framesSlot = writer.Pointer();
        keysSlot = writer.Pointer();
        writer.Out.U16(curve.Flags).U16((ushort)curve.Frames.Length).U32(curve.AnimDataOffset).F32(curve.StartFrame).F32(curve.EndFrame);
        if (curve.IsCompressed)
            writer.Out.U32(curve.CompressedHeaderWord).F32(curve.Scale).F32(curve.Offset).F32(curve.Delta);
        else
            writer.Out.F32(curve.Scale).F32(curve.Offset).F32(curve.Delta).U32(0);
    }
}
