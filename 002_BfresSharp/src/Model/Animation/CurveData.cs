/*
 * AnimCurve packs its frame type, key type, curve type, wrap modes and compressed bit into one
 * 16-bit Flags word, and each typed property reads or replaces only its own bit field. CurveData
 * reads a curve's frame and key arrays from a ByteView and writes them to a ByteBuilder. For keys,
 * the first check is UsesCompressedData, which keeps raw bytes. After that, Single-width StepBool
 * curves pack bits, Single-width StepInt curves hold ints, and everything else holds floats.
 * ReadKeys, KeyBlock and WriteKeys apply these checks in the same order, so a curve's Flags must
 * be set before ReadKeys is called, and must keep the same types until WriteKeys.
 */
using BfresSharp.Binary;
using BfresSharp.Errors;

namespace BfresSharp.Model.Animation;

public sealed class AnimCurve
{
    /// <summary>
    /// Bit 14 only marks the curve as compressed; UsesCompressedData adds further conditions before
    /// raw bytes are used.
    /// </summary>
    public const ushort CompressedFlag = 0x4000;
    private const ushort FrameTypeMask = 0x0003;
    private const ushort KeyTypeMask = 0x000C;
    private const ushort CurveTypeMask = 0x0070;

    public ushort Flags { get; set; }
    public uint AnimDataOffset { get; set; }
    public AnimCurveFrameType FrameType
    {
        get => (AnimCurveFrameType)(Flags & FrameTypeMask);
        // The setter clears only this field's bits and does not mask value, so value must already
        // fit within the field's bits.
        set => Flags = (ushort)((Flags & ~FrameTypeMask) | (ushort)value);
    }
    public AnimCurveKeyType KeyType
    {
        get => (AnimCurveKeyType)(Flags & KeyTypeMask);
        set => Flags = (ushort)((Flags & ~KeyTypeMask) | (ushort)value);
    }
    public AnimCurveType CurveType
    {
        get => (AnimCurveType)(Flags & CurveTypeMask);
        set => Flags = (ushort)((Flags & ~CurveTypeMask) | (ushort)value);
    }
    public WrapMode PreWrap
    {
        // The wrap modes are two-bit fields at bits 8–9 and 12–13; for example, Flags 0x2100 gives
        // PreWrap 1 and PostWrap 2.
        get => (WrapMode)((Flags >> 8) & 3);
        set => Flags = (ushort)((Flags & ~0x0300) | ((ushort)value << 8));
    }
    public WrapMode PostWrap
    {
        get => (WrapMode)((Flags >> 12) & 3);
        set => Flags = (ushort)((Flags & ~0x3000) | ((ushort)value << 12));
    }
    public bool IsCompressed => (Flags & CompressedFlag) != 0;
    public float StartFrame { get; set; }
    public float EndFrame { get; set; }
    public float Scale { get; set; }
    public float Offset { get; set; }
    public float Delta { get; set; }
    /// <summary>
    /// ReadKeys sizes Keys as key count times this: a Cubic key takes four values, a Linear key
    /// two, and every other curve type one.
    /// </summary>
    public int ElementsPerKey => CurveType switch
    {
        AnimCurveType.Cubic => 4,
        AnimCurveType.Linear => 2,
        _ => 1
    };
    public uint CompressedHeaderWord { get; set; }
    public float[] Frames { get; set; } = Array.Empty<float>();
    public float[] Keys { get; set; } = Array.Empty<float>();
    public int[] IntKeys { get; set; } = Array.Empty<int>();
    public bool[] BoolKeys { get; set; } = Array.Empty<bool>();
    public byte[] CompressedKeyData { get; set; } = Array.Empty<byte>();
}

public static class CurveData
{
    private const ushort PlainKeysFlag = 0x0080;

