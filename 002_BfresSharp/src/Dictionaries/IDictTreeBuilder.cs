using System.Collections.Generic;

namespace BfresSharp.Dictionaries;

/// <summary>
/// Builds a dictionary's flat node array from an ordered key list. The array
/// is an implicit binary tree with a sentinel at index 0, searched one bit
/// at a time by XOR-ing a query key with each node's reference.
/// </summary>
public interface IDictTreeBuilder
{
    /// <summary>
    /// Builds the nodes. The returned list's first entry is the sentinel, so
    /// it is one longer than the input keys.
    /// </summary>
    IReadOnlyList<DictNode> Build(IReadOnlyList<string> keys);
}
