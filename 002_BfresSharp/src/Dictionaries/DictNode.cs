namespace BfresSharp.Dictionaries;

/// <summary>A radix tree node for key lookup.</summary>
/// <param name="Reference">The index of the bit this node branches on.</param>
/// <param name="Left">The index of the child to follow when that bit is zero.</param>
/// <param name="Right">The index of the child to follow when that bit is one.</param>
/// <param name="Key">The node's key.</param>
/// <param name="Hash">The key's hash, if any.</param>
public readonly record struct DictNode(uint Reference, ushort Left, ushort Right, string Key, ulong? Hash = null);
