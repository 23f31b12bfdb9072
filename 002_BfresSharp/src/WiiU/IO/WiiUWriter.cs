using System.Text;
using BfresSharp.Binary;
using BfresSharp.Model;

namespace BfresSharp.WiiU.IO;

/// <summary>
/// Big-endian writer for WiiU files. Records are registered when they are referenced and written where the
/// caller places them; a record referenced twice is stored once. Names and data blocks are pooled and their
/// references resolved at <see cref="Finish"/>.
/// </summary>
public sealed class WiiUWriter
{
    /// <summary>
    /// Keyed by reference identity, so two equal but distinct objects are written twice and the
    /// same object is written once.
    /// </summary>
    readonly Dictionary<object, Entry> _entries = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Lists and dictionaries map to the entries they are stored as, found again by reference when
    /// placed.
    /// </summary>
    readonly Dictionary<object, List<Entry>> _groups = new(ReferenceEqualityComparer.Instance);
    readonly WiiUNamePool _names = new();
    readonly WiiUDataBlocks _blocks = new();

    public WiiUWriter(uint version, int alignment)
    {
        Out = new ByteBuilder(ByteOrder.Big, 65536);
        Version = version;
        Alignment = alignment;
    }

    public ByteBuilder Out { get; }
    public uint Version { get; }

    /// <summary>The alignment given at construction.</summary>
    public int Alignment { get; }

    /// <summary>The layout index of the record being written, set before each placed record goes out.</summary>
    public int Index { get; private set; }

    /// <summary>What the name pool returned when it was written at <see cref="Finish"/>.</summary>
    public (int Start, int Size) Pool { get; private set; }

    /// <summary>True when this block is at least the given version (see <see cref="Version"/>).</summary>
    public bool AtLeast(uint raw) => Version >= raw;

    /// <summary>A child's data, pointed at here and placed where <see cref="Place"/> finds it. null writes the
    /// empty reference.</summary>
    public void Item<T>(T? data, int index, Action<T, int> write) where T : class
    {
        if (data is null)
        {
            Out.U32(0);
            return;
        }

        // The write callback reads Index at placement time, so it sees the index of the record
        // being placed rather than the one passed here.
        Point(Register(data, index, () => write(data, Index)));
    }

    /// <summary>Children stored back to back against one reference. Empty writes the empty reference — unless
    /// the caller still wants a reference for them.</summary>
    public void List<T>(IReadOnlyList<T> list, Action<T, int> write, bool pointWhenEmpty = false) where T : class =>
        Group(list, pointWhenEmpty, (element, index) => Register(element, index, () => write(element, Index)));

    /// <summary>Records with no identity of their own, stored back to back against one reference.</summary>
    public void Records<T>(IReadOnlyList<T> list, Action<T, int> write, bool pointWhenEmpty = false) =>
        Group(list, pointWhenEmpty, (element, index) => new Entry(index, () => write(element, Index)));

    /// <summary>Data with no identity of its own: a fresh key, returned so the caller can place it.</summary>
    public object Array(Action write)
    {
        // A fresh object can never collide with another key, so each call registers new data; the
        // caller must keep the returned key to place it.
        var data = new object();
        Point(Register(data, -1, write));
        return data;
    }

    /// <summary>A dictionary of records: its node block is stored once against one reference, and each value is
    /// registered under its index. Empty writes the empty reference.</summary>
    public void Dict<T>(ResDict<T> dict, Action<T, int> write) where T : class
    {
        if (dict.Count == 0)
        {
            Out.U32(0);
            return;
        }

        // A dictionary already seen reuses its node block, so every reference points at one copy.
        if (!_groups.ContainsKey(dict))
        {
            var entries = new Entry[dict.Count];
            for (var i = 0; i < dict.Count; i++)
            {
                var value = dict.Values[i];
                // Values are registered under their position, and a value registered earlier keeps
                // its first entry and index.
                entries[i] = Register(value, i, () => write(value, Index));
            }

            // The node block is the group's only entry, so placing the dictionary places the
            // nodes, not the values.
            _groups[dict] = [new Entry(-1, () => WriteDict(dict, index => Point(entries[index])))];
        }

        Point(_groups[dict][0]);
    }

    /// <summary>A dictionary whose values are names. Empty writes the empty reference.</summary>
    public void NameDict(ResDict<string> dict)
    {
        if (dict.Count == 0)
        {
            Out.U32(0);
            return;
        }

        if (!_groups.ContainsKey(dict))
            _groups[dict] = [new Entry(-1, () => WriteDict(dict, index => Name(dict.Values[index])))];

        Point(_groups[dict][0]);
    }

    /// <summary>Data keyed by the given object, written once however often it is referenced. null writes the
    /// empty reference; an empty array is refused, having no identity of its own.</summary>
    public void Custom(object? data, Action write)
    {
        // Empty arrays are refused because distinct empty arrays may be one shared instance, and
        // keying by reference would merge unrelated data.
        if (data is System.Array { Length: 0 })
            throw new ArgumentException("An empty array has no identity of its own to register; pass null, or use Array.", nameof(data));

        if (data is null)
        {
            Out.U32(0);
            return;
        }

        Point(Register(data, -1, write));
    }

