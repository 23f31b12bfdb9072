/*
 * Reads little-endian Switch structures from a byte view. Pointers are 64-bit absolute offsets
 * checked against the file length, and strings are UTF-8 with a 16-bit byte-length prefix. A
 * column that may hold either a pointer or a 64-bit key is told apart by whether its value exceeds
 * the file length. ReadDict chains Pointer, Dictionary and the caller's element reader: it skips
 * the first node of each dictionary and pairs the rest, in order, with fixed-size records in a
 * separate array.
 */
using System.Text;
using BfresSharp.Binary;
using BfresSharp.Dictionaries;
using BfresSharp.Errors;
using BfresSharp.Model;

namespace BfresSharp.Switch.IO;

public sealed class SwitchReader
{
    private const int PoolHeaderSize = 20;

    public SwitchReader(ByteView view, SwitchProfile profile)
    {
        // The view is re-read as little-endian whatever order it came with.
        View = view.WithOrder(ByteOrder.Little);
        Profile = profile;
    }

    public ByteView View { get; }
    public SwitchProfile Profile { get; }

    /// <summary>Absolute base of the buffer section.</summary>
    public long BufferBase { get; set; }

    public long Pointer(long at)
    {
        ulong target = View.U64(at);
        // A target equal to the file length still passes, and zero passes through as a null
        // pointer.
        if (target > (ulong)View.Length)
        {
            throw new BfresFormatException($"Pointer 0x{target:X} is outside the {View.Length}-byte file", at);
        }

        return (long)target;
    }

    /// <summary>A column that names its target by pointer, or - rarely - by a 64-bit key.</summary>
    public (long Pointer, ulong? Hash) PointerOrHash(long at)
    {
        ulong value = View.U64(at);
        // A nonzero value past the end of the file cannot be an offset, so it is returned as a key
        // with pointer 0; in a 0x1000-byte file, 0x2000 becomes a key while 0x800 stays a pointer.
        if (value != 0 && value > (ulong)View.Length)
        {
            return (0, value);
        }

        return ((long)value, null);
    }

    /// <summary>A column that names its target by string or - rarely - by a 64-bit key.</summary>
    public (string Text, ulong Hash) NameOrHash(long at)
    {
        (long pointer, ulong? hash) = PointerOrHash(at);
        if (hash is { } key)
        {
            // A key becomes 16 hex digits, so 0xABC reads as "0x0000000000000ABC".
            return ($"0x{key:X16}", key);
        }

        // A null pointer gives empty text; hash 0 marks a real string.
        return (pointer == 0 ? "" : StringAtTarget(pointer), 0);
    }

    /// <summary>A length-prefixed string named by <paramref name="pointerAt" /> - null when that pointer is null.</summary>
    public string? String(long pointerAt)
    {
        long pointer = Pointer(pointerAt);
        return pointer == 0 ? null : StringAtTarget(pointer);
    }

    public string StringAtTarget(long target)
    {
        // The prefix counts only the text bytes, and the text starts 2 bytes after it.
        int length = View.U16(target);
        return Encoding.UTF8.GetString(View.Slice(target + 2, length).Span);
    }

    /// <summary>The non-empty names in a block's trailing string pool.</summary>
    public List<string> StringPool(long firstAt, long blockSize)
    {
        var strings = new List<string>();
        long position = firstAt;
        // The block is taken to begin 20 bytes before its first string; the loop stops once fewer
        // than 2 bytes remain for a prefix.
        long end = firstAt - PoolHeaderSize + blockSize;
        while (position + 2 <= end)
        {
            string text = StringAtTarget(position);
            if (text.Length > 0)
            {
                strings.Add(text);
            }

            // Steps past the prefix, text and terminator, then rounds up to even: a 3-byte name at
            // 0x100 moves to 0x106, a 4-byte one to 0x108.
            position = (position + 2 + Encoding.UTF8.GetByteCount(text) + 1 + 1) & ~1L;
        }

        return strings;
    }

    /// <summary>The patricia trie's node table at <paramref name="dictAt" />.</summary>
    public IReadOnlyList<DictNode> Dictionary(long dictAt)
    {
        // The count excludes the root, so count + 1 nodes of 16 bytes follow from dictAt + 8.
        int count = View.I32(dictAt + 4);
        if (count is < 0 or > 0xFFFF)
        {
            throw new BfresFormatException($"Dictionary count {count} is out of range", dictAt);
        }

        var nodes = new List<DictNode>(count + 1);
        for (int i = 0; i <= count; i++)
        {
            long at = dictAt + 8 + i * 16;
            (long target, ulong? hash) = PointerOrHash(at + 8);
            string? key = target == 0 ? null : StringAtTarget(target);
            nodes.Add(new DictNode(View.U32(at), View.U16(at + 4), View.U16(at + 6), key, hash));
        }

        return nodes;
    }

    /// <summary>A dictionary plus the array its ordinal names index into.</summary>
    public ResDict<T> ReadDict<T>(long dictPointerAt, long arrayPointerAt, int elementSize, Func<long, T> readElement)
    {
        long dictAt = Pointer(dictPointerAt);
        // A null dictionary pointer gives an empty result without reading the array pointer.
        if (dictAt == 0)
        {
            return new ResDict<T>(0);
        }

        long arrayAt = Pointer(arrayPointerAt);
        IReadOnlyList<DictNode> nodes = Dictionary(dictAt);
        var dict = new ResDict<T>(nodes.Count - 1);
        // Node i reads element i - 1; with 0x10-byte elements, node 3 reads at arrayAt + 0x20.
        for (int i = 1; i < nodes.Count; i++)
        {
            dict.Add(KeyOf(nodes[i]), readElement(arrayAt + (i - 1) * (long)elementSize),
                nodes[i].Hash);
        }

        // The raw node table is kept only when some key was hashed.
        if (dict.HasHashedKeys)
        {
            dict.Layout = nodes;
        }

        return dict;
    }

    /// <summary>
    /// A node with neither a string key nor a hash gets an empty key.
    /// </summary>
    public static string KeyOf(DictNode node) => node.Key ?? (node.Hash is { } hash ? $"0x{hash:X16}" : "");

    /// <summary>An array of records at <paramref name="arrayAt" />.</summary>
    public T[] ReadArray<T>(long arrayAt, int count, int elementSize, Func<long, T> readElement)
    {
        var result = new T[count];
        for (int i = 0; i < count; i++)
        {
            result[i] = readElement(arrayAt + (long)i * elementSize);
        }

        return result;
    }
}
