using System.Text;
using BfresSharp.Binary;

namespace BfresSharp.Switch.IO;

/// <summary>
/// <para>
/// Offset bookkeeping for the Switch writer. Every pointer word the writer reserves is recorded as a
/// pointer position — the relocation table's word list is literally that set, and words written
/// unlisted are not recorded.
/// </para>
/// <para>
/// Strings are deferred: the pool is laid out once every string referenced anywhere is known,
/// the empty sentinel first. <see cref="WriteStringPool" /> is the single string-pool layout impl.
/// </para>
/// </summary>
public sealed class SwitchWriter
{
    /// <summary>
    /// Every slot recorded here ends up in the relocation table; the order follows when each slot
    /// was added.
    /// </summary>
    private readonly List<long> _pointers = [];
    /// <summary>
    /// Each distinct string maps to every slot that must point at it, so the pool holds each string
    /// once.
    /// </summary>
    private readonly Dictionary<string, List<long>> _strings = new(StringComparer.Ordinal);

    public SwitchWriter(SwitchProfile profile)
    {
        Profile = profile;
        // The file is little-endian, matching the reader.
        Out = new ByteBuilder(ByteOrder.Little, 65536);
        BlockPositions = [];
        SharedDicts = new Dictionary<string, int>(StringComparer.Ordinal);
        PoolSlots = [];
    }

    public SwitchProfile Profile { get; }
    public ByteBuilder Out { get; }
    public int Position => Out.Length;

    public IReadOnlyList<long> Pointers => _pointers;

    /// <summary>Query surface only — registration goes through the pointer methods.</summary>
    public IReadOnlyDictionary<string, List<long>> Strings => _strings;

    /// <summary>
    /// <para>
    /// Positions of the buffer-section blocks, in creation order.
    /// </para>
    /// </summary>
    public List<int> BlockPositions { get; }

    /// <summary>Positions of the dictionaries written so far, by their joined keys, for sharing.</summary>
    public Dictionary<string, int> SharedDicts { get; }

    public void Block()
    {
        // A block header is a 4-byte zero then an 8-byte zero; only its start position is
        // recorded.
        BlockPositions.Add(Position);
        Out.U32(0);
        Out.U64(0);
    }

    /// <summary>
    /// Aligns to <paramref name="alignment" /> — a <b>no-op</b> if already aligned.
    /// </summary>
    public SwitchWriter Align(int alignment = 8)
    {
        Out.Align(alignment);
        return this;
    }

    /// <summary>Reserves a pointer and records it; reads back zero until resolved.</summary>
    public int Pointer()
    {
        int position = Position;
        _pointers.Add(position);
        Out.U64(0);
        return position;
    }

    /// <summary>Registers an already-reserved slot as an offset-list entry.</summary>
    public void ListPointerAt(int slot) => _pointers.Add(slot);

    /// <summary>Registers an already-reserved slot as a pointer to a pool string.</summary>
    public void StringPointerAt(int slot, string value)
    {
        _pointers.Add(slot);
        QueueString(slot, value);
    }

    /// <summary>
    /// Reserves a resolved pointer to an absolute byte position — another section, or EOF.
    /// </summary>
    public int Pointer(long target)
    {
        int slot = Pointer();
        // The target is written now, but the slot is still listed so it is relocated like the
        // others.
        Out.SetU64(slot, (ulong)target);
        return slot;
    }

    /// <summary>Resolves a slot to the current position.</summary>
    public void Resolve(int slot) => Out.SetU64(slot, (ulong)Position);

    /// <summary>Resolves a slot to an absolute position recorded elsewhere.</summary>
    public void ResolveTo(int slot, long target) => Out.SetU64(slot, (ulong)target);

    /// <summary>
    /// Slots the memory-pool patcher must resolve.
    /// </summary>
    public List<int> PoolSlots { get; }

    /// <summary>Reserves a pointer the memory pool must resolve.</summary>
    public int PoolPointer()
    {
        int slot = Pointer();
        PoolSlots.Add(slot);
        return slot;
    }

    /// <summary>
    /// Writes a 64-bit word without recording it, so it never appears in the relocation table.
    /// </summary>
    public int Unlisted(ulong value = 0)
    {
        int position = Position;
        Out.U64(value);
        return position;
    }

    /// <summary>
    /// A pointer that may name either a string or a 64-bit key — the key is written unlisted.
    /// </summary>
    public int NamePointer(string name, ulong hash) => hash == 0 ? StringPointer(name) : Unlisted(hash);

    /// <summary>
    /// Reserves a pointer to a length-prefixed pool string. A null <paramref name="value" />
    /// leaves the slot zero.
    /// </summary>
    public int StringPointer(string value)
    {
        int slot = Pointer();
        if (value != null)
        {
            QueueString(slot, value);
        }

        return slot;
    }

    /// <summary>Queues a string for the pool without reserving a pointer slot for it.</summary>
    public void QueueString(int slot, string value)
    {
        // Ordinal comparison keeps strings that differ only by culture or case as separate pool
        // entries.
        if (!_strings.TryGetValue(value, out List<long> slots))
        {
            _strings[value] = slots = [];
        }

        slots.Add(slot);
    }

    /// <summary>
    /// Lays out the pool — the sentinel first, then the names in the given order — and
    /// returns each name's position.
    /// </summary>
    public Dictionary<string, int> WriteStringPool(IReadOnlyList<string> preferredOrder)
    {
        // The empty string is always placed, even when no slot refers to it.
        QueueSentinel();
        var positions = new Dictionary<string, int>(_strings.Count, StringComparer.Ordinal);
        foreach ((string text, List<long> slots) in InPoolOrder(preferredOrder))
        {
            // Each entry starts on an even offset, which matches the reader's two-byte stepping.
            Align(2);
            positions[text] = Position;
            foreach (long slot in slots)
            {
                // Every waiting slot is patched to the entry's length prefix, not to its text.
                Out.SetU64((int)slot, (ulong)Position);
            }

            int length = Encoding.UTF8.GetByteCount(text);
            Out.U16((ushort)length);
            Encoding.UTF8.GetBytes(text.AsSpan(), Out.Claim(length));
            // The zero terminator is written but not counted in the length.
            Out.U8(0);
        }

        Align(2);
        return positions;
    }

    private IEnumerable<KeyValuePair<string, List<long>>> InPoolOrder(IReadOnlyList<string> preferredOrder)
    {
        // Marking the empty string as seen stops a preferred order that lists it from writing it
        // twice.
        var seen = new HashSet<string>(StringComparer.Ordinal) { "" };
        yield return new KeyValuePair<string, List<long>>("", _strings[""]);
        foreach (string text in preferredOrder)
        {
            if (_strings.TryGetValue(text, out List<long> slots) && seen.Add(text))
            {
                yield return new KeyValuePair<string, List<long>>(text, slots);
            }
        }

        // Strings missing from the preferred order follow in ordinal order, so output does not
        // depend on insertion order.
        string[] remaining = _strings.Keys.Where(text => !seen.Contains(text)).ToArray();
        Array.Sort(remaining, StringComparer.Ordinal);
        foreach (string text in remaining)
        {
            yield return new KeyValuePair<string, List<long>>(text, _strings[text]);
        }
    }

    private void QueueSentinel()
    {
        if (!_strings.ContainsKey(""))
        {
            _strings[""] = [];
        }
    }
}
