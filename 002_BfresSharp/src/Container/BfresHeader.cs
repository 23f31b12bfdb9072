using BfresSharp.Binary;

namespace BfresSharp.Container;

/// <summary>A file header, as its type, byte order and version define it.</summary>
public sealed record BfresHeader(BfresPlatform Platform, ByteOrder ByteOrder, BfresVersion Version, uint FileSize, uint DataAlignment);
