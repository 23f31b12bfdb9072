// A small working replacement for the outside library BymlSharp, which no registry serves,
// written from its callers: the BYML node types and the node itself.
namespace BymlSharp;

/// <summary>The type codes BYML gives its nodes.</summary>
public enum BymlType : byte
{
    String = 0xA0,
    Binary = 0xA1,
    /// <summary>Binary data whose start is aligned to a stated boundary.</summary>
    BinaryV2 = 0xA2,
    Array = 0xC0,
    Map = 0xC1,
    /// <summary>Only used inside a file, for its key and string tables.</summary>
    StringTable = 0xC2,
    Bool = 0xD0,
    Int = 0xD1,
    Float = 0xD2,
    UInt = 0xD3,
    Int64 = 0xD4,
    UInt64 = 0xD5,
    Double = 0xD6,
    Null = 0xFF,
}

/// <summary>One BYML node: a map, an array or a value.</summary>
public sealed partial class Byml
{
    // Numbers and bools keep their raw bits (Int as its 32 bits), so no round trip can change a
    // float's bits. A BinaryV2 node keeps its alignment here.
    readonly ulong _bits;
    // The string, byte[], List<Byml> or SortedDictionary<string, Byml> of the other types.
    readonly object? _value;

    internal Byml(BymlType type, ulong bits = 0, object? value = null)
    {
        Type = type;
        _bits = bits;
        _value = value;
    }

    /// <summary>
    /// The order of keys and strings in a file: by their UTF-8 bytes, which is code point
    /// order. A plain ordinal compare differs only for surrogates, which stand for code points
    /// above U+FFFF and so sort after U+E000 to U+FFFF.
    /// </summary>
    internal static readonly Comparer<string> KeyOrder = Comparer<string>.Create((a, b) =>
    {
        for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            if (a[i] != b[i]) return Rank(a[i]) - Rank(b[i]);
        }
        return a.Length - b.Length;
    });

    static int Rank(char c) => c is >= '\uD800' and <= '\uDFFF' ? c + 0x2000 : c >= '\uE000' ? c - 0x800 : c;

    /// <summary>The node's type.</summary>
    public BymlType Type { get; }

    /// <summary>Whether the node is a map.</summary>
    public bool IsMap => Type == BymlType.Map;

    /// <summary>Whether the node is an array.</summary>
    public bool IsArray => Type == BymlType.Array;

    /// <summary>The number of entries of a map or items of an array; 0 for other nodes.</summary>
    public int Count => (_value as SortedDictionary<string, Byml>)?.Count ?? (_value as List<Byml>)?.Count ?? 0;

    /// <summary>A map's value for <paramref name="key"/>; null when absent or not a map.</summary>
    public Byml? this[string key] => AsMap?.TryGetValue(key, out Byml? value) == true ? value : null;

    /// <summary>An array's item.</summary>
    public Byml this[int index] => AsArray[index];

    /// <summary>A map's entries, kept in key order; null when the node is not a map.</summary>
    public IDictionary<string, Byml>? AsMap => _value as SortedDictionary<string, Byml>;

    /// <summary>An array's items, which can be changed in place.</summary>
    public List<Byml> AsArray => _value as List<Byml>
        ?? throw new InvalidOperationException($"A {Type} node is not an array.");

    /// <summary>The text of a string node; null for other nodes.</summary>
    public string? AsString() => _value as string;

    /// <summary>The value of any integer or floating-point node; null for other nodes.</summary>
    public double? AsNumber() => Type switch
    {
        BymlType.Int => (int)_bits,
        BymlType.UInt => (uint)_bits,
        BymlType.Int64 => (long)_bits,
        BymlType.UInt64 => _bits,
        BymlType.Float => BitConverter.UInt32BitsToSingle((uint)_bits),
        BymlType.Double => BitConverter.UInt64BitsToDouble(_bits),
        _ => null,
    };

    /// <summary>The value of a UInt64 node.</summary>
    public ulong UInt64 => Type == BymlType.UInt64 ? _bits
        : throw new InvalidOperationException($"A {Type} node is not a UInt64.");

    /// <summary>The data of a Binary or BinaryV2 node.</summary>
    public byte[] Binary => _value as byte[]
        ?? throw new InvalidOperationException($"A {Type} node is not binary.");

    /// <summary>The alignment of a BinaryV2 node's data; 0 for other nodes.</summary>
    public int BinaryAlignment => Type == BymlType.BinaryV2 ? (int)_bits : 0;

    /// <summary>The raw bits of a number or bool, as a file stores them.</summary>
    internal ulong Bits => _bits;

    /// <summary>A map of the given entries; they are copied and kept in key order.</summary>
    public static Byml Map(Dictionary<string, Byml> entries) => new(BymlType.Map, 0, Sorted(entries));

    internal static SortedDictionary<string, Byml> Sorted(IDictionary<string, Byml> entries) =>
        new(entries, KeyOrder);

    /// <summary>A UInt64 node.</summary>
    public static Byml From(ulong value) => new(BymlType.UInt64, value);

    /// <summary>A string node.</summary>
    public static Byml From(string value) => new(BymlType.String, 0, value);

    /// <summary>A Binary node.</summary>
    public static Byml From(byte[] data) => new(BymlType.Binary, 0, data);

    /// <summary>A BinaryV2 node, whose data a file aligns to <paramref name="alignment"/>.</summary>
    public static Byml From(byte[] data, int alignment) => new(BymlType.BinaryV2, (ulong)alignment, data);
}