    /// <summary>
    /// Frames are 4, 2 or 1 bytes apart depending on type. A count of zero returns an empty array
    /// without checking the type; otherwise an unknown type throws with the offset.
    /// </summary>
    public static float[] ReadFrames(ByteView view, AnimCurveFrameType type, long at, int count)
    {
        var frames = new float[count];
        for (var i = 0; i < count; i++)
            frames[i] = type switch
            {
                AnimCurveFrameType.Single => view.F32(at + (i * 4L)),
                AnimCurveFrameType.Decimal10x5 => unchecked((short)view.U16(at + (i * 2L))) / 32f,
                AnimCurveFrameType.Byte => view.U8(at + i),
                _ => throw new BfresFormatException("Invalid frame type", at)
            };
        return frames;
    }
    public static void ReadKeys(ByteView view, AnimCurve curve, long at, int count)
    {
        // The compressed branch copies CompressedLength bytes verbatim and leaves Keys, IntKeys
        // and BoolKeys as they were.
        if (UsesCompressedData(curve))
        {
            curve.CompressedKeyData = view.Slice(at, CompressedLength(curve, count)).Span.ToArray();
            return;
        }
        var single = curve.KeyType == AnimCurveKeyType.Single;
        if (curve.CurveType == AnimCurveType.StepBool && single)
        {
            // Bools are packed 32 per little-end bit order word: key 33 is bit 1 of the word at at
            // + 4. Here >> binds tighter than &, so the word is shifted before masking with 1.
            curve.BoolKeys = new bool[count];
            for (var i = 0; i < count; i++)
                curve.BoolKeys[i] = (view.U32(at + ((i / 32) * 4L)) >> (i % 32) & 1) !=
                                    0;
        }
        else if (curve.CurveType == AnimCurveType.StepInt && single)
        {
            curve.IntKeys = new int[count];
            for (var i = 0; i < count; i++)
                curve.IntKeys[i] = view.I32(at + (i * 4L));
        }
        else
        {
            // For a Cubic curve with 3 Int16 keys, this reads 12 values at 2 bytes each, 24 bytes
            // in all.
            curve.Keys = new float[count * curve.ElementsPerKey];
            var width = KeyWidth(curve.KeyType);
            for (var i = 0; i < curve.Keys.Length; i++)
                curve.Keys[i] = ReadKey(view, curve.KeyType, at + (i * (long)width));
        }
    }
    /// <summary>
    /// Integer key types are sign-extended to float with no scaling; Scale and Offset are not
    /// applied here.
    /// </summary>
    private static float ReadKey(ByteView view, AnimCurveKeyType type, long at) =>
    type switch
        {
            AnimCurveKeyType.Single => view.F32(at),
            AnimCurveKeyType.Int16 => unchecked((short)view.U16(at)),
            AnimCurveKeyType.SByte => unchecked((sbyte)view.U8(at)),
            _ => throw new BfresFormatException("Invalid key type", at)
        };
    /// <summary>
    /// Mirrors the read in ReadKeys: key i sets bit i % 32 of word i / 32.
    /// </summary>
    private static void WriteBoolWords(ByteBuilder output, AnimCurve curve)
    {
        // One word holds 32 keys, and an empty BoolKeys array still writes one zero word.
        var words = new uint[Math.Max(1, (curve.BoolKeys.Length + 31) / 32)];
        for (var i = 0; i < curve.BoolKeys.Length; i++)
            if (curve.BoolKeys[i])
                words[i / 32] |= 1u << (i % 32);
        foreach (var w in words) output.U32(w);
    }
    /// <summary>
    /// Floats are truncated toward zero before narrowing to Int16 or SByte. A KeyType outside the
    /// three cases writes nothing for each key.
    /// </summary>
    private static void WriteNumbers(ByteBuilder output, AnimCurve curve)
    {
        foreach (var v in curve.Keys)
            switch (curve.KeyType)
            {
                case AnimCurveKeyType.Single: output.F32(v); break;
                case AnimCurveKeyType.Int16: output.U16(unchecked((ushort)(short)v)); break;
                case AnimCurveKeyType.SByte: output.U8(unchecked((byte)(sbyte)v)); break;
            }
    }
    /// <summary>
    /// All three conditions must hold. Setting 0x0080 forces plain keys even when the compressed
    /// flag is on.
    /// </summary>
    public static bool UsesCompressedData(AnimCurve curve) => curve.IsCompressed &&
                                                              (curve.Flags & PlainKeysFlag) == 0 && curve.CurveType is
                                                                  AnimCurveType.Cubic or AnimCurveType.Linear
                                                                  or AnimCurveType.StepFloat or AnimCurveType.StepInt
                                                                  or AnimCurveType.StepBool;
    /// <summary>
    /// Single and any unrecognised key type both count as four bytes.
    /// </summary>
    private static int KeyWidth(AnimCurveKeyType type) => type switch
                                                                  {
                                                                      AnimCurveKeyType.Int16 => 2,
                                                                      AnimCurveKeyType.SByte => 1,
                                                                      _ => 4
                                                                  };
    /// <summary>
    /// For Cubic curves with non-Single keys, an 8-byte prefix precedes two values per key: 5 Int16
    /// keys give 8 + 5·2·2 = 28 bytes. StepBool curves use one bit per key, rounded up to whole
    /// bytes, so 9 keys take 2 bytes.
    /// </summary>
    private static int CompressedLength(AnimCurve curve, int count)
    {
        var width = KeyWidth(curve.KeyType);
        var hasBaseKeys = curve.KeyType != AnimCurveKeyType.Single;
        return curve.CurveType switch
               {
                   AnimCurveType.Cubic => (hasBaseKeys ? 2 * 4 : 0) + (count * 2 * width),
                   AnimCurveType.StepBool => (count + 7) / 8,
                   AnimCurveType.StepInt or AnimCurveType.StepFloat => count * width,
                   _ => count * width
               };
    }

