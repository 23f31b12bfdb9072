using System.Text;
using BfresSharp.Binary;
using BfresSharp.Dictionaries;
using BfresSharp.Errors;
using BfresSharp.Model;

namespace BfresSharp.WiiU.IO;

/// <summary>Big-endian reader for WiiU files at a given version. Offsets are relative to where they are stored,
/// and 0 stands for none.</summary>
public sealed class WiiUReader
{
    /// <summary>
    /// Each dictionary node is 16 bytes: a 32-bit reference, left and right 16-bit indices, a name
    /// offset at +8 and a value offset at +12.
    /// </summary>
    private const int NodeSize = 16;

    public WiiUReader(ByteView view, uint version)
    {
        // Reads always go big-endian here, whatever order the given view carries.
        View = view.WithOrder(ByteOrder.Big);
        Version = version;
    }

    public ByteView View { get; }
    public uint Version { get; }

    /// <summary>True when this block is at least the given version (see <see cref="Version"/>).</summary>
    public bool AtLeast(uint raw) => Version >= raw;

    public long Offset(long at)
    {
        // The offset is signed and counted from the field itself, so a record can point backwards;
        // e.g. -16 stored at 100 resolves to 84.
        var raw = View.I32(at);
        if (raw == 0)
            return 0;

        var target = at + raw;
        // A target equal to the length is allowed, so an empty block at the very end still
        // resolves.
        if (target < 0 || target > View.Length)
            throw new BfresFormatException($"Offset {raw} points outside the {View.Length}-byte file", at);

        return target;
    }

    /// <summary>
    /// Unlike Offset, the result is not checked against the file, so it can fall outside it.
    /// </summary>
    public long LooseOffset(long at)
    {
        var raw = View.I32(at);
        return raw == 0 ? 0 : at + raw;
    }

    /// <summary>The string behind a relative offset, null for none. It is read by the length stored just
    /// before it.</summary>
    public string? String(long offsetAt, Encoding? encoding = null)
    {
        var target = Offset(offsetAt);
        return target == 0 ? null : StringAtTarget(target, encoding);
    }

    /// <summary>The string behind a relative offset, read up to its terminator — one code unit of the encoding
    /// wide. Empty for none.</summary>
    public string TerminatedString(long offsetAt, Encoding? encoding = null)
    {
        var target = Offset(offsetAt);
        if (target == 0)
            return "";

        // A terminator is one code unit wide: one byte for UTF-8 or no encoding, two for
        // BigEndianUnicode, so the scan steps by whole units.
        var unit = encoding?.GetByteCount("\0") ?? 1;
        var end = target;
        // Stops at the first all-zero unit or at the end of the file, so an unterminated string
        // runs to the end instead of failing.
        while (end + unit <= View.Length && View.Slice(end, unit).Span.ContainsAnyExcept((byte)0))
            end += unit;

        return (encoding ?? Encoding.UTF8).GetString(View.Slice(target, end - target).Span);
    }

    public string StringAtTarget(long target, Encoding? encoding = null)
    {
        // The length is stored in the four bytes just before the text, which is why the target
        // must be at least four bytes in.
        var size = View.I32(target - 4);
        if (size < 0)
            throw new BfresFormatException($"Name length {size} is negative", target - 4);

        return (encoding ?? Encoding.UTF8).GetString(View.Slice(target, size).Span);
    }

    /// <summary>Bytes at a resolved target, clamped to what the file actually holds.</summary>
    public byte[] Bytes(long at, long length) => Slice(at, length).ToArray();

    public ReadOnlyMemory<byte> Slice(long at, long length)
    {
        // A start at or past the end yields an empty block rather than an exception.
        if (at >= View.Length)
            return default;

        // A length running past the end is cut back to what remains, e.g. 100 bytes asked at 950
        // of a 1000-byte file gives 50.
        return View.Slice(at, Math.Min(length, View.Length - at)).Memory;
    }

    /// <summary>A dictionary block: a header, then one 16-byte node per slot, the root included.</summary>
    public IReadOnlyList<DictNode> Dictionary(long dictAt)
    {
        // The header holds the block size at +0 and the entry count at +4; the count leaves out
        // the root node.
        var entries = View.I32(dictAt + 4);
        if (entries < 0 || entries > ushort.MaxValue)
            throw new BfresFormatException($"Dictionary count {entries} is out of range", dictAt);

        // One node more than the count, because node zero is the root.
        var nodes = new List<DictNode>(entries + 1);
        // The bound is inclusive on purpose, so the root and every entry are read.
        for (var i = 0; i <= entries; i++)
        {
            var node = dictAt + 8 + i * NodeSize;
            nodes.Add(new DictNode(View.U32(node), View.U16(node + 4), View.U16(node + 6), String(node + 8)));
        }

        return nodes;
    }

    /// <summary>A name dictionary naming records (models, bones, materials, shapes, buffers, samplers…).</summary>
    public ResDict<T> ReadDict<T>(long offsetAt, Func<long, T> readElement)
    {
        var at = Offset(offsetAt);
        if (at == 0)
            return new ResDict<T>();

        var nodes = Dictionary(at);
        var dict = new ResDict<T>(nodes.Count - 1);
        // Starts at 1 to skip the root, which names no record.
        for (var i = 1; i < nodes.Count; i++)
        {
            long node = at + 8 + i * NodeSize;
            // A node with no name is stored under the empty key.
            dict.Add(nodes[i].Key ?? "", readElement(Offset(node + 12)));
        }

        return dict;
    }

    /// <summary>A dictionary whose entries point at strings rather than records.</summary>
    public ResDict<string> ReadNameDict(long offsetAt)
    {
        var dict = new ResDict<string>();
        var at = Offset(offsetAt);
        if (at == 0)
            return dict;

        var nodes = Dictionary(at);
        for (var i = 1; i < nodes.Count; i++)
            dict.Add(nodes[i].Key ?? "", String(at + 8 + i * NodeSize + 12) ?? "");

        return dict;
    }

    /// <summary>An array of records back to back, empty when there are none.</summary>
    public List<T> ReadList<T>(long offsetAt, int count, int size, Func<long, T> readElement)
    {
        var at = Offset(offsetAt);
        var list = new List<T>(count);
        if (at == 0)
            return list;

        // The index is widened to long before multiplying so a large count times size cannot
        // overflow int.
        for (var i = 0; i < count; i++)
            list.Add(readElement(at + i * (long)size));

        return list;
    }

    /// <summary>
    /// The offset is resolved twice; both reads give the same target.
    /// </summary>
    public T? ReadOne<T>(long offsetAt, Func<long, T> readElement) where T : class =>
        Offset(offsetAt) == 0 ? null : readElement(Offset(offsetAt));
}
