/*
 * Builds a lookup tree by inserting the keys one at a time under an extra root entry 0, then
 * returns one node per entry, with entry 0 having no key. Insert reads and updates the shared
 * reference, left and right arrays, so where each key lands depends on the keys inserted before
 * it.
 */
using System;
using System.Collections.Generic;

namespace BfresSharp.Dictionaries;

/// <summary>Builds radix trees as the Wii U binary format stores them.</summary>
public sealed class WiiUDictTreeBuilder : IDictTreeBuilder
{
    private const uint RootReference = 0xffffffff;

    /// <inheritdoc/>
    public IReadOnlyList<DictNode> Build(IReadOnlyList<string> keys)
    {
        var count = keys.Count + 1;
        var names = new string[count];
        var references = new uint[count];
        var left = new ushort[count];
        var right = new ushort[count];

        // The root's empty name and all-ones reference make every bit test on it read zero, so the
        // root always links down through left.
        names[0] = "";
        references[0] = RootReference;
        for (var i = 1; i < count; i++)
            names[i] = keys[i - 1];

        for (ushort i = 1; i < count; i++)
            Insert(names, references, left, right, i);

        var nodes = new List<DictNode>(count);
        for (var i = 0; i < count; i++)
            nodes.Add(new DictNode(references[i], left[i], right[i], i == 0 ? null : names[i]));
        return nodes;
    }

    private static void Insert(string[] names, uint[] reference, ushort[] left, ushort[] right, ushort index)
    {
        var name = names[index];

        var parent = 0;
        var target = left[0];
        // A link that does not lower the reference points back up, so this walk ends at a leaf.
        while (reference[parent] > reference[target])
        {
            parent = target;
            target = Direction(name, reference[target]) is 1 ? right[target] : left[target];
        }

        // Scans downward from one bit past the longer key. For "a" (0x61) against the empty root
        // name, it stops at bit 6. Equal keys, including an empty first key, throw.
        var differingBit = (uint)(Math.Max(name.Length, names[target].Length) * 8);
        while (Direction(names[target], differingBit) == Direction(name, differingBit))
        {
            if (differingBit == 0)
                throw new ArgumentException($"Duplicate key \"{name}\" in dictionary.");
            differingBit--;
        }
        reference[index] = differingBit;

        parent = 0;
        target = left[0];
        // Stops at the first node that tests a lower bit or links back up, and the new node is
        // spliced in above it.
        while (reference[parent] > reference[target] && reference[target] > differingBit)
        {
            parent = target;
            target = Direction(name, reference[target]) is 1 ? right[target] : left[target];
        }

        // The new node's own branch loops back to itself to mark a leaf, and the other branch
        // keeps the displaced subtree.
        if (Direction(name, differingBit) is 1)
        {
            left[index] = target;
            right[index] = index;
        }
        else
        {
            left[index] = index;
            right[index] = target;
        }

        if (Direction(name, reference[parent]) is 1)
            right[parent] = index;
        else
            left[parent] = index;
    }

    private static int Direction(string name, uint reference)
    {
        var index = (int)(reference >>> 3);
        return index < name.Length ? (name[index] >> ((int)reference & 7)) & 1 : 0;
    }
}