    /// <summary>A name, added to the name pool and resolved at <see cref="Finish"/>; null writes the empty
    /// reference.</summary>
    public void Name(string? text, Encoding? encoding = null)
    {
        if (text is not null)
            _names.Add(text, encoding ?? Encoding.UTF8, Out.Length);

        Out.U32(0);
    }

    /// <summary>A data array placed by its layout rather than where the record sits. The reference points at the
    /// data wherever it lands, resolved at <see cref="Finish"/>. Null writes the empty reference.</summary>
    public void Block(ReadOnlyMemory<byte>? bytes, Layout layout)
    {
        if (bytes is { } data)
            _blocks.Add(BlockKey.Of(data), data, layout, Out.Length);

        Out.U32(0);
    }

    /// <summary>Writes here the data registered under each key — the keys must be the same objects handed to
    /// <see cref="Item{T}"/>, lists or dictionaries earlier. Placed data and unknown keys are skipped.</summary>
    public void Place(params object?[] keys)
    {
        foreach (var key in keys)
            if (key is not null)
            {
                // Groups are looked up first, so a list or dictionary also registered as a single
                // entry is placed as its group.
                if (_groups.TryGetValue(key, out var group))
                    group.ForEach(Write);
                else if (_entries.TryGetValue(key, out var entry))
                    Write(entry);
            }
    }

    /// <summary>Places the values of a dictionary.</summary>
    public void PlaceValues<T>(ResDict<T> dict) where T : class
    {
        foreach (var value in dict.Values)
            Place(value);
    }

    /// <summary>Places a dictionary's node block, then its values.</summary>
    public void PlaceAll<T>(ResDict<T> dict) where T : class
    {
        Place(dict);
        PlaceValues(dict);
    }

    /// <summary>Fails on anything referenced but never placed, then writes the name pool and the data
    /// blocks.</summary>
    public void Finish()
    {
        // An entry with no references is not an error even when unplaced, since nothing would
        // point at a missing position.
        if (_entries.Values.Any(Unplaced) || _groups.Values.Any(group => group.Any(Unplaced)))
            throw new InvalidOperationException("A record was referenced but never placed");

        // Names and blocks go after every record, so all their references are already recorded.
        Pool = _names.Write(Out);
        _blocks.Write(Out);
    }

    /// <summary>A relative reference to an entry: resolved now if it is placed, otherwise recorded for when it
    /// is.</summary>
    void Point(Entry entry)
    {
        if (entry.Target >= 0)
            Out.U32((uint)(entry.Target - Out.Length));
        else
        {
            // The field is left zero and patched by Resolve once the record is placed.
            entry.AddField(Out.Length);
            Out.U32(0);
        }
    }

    /// <summary>
    /// Registered but never referenced entries do not count as unplaced.
    /// </summary>
    static bool Unplaced(Entry entry) => entry.Target < 0 && entry.HasFields;

    /// <summary>A list is stored once however many records reference it; every reference is recorded against its
    /// first element, so the block can be placed as a whole.</summary>
    void Group<T>(IReadOnlyList<T> list, bool pointWhenEmpty, Func<T, int, Entry> make)
    {
        if (list.Count == 0 && !pointWhenEmpty)
        {
            Out.U32(0);
            return;
        }

        if (!_groups.TryGetValue(list, out var group))
        {
            group = [];
            for (var i = 0; i < list.Count; i++)
                group.Add(make(list[i], i));

            if (list.Count == 0)
                group.Add(new Entry(0, () => { }));

            _groups[list] = group;
        }

        // Every reference to the list points at its first element, where the block starts.
        Point(group[0]);
    }

    /// <summary>The first registration of an object wins; a later one gets the same entry.</summary>
    Entry Register(object data, int index, Action write)
    {
        if (_entries.TryGetValue(data, out var existing))
            return existing;

        var entry = new Entry(index, write);
        _entries[data] = entry;
        return entry;
    }

    /// <summary>Aligns to four bytes, notes the record's position and index, resolves the references waiting on
    /// it, then writes its fields.</summary>
    void Write(Entry entry)
    {
        if (entry.Target >= 0)
            return; // already placed — reachable twice when a caller passes the same value under two keys

        // Aligning before noting the target makes the record's position, and so every offset to
        // it, a multiple of four.
        Out.Align(4);
        entry.Target = Out.Length;
        // Waiting references are patched before the fields, so a record that points at itself
        // resolves right away.
        entry.Resolve(Out);
        // Index is set just before the fields so the write callback can read it.
        Index = entry.Index;
        entry.Write();
    }

    /// <summary>A dictionary block: its size and count, then per node the reference, the left and right indices,
    /// the name and — entry zero aside, which has none — the value the caller writes.</summary>
    void WriteDict<T>(ResDict<T> dict, Action<int> value)
    {
        var nodes = WiiUDictCodec.Nodes(dict.Keys);

        // The size counts the 8-byte header plus 16 bytes per node, the root included; e.g. 3
        // entries give 4 nodes and 72 bytes.
        Out.U32((uint)(8 + nodes.Count * 16)).U32((uint)dict.Count);
        for (var i = 0; i < nodes.Count; i++)
        {
            Out.U32(nodes[i].Reference).U16(nodes[i].Left).U16(nodes[i].Right);
            // Node i holds key i-1 because node zero is the root, which has no name.
            Name(i == 0 ? null : dict.Keys[i - 1]);
            if (i == 0)
                Out.U32(0);
            else
                value(i - 1);
        }
    }
}
