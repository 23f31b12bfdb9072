/*
 * Builds a dictionary's node list for the given keys, with every call sharing one static tree
 * builder.
 */
using BfresSharp.Dictionaries;

namespace BfresSharp.WiiU.IO;

/// <summary>The Wii U PATRICIA tree.</summary>
public static class WiiUDictCodec
{
    private static readonly WiiUDictTreeBuilder Builder = new();

    public static IReadOnlyList<DictNode> Nodes(IReadOnlyList<string> keys) => Builder.Build(keys);
}
