// A small working replacement for the outside library BymlSharp, which no registry serves,
// written from its callers: reading and writing binary BYML files.
using System.Text;

namespace BymlSharp;

/// <summary>
/// A binary BYML file: a root node, plus the version and byte order (big-endian <c>BY</c> or
/// little-endian <c>YB</c>) that <see cref="Write"/> uses.
/// </summary>
public sealed class BymlFile(Byml root, int version = 7, bool bigEndian = false)
{
    /// <summary>The root node: a map or an array (a Null node when the file has no root).</summary>
    public Byml Root { get; set; } = root;

    /// <summary>Reads a file of version 2 to 7, little-endian (<c>YB</c>) or big-endian (<c>BY</c>).</summary>
    /// <exception cref="InvalidDataException">The data is no such file, or is cut short.</exception>
    public static BymlFile FromBinary(byte[] data)
    {
        bool bigEndian = data.Length >= 16 && data[0] == 'B' && data[1] == 'Y';
        if (data.Length < 16 || !bigEndian && !(data[0] == 'Y' && data[1] == 'B'))
            throw new InvalidDataException("Not a BYML file.");
        var reader = new Reader(data, bigEndian);
        int version = (int)reader.U(2, 2);
        if (version is < 2 or > 7)
            throw new InvalidDataException($"BYML version {version} is not supported.");
        reader.Keys = reader.Table((int)reader.U(4, 4));
        reader.Strings = reader.Table((int)reader.U(8, 4));
        uint root = (uint)reader.U(12, 4);
        Byml node = root == 0 ? new Byml(BymlType.Null) : reader.Node((BymlType)reader.U(root, 1), root);
        return new BymlFile(node, version, bigEndian);
    }

    /// <summary>The file's bytes, in the version and byte order it was read or made with.</summary>
    public byte[] Write()
    {
        var keys = new SortedSet<string>(Byml.KeyOrder);
        var strings = new SortedSet<string>(Byml.KeyOrder);
        Collect(Root, keys, strings);
        var w = new Writer(bigEndian, [.. keys], [.. strings]);
        // "BY" big-endian and "YB" little-endian are the same 16-bit number. The table and root
        // offsets after the version are filled in below; 0 means none.
        w.Add(0x4259, 2);
        w.Add((ulong)version, 2);
        w.Add(0, 8);
        w.Add(0, 4);
        if (keys.Count > 0) w.Put(4, w.Table(w.Keys));
        if (strings.Count > 0) w.Put(8, w.Table(w.Strings));
        if (Root.IsMap || Root.IsArray) w.Put(12, w.Value(Root));
        w.Align(4);
        return [.. w.Bytes];
    }

    static void Collect(Byml node, SortedSet<string> keys, SortedSet<string> strings)
    {
        if (node.AsString() is { } text) strings.Add(text);
        foreach ((string key, Byml value) in node.AsMap ?? new Dictionary<string, Byml>())
        {
            keys.Add(key);
            Collect(value, keys, strings);
        }
        if (node.IsArray) foreach (Byml item in node.AsArray) Collect(item, keys, strings);
    }

    /// <summary>Reads numbers in the file's byte order, and the nodes they point at.</summary>
    sealed class Reader(byte[] data, bool bigEndian)
    {
        public string[] Keys = [], Strings = [];

        /// <summary>An unsigned number of <paramref name="size"/> bytes at <paramref name="at"/>.</summary>
        public ulong U(long at, int size)
        {
            if (at < 0 || at + size > data.Length)
                throw new InvalidDataException($"The BYML data ends before offset 0x{at:x}.");
            ulong value = 0;
            for (int i = 0; i < size; i++)
                value |= (ulong)data[at + i] << 8 * (bigEndian ? size - 1 - i : i);
            return value;
        }

        /// <summary>A string table's strings; none at offset 0, which means no table.</summary>
        public string[] Table(int at)
        {
            if (at == 0) return [];
            if (U(at, 1) != (ulong)BymlType.StringTable)
                throw new InvalidDataException($"No BYML string table at 0x{at:x}.");
            var table = new string[U(at + 1, 3)];
            for (int i = 0; i < table.Length; i++)
            {
                int start = at + (int)U(at + 4 + 4 * i, 4);
                int end = Array.IndexOf(data, (byte)0, Math.Min(start, data.Length));
                if (end < 0) throw new InvalidDataException("A BYML string has no end.");
                table[i] = Encoding.UTF8.GetString(data, start, end - start);
            }
            return table;
        }

