using BfresSharp.Dictionaries;
using BfresSharp.Errors;
using BfresSharp.Model;

namespace BfresSharp.Switch.IO;

/// <summary>
/// Reads and writes the dictionaries of the Switch formats.
/// </summary>
public static class SwitchDictCodec
{
    /// <summary>The nodes of a dictionary, read or rebuilt.</summary>
    private static IReadOnlyList<DictNode> NodesOf<T>(ResDict<T> dict)
    {
        // A dictionary with plain keys is always rebuilt from its current keys.
        if (!dict.HasHashedKeys)
        {
            return Builder.Build(dict.Keys);
        }

        // A dictionary keyed by hashes cannot be rebuilt, its keys are not kept.
        return dict.LayoutMatches
            ? dict.Layout
            : throw new BfresUnsupportedException("A dictionary keyed by hashes cannot be rebuilt once its entries change");
    }

    /// <summary>Resolves a dictionary slot, sharing a dictionary already written.</summary>
    public static void WriteAt<T>(SwitchWriter writer, int slot, ResDict<T> dict)
    {
        // Only a modern format shares a dictionary, a legacy one is always written separately.
        string shareKey = string.Join('\0', dict.Keys);
        // An empty dictionary is never shared or recorded, so each one is written in place.
        if (dict.Count > 0 && writer.Profile.Modern && writer.SharedDicts.TryGetValue(shareKey, out int position))
        {
            writer.ResolveTo(slot, position);
            return;
        }

        writer.Align(8).Resolve(slot);
        if (dict.Count > 0)
        {
            // The position is recorded even on a legacy format, but only a modern format reuses
            // it.
            writer.SharedDicts[shareKey] = writer.Position;
        }

        Write(writer, dict);
    }

    /// <summary>Writes an entry and its tree, so the dictionary reads back in order.</summary>
    public static void Write<T>(SwitchWriter writer, ResDict<T> dict)
    {
        IReadOnlyList<DictNode> nodes = NodesOf(dict);
        // The header is a zero word and then the entry count, which leaves out the root node that
        // the node list includes.
        writer.Out.U32(0).U32((uint)dict.Count);
        foreach (DictNode node in nodes)
        {
            writer.Out.U32(node.Reference).U16(node.Left).U16(node.Right);
            switch (node.Hash)
            {
                // A node with a hash writes the hash in place of its key.
                case ulong hash:
                    writer.Unlisted(hash);
                    break;

                // A node of a dictionary keyed by hashes with no key writes a zero hash.
                case null when node.Key == null && dict.HasHashedKeys:
                    writer.Unlisted(0);
                    break;

                // Any other node points to its key.
                default:
                    writer.StringPointer(node.Key ?? "");
                    break;
            }
        }
    }

    /// <summary>The tree builder of the dictionaries of the Switch formats.</summary>
    private static readonly SwitchDictTreeBuilder Builder = new();
}
