/*
 * Deduplicates names by ordinal text, keeps every field that refers to each name, and writes them
 * as one 4-byte-aligned pool in sorted order. Each field gets the distance from itself to the
 * first byte of the name's text, past its 32-bit length prefix.
 */
using System.Text;

namespace BfresSharp.WiiU.IO;

/// <summary>Every name in the file, emitted once and referenced from each use, in sorted order.</summary>
internal sealed class WiiUNamePool
{
    /// <remarks>Empty names sort last.</remarks>
    private static readonly Comparison<string> Order = Compare;

    private static int Compare(string x, string y)
    {
        if (ReferenceEquals(x, y) || string.IsNullOrEmpty(x) && string.IsNullOrEmpty(y))
        {
            return 0;
        }
        if (string.IsNullOrEmpty(x))
        {
            return 1;
        }
        if (string.IsNullOrEmpty(y))
        {
            return -1;
        }
        return string.CompareOrdinal(x, y);
    }

    private sealed class Entry(Encoding encoding)
    {
        public List<int> Fields { get; } = [];
        public Encoding Encoding { get; } = encoding;
    }

    private readonly Dictionary<string, Entry> _names = new(StringComparer.Ordinal);

    public void Add(string text, Encoding encoding, int field)
    {
        // The first Add of a name fixes its encoding; later Adds with another encoding only add
        // fields.
        if (!_names.TryGetValue(text, out var entry))
        {
            _names[text] = entry = new Entry(encoding);
        }
        entry.Fields.Add(field);
    }

    /// <returns>The pool's start and size in bytes.</returns>
    public (int Start, int Size) Write(Binary.ByteBuilder o)
    {
        o.Align(4);
        var start = o.Length;

        var names = _names.Keys.ToArray();
        Array.Sort(names, Order);
        foreach (var name in names)
        {
            var entry = _names[name];
            var length = entry.Encoding.GetByteCount(name);

            o.U32((uint)length);
            foreach (var field in entry.Fields)
            {
                // Patched after the length word is written, so a field at 0x20 whose text begins
                // at 0x104 stores 0xE4.
                o.SetU32(field, (uint)(o.Length - field));
            }
            entry.Encoding.GetBytes(name.AsSpan(), o.Claim(length));
            // The terminator is as wide as the encoding's null character: "abc" in UTF-8 takes 4 +
            // 3 + 1 = 8 bytes, which is already aligned.
            o.Zeros(entry.Encoding.GetByteCount("\0"))
             .Align(4);
        }

        return (start, o.Length - start);
    }
}