        /// <summary>The node of <paramref name="type"/> whose value word is <paramref name="value"/>.</summary>
        public Byml Node(BymlType type, uint value)
        {
            switch (type)
            {
                case BymlType.String: return Byml.From(value < Strings.Length ? Strings[value] : throw Past("string", value));
                case BymlType.Binary: return Byml.From(Slice(value + 4, U(value, 4)));
                case BymlType.BinaryV2: return Byml.From(Slice(value + 8, U(value, 4)), (int)U(value + 4, 4));
                case BymlType.Array:
                {
                    int count = (int)U(value + 1, 3);
                    // The type bytes are padded to 4, then the value words follow.
                    long values = value + 4 + (count + 3) / 4 * 4;
                    var items = new List<Byml>(count);
                    for (int i = 0; i < count; i++)
                        items.Add(Node((BymlType)U(value + 4 + i, 1), (uint)U(values + 4 * i, 4)));
                    return new(BymlType.Array, 0, items);
                }
                case BymlType.Map:
                {
                    var map = new SortedDictionary<string, Byml>(Byml.KeyOrder);
                    for (long i = 0, count = (long)U(value + 1, 3); i < count; i++)
                    {
                        long entry = value + 4 + 8 * i;
                        uint key = (uint)U(entry, 3);
                        map[key < Keys.Length ? Keys[key] : throw Past("key", key)] = Node((BymlType)U(entry + 3, 1), (uint)U(entry + 4, 4));
                    }
                    return new(BymlType.Map, 0, map);
                }
                // Any non-zero word is true; kept as 1 so that YAML gives back the same node.
                case BymlType.Bool: return new(type, value != 0 ? 1u : 0u);
                case BymlType.Int or BymlType.Float or BymlType.UInt or BymlType.Null: return new(type, value);
                // These don't fit a value word, so it holds their offset.
                case BymlType.Int64 or BymlType.UInt64 or BymlType.Double: return new(type, U(value, 8));
                default: throw new InvalidDataException($"BYML node type 0x{(byte)type:X2} is not supported.");
            }
        }

        static InvalidDataException Past(string what, uint index) => new($"BYML {what} {index} is past its table.");

        byte[] Slice(long at, ulong size)
        {
            if (at + (long)size > data.Length) throw new InvalidDataException("BYML binary data is cut short.");
            return data.AsSpan((int)at, (int)size).ToArray();
        }
    }

    /// <summary>
    /// Lays out a file: header, key table, string table, then each container followed at once by
    /// what its entries point at, depth first. The layout depends only on the tree, so a file
    /// read back writes the very same bytes.
    /// </summary>
    sealed class Writer(bool bigEndian, List<string> keys, List<string> strings)
    {
        public readonly List<byte> Bytes = [];
        public readonly List<string> Keys = keys, Strings = strings;

        int Pos => Bytes.Count;

        public void Add(ulong value, int size)
        {
            for (int i = 0; i < size; i++)
                Bytes.Add((byte)(value >> 8 * (bigEndian ? size - 1 - i : i)));
        }

        /// <summary>Fills in a 4-byte word written before.</summary>
        public void Put(int at, ulong value)
        {
            for (int i = 0; i < 4; i++)
                Bytes[at + i] = (byte)(value >> 8 * (bigEndian ? 3 - i : i));
        }

        public void Align(int boundary)
        {
            while (Pos % boundary != 0) Bytes.Add(0);
        }

        /// <summary>Writes a string table and returns its offset.</summary>
        public ulong Table(List<string> strings)
        {
            int at = Pos;
            byte[][] encoded = [.. strings.Select(Encoding.UTF8.GetBytes)];
            Add((ulong)BymlType.StringTable, 1);
            Add((ulong)encoded.Length, 3);
            // Offsets from the table's start: one per string, then one past the last.
            ulong offset = 4 + 4 * ((ulong)encoded.Length + 1);
            foreach (byte[] s in encoded)
            {
                Add(offset, 4);
                offset += (ulong)s.Length + 1;
            }
            Add(offset, 4);
            foreach (byte[] s in encoded)
            {
                Bytes.AddRange(s);
                Bytes.Add(0);
            }
            Align(4);
            return (ulong)at;
        }

        /// <summary>
        /// A node's value word: the value itself, a string index, or the offset of what is
        /// written for it here.
        /// </summary>
        public ulong Value(Byml node)
        {
            int at;
            switch (node.Type)
            {
                case BymlType.String:
                    return (ulong)Strings.BinarySearch(node.AsString()!, Byml.KeyOrder);
                case BymlType.Int64 or BymlType.UInt64 or BymlType.Double:
                    Align(8);
                    at = Pos;
                    Add(node.Bits, 8);
                    return (ulong)at;
                case BymlType.Binary or BymlType.BinaryV2:
                    Align(4);
                    bool v2 = node.Type == BymlType.BinaryV2;
                    // Padding goes before the header, so the data right after it is aligned.
                    while (v2 && (Pos + 8) % Math.Max(node.BinaryAlignment, 1) != 0) Add(0, 4);
                    at = Pos;
                    Add((ulong)node.Binary.Length, 4);
                    if (v2) Add((ulong)node.BinaryAlignment, 4);
                    Bytes.AddRange(node.Binary);
                    return (ulong)at;
                case BymlType.Array or BymlType.Map:
                    break;
                default:
                    return node.Bits & 0xFFFFFFFF;
            }
            Align(4);
            at = Pos;
            Add((ulong)node.Type, 1);
            Add((ulong)node.Count, 3);
            // The value words are filled in after the nodes they point at are written.
            var slots = new List<(int Slot, Byml Node)>();
            if (node.AsMap is { } map)
            {
                foreach ((string key, Byml value) in map)
                {
                    Add((ulong)Keys.BinarySearch(key, Byml.KeyOrder), 3);
                    Add((ulong)value.Type, 1);
                    slots.Add((Pos, value));
                    Add(0, 4);
                }
            }
            else
            {
                foreach (Byml item in node.AsArray) Add((ulong)item.Type, 1);
                Align(4);
                foreach (Byml item in node.AsArray)
                {
                    slots.Add((Pos, item));
                    Add(0, 4);
                }
            }
            foreach ((int slot, Byml value) in slots) Put(slot, Value(value));
            return (ulong)at;
        }
    }
}