    /// <summary>
    /// Decimal10x5 rounds f·32 to the nearest integer, so 2.49 becomes 79.68 and is stored as 80.
    /// Math.Round sends exact halves to even. Byte frames are truncated, and unlike ReadFrames, the
    /// error here carries no offset.
    /// </summary>
    public static void WriteFrames(ByteBuilder output, AnimCurve curve)
    {
        foreach (var f in curve.Frames)
            switch (curve.FrameType)
            {
                case AnimCurveFrameType.Single: output.F32(f); break;
                case AnimCurveFrameType.Decimal10x5: output.U16(unchecked((ushort)(short)Math.Round(f * 32f))); break;
                case AnimCurveFrameType.Byte: output.U8(unchecked((byte)f)); break;
                default: throw new BfresFormatException("Invalid frame type");
            }
    }

    /// <summary>
    /// Returns whichever array currently carries the key data, as byte[], bool[], int[] or float[],
    /// chosen by the same checks as ReadKeys.
    /// </summary>
    public static object KeyBlock(AnimCurve curve)
    {
        if (UsesCompressedData(curve)) return curve.CompressedKeyData;
        if (curve.CurveType == AnimCurveType.StepBool && curve.KeyType == AnimCurveKeyType.Single) return curve.BoolKeys;
        if (curve.CurveType == AnimCurveType.StepInt && curve.KeyType == AnimCurveKeyType.Single) return curve.IntKeys;
        return curve.Keys;
    }
    /// <summary>
    /// The order of checks matches ReadKeys. Compressed bytes are written verbatim, and StepInt
    /// ints are written as their 32-bit two's-complement patterns.
    /// </summary>
    public static void WriteKeys(ByteBuilder output, AnimCurve curve)
    {
        if (UsesCompressedData(curve))
        {
            output.Bytes(curve.CompressedKeyData);
            return;
        }

        if (curve.CurveType == AnimCurveType.StepBool && curve.KeyType == AnimCurveKeyType.Single)
        {
            WriteBoolWords(output, curve);
            return;
        }

        if (curve.CurveType == AnimCurveType.StepInt && curve.KeyType == AnimCurveKeyType.Single)
        {
            foreach (var v in curve.IntKeys)
                output.U32(unchecked((uint)v));
            return;
        }

        WriteNumbers(output, curve);
    }
}
