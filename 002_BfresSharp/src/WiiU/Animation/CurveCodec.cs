/*
 * Reads and writes the FCurve records of Wii U animations, whose size and field offsets depend on
 * whether the file version has reached v3.4 and so carries a delta. Read decodes one record and
 * follows its frame and key pointers, and ReadList walks a contiguous array of them. WriteList
 * emits the records with frame and key pointers still pending. The owning codec must later call
 * PlaceData with the same curves so those pointers receive their data, and Keyed is used on both
 * sides so they agree on when a key block exists.
 */
using System;
using System.Collections.Generic;
using BfresSharp.Model.Animation;
using BfresSharp.WiiU.IO;

namespace BfresSharp.WiiU.Animation;

/// <summary>
/// FCurve: six 4-byte fields, plus a delta since v3.4.
/// </summary>
public static class CurveCodec
{
    const uint DeltaVersion = 0x03040000; // v3.4

    /// <summary>The size of an FCurve for a format version.</summary>
    public static int Size(uint version) => version < DeltaVersion ? 0x20 : 0x24;

    public static AnimCurve Read(WiiUReader reader, long at)
    {
        var view = reader.View;
        var hasDelta = reader.AtLeast(DeltaVersion);

        var curve = new AnimCurve
        {
            Flags = view.U16(at),
            AnimDataOffset = view.U32(at + 0x4),
            StartFrame = view.F32(at + 0x8),
            EndFrame = view.F32(at + 0xC),
            Scale = view.F32(at + 0x10),
            Offset = view.F32(at + 0x14),
            Delta = hasDelta ? view.F32(at + 0x18) : 0f,
        };

        // One count at 0x2 sizes both the frame array and the key array.
        var keyCount = view.U16(at + 0x2);
        // The delta at 0x18 shifts the frame and key pointers from 0x18 and 0x1C to 0x1C and 0x20.
        var pointersOffset = hasDelta ? 0x1C : 0x18;
        var frameOffset = reader.Offset(at + pointersOffset);
        var keyOffset = reader.Offset(at + pointersOffset + 4);

        curve.Frames = frameOffset == 0
            ? Array.Empty<float>()
            : CurveData.ReadFrames(view, curve.FrameType, frameOffset, keyCount);

        if (keyOffset != 0)
            CurveData.ReadKeys(view, curve, keyOffset, keyCount);

        return curve;
    }

    /// <summary>
    /// Reads an array of FCurves.
    /// </summary>
    public static List<AnimCurve> ReadList(WiiUReader reader, long offsetAt, int count) =>
        reader.ReadList(offsetAt, count, Size(reader.Version), at => Read(reader, at));

    public static void Write(WiiUWriter writer, AnimCurve curve)
    {
        var b = writer.Out;
        // The count field comes from Frames, so the frame array alone decides how many keys are
        // declared.
        b.U16(curve.Flags)
         .U16((ushort)curve.Frames.Length)
         .U32(curve.AnimDataOffset)
         .F32(curve.StartFrame).F32(curve.EndFrame)
         .F32(curve.Scale).F32(curve.Offset);
        if (writer.AtLeast(DeltaVersion))
            b.F32(curve.Delta);

        // Written as its own place so that its data can be placed without
        // the curve list itself.
        writer.Custom(curve.Frames.Length == 0 ? null : curve.Frames, () =>
            CurveData.WriteFrames(b, curve));
        // Keyed gives no key block when there are no frames, so such a curve writes empty frame
        // and key references even if it holds keys.
        writer.Custom(Keyed(curve), () => CurveData.WriteKeys(b, curve));
    }

    public static void WriteList(WiiUWriter writer, List<AnimCurve> curves, bool pointWhenEmpty = true) =>
        writer.List(curves, (curve, _) => Write(writer, curve), pointWhenEmpty);

    public static void PlaceData(WiiUWriter writer, List<AnimCurve> curves)
    {
        foreach (var curve in curves)
            writer.Place(curve.Frames, Keyed(curve));
    }

    static object? Keyed(AnimCurve curve) =>
        curve.Frames.Length == 0 ? null : CurveData.KeyBlock(curve);
}
