using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text;

namespace BfresSharp.Dictionaries;

/// <summary>Builds radix trees as the Switch binary format stores them.</summary>
/// <remarks>
/// Branching is on the first bit at which keys differ, counting from each key's last byte.
/// A link that leads back up the tree marks a leaf.
/// </remarks>
public sealed class SwitchDictTreeBuilder : IDictTreeBuilder
{
    /// <inheritdoc/>
    public IReadOnlyList<DictNode> Build(IReadOnlyList<string> keys)
    {
        // Node zero is the root, holding no key, with bit index -1. Keys become nodes 1 to n in
        // input order.
        var trie = new Trie(keys);
        for (var i = 0; i < keys.Count; i++)
            trie.Insert(i + 1);

        var nodes = new DictNode[keys.Count + 1];
        // Node i holds key i-1, so the output has one more node than there are keys.
        for (var i = 0; i <= keys.Count; i++)
            nodes[i] = new DictNode((uint)trie.BitIndex[i], (ushort)trie.Child[(i * 2) + 0],
                (ushort)trie.Child[(i * 2) + 1], i == 0 ? null : keys[i - 1]);
        return nodes;
    }

    private static int Bit(ReadOnlySpan<byte> data, int bit)
    {
        // The root's index of -1 always branches to zero, so its only used child is Child[0].
        if (bit < 0)
            return 0;
        var fromEnd = bit >> 3;
        // Bits past the key's length read as zero, so a shorter key acts as if zero-padded at its
        // front.
        return fromEnd < data.Length ? (data[^(1 + fromEnd)] >> (bit & 7)) & 1 : 0;
    }

    /// <summary>Gets the index of the first bit two keys differ at.</summary>
    /// <returns>The bit index, bit zero being the least significant bit, reading the keys as little endian integers. -1 if the keys are equal.</returns>
    private static int Mismatch(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
    {
        var length = Math.Max(a.Length, b.Length);
        for (var fromEnd = 0; fromEnd < length; fromEnd++)
        {
            var xor = ByteFromEnd(a, fromEnd) ^ ByteFromEnd(b, fromEnd);
            if (xor is not 0)
                return (fromEnd * 8) + BitOperations.TrailingZeroCount(xor);
        }
        return -1;
    }

    /// <summary>Gets the index of the lowest set bit of a key.</summary>
    /// <returns>The bit index, bit zero being the least significant bit, reading the key as a little endian integer.</returns>
    private static int LowestSetBit(ReadOnlySpan<byte> data)
    {
        for (var fromEnd = 0; fromEnd < data.Length; fromEnd++)
        {
            var value = ByteFromEnd(data, fromEnd);
            if (value is not 0)
                return (fromEnd * 8) + BitOperations.TrailingZeroCount(value);
        }
        // Equal keys reach this point through the third insert branch only when there is no
        // sibling. A key that is all zero bytes, or empty, throws here.
        throw new InvalidOperationException("An empty key has no bit set.");
    }

    private static int ByteFromEnd(ReadOnlySpan<byte> data, int fromEnd) => fromEnd < data.Length ? data[^(1 + fromEnd)] : 0;

    private sealed class Trie
    {
        private readonly byte[] _bytes;
        private readonly int[] _start;
        private readonly int[] _length;
        private readonly int[] _parent;

        public Trie(IReadOnlyList<string> keys)
        {
            var count = keys.Count + 1;
            _start = new int[count + 1];
            for (var i = 1; i < count; i++)
                _start[i + 1] = _start[i] + Encoding.UTF8.GetByteCount(keys[i - 1]);
            _bytes = new byte[_start[count]];
            _length = new int[count];
            for (var i = 1; i < count; i++)
                _length[i] = Encoding.UTF8.GetBytes(keys[i - 1].AsSpan(), _bytes.AsSpan(_start[i], _start[i + 1] - _start[i]));
            BitIndex = new int[count];
            BitIndex[0] = -1;
            _parent = new int[count];
            Child = new int[count * 2];
        }

        public int[] BitIndex { get; }
        public int[] Child { get; }

        public void Insert(int node)
        {
            var key = DataOf(node);
            var leaf = Search(key);
            var bit = Mismatch(DataOf(leaf), key);
            // Moves up to the highest ancestor that still branches below the mismatch bit, so the
            // new node goes in at the right depth.
            while (bit < BitIndex[_parent[leaf]])
                leaf = _parent[leaf];

            if (bit < BitIndex[leaf])
            {
                Create(node, bit, _parent[leaf]);
                // The new node's other side points back to the subtree it displaced.
                Child[(node * 2) + (Bit(key, bit) ^ 1)] = leaf;
                Child[(_parent[leaf] * 2) + Bit(key, BitIndex[_parent[leaf]])] = node;
                _parent[leaf] = node;
            }
            else if (bit > BitIndex[leaf])
            {
                Create(node, bit, leaf);
                // A link to node zero, the root, marks the side with no key yet.
                Child[(node * 2) + (Bit(key, bit) ^ 1)] = Bit(DataOf(leaf), bit) == (Bit(key, bit) ^ 1) ? leaf : 0;
                Child[(leaf * 2) + Bit(key, BitIndex[leaf])] = node;
            }
            else
            {
                var sibling = Child[(leaf * 2) + Bit(key, bit)];
                // With no sibling, the branch uses the key's lowest set bit, so there is a one to
                // tell it apart from the zero-padded root path.
                var extra = sibling is not 0 ? Mismatch(DataOf(sibling), key) : LowestSetBit(key);
                Create(node, extra, leaf);
                Child[(node * 2) + (Bit(key, extra) ^ 1)] = sibling;
                Child[(leaf * 2) + Bit(key, bit)] = node;
            }
        }

        private ReadOnlySpan<byte> DataOf(int node) => _bytes.AsSpan(_start[node], _length[node]);

        private void Create(int node, int bitIndex, int parent)
        {
            BitIndex[node] = bitIndex;
            _parent[node] = parent;
            // Both children point back to the node itself, making it a leaf on both sides until
            // links replace them.
            Child[(node * 2) + 0] = node;
            Child[(node * 2) + 1] = node;
        }

        /// <returns>The leaf node the key's bits arrive at.</returns>
        private int Search(ReadOnlySpan<byte> data)
        {
            if (Child[0] is 0)
                return 0;
            var child = Child[0];
            int leaf;
            do
            {
                leaf = child;
                child = Child[(child * 2) + Bit(data, BitIndex[child])];
            }
            while (BitIndex[child] > BitIndex[leaf]);
            return leaf;
        }
    }
}
