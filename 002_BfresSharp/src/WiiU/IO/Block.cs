namespace BfresSharp.WiiU.IO;

/// <param name="Alignment">Byte alignment before the array.</param>
/// <param name="Rank">Blocks are written in ascending rank.</param>
/// <param name="Position">A fixed offset to write the array at, or -1 to append it; an offset the bytes before it already cover is appended too.</param>
/// <param name="PadTo">Byte alignment after the array.</param>
public readonly record struct Layout(int Alignment, int Rank, int Position = -1, int PadTo = 0);

/// <summary>Everything that lands in one array. A shared buffer is referenced by many views, but written once.</summary>
public readonly record struct BlockKey(object Owner, int Offset, int Length)
{
    /// <summary>
    /// Memory that isn't backed by an array gets a key with a fresh owner, so it is never shared
    /// with another block.
    /// </summary>
    public static BlockKey Of(ReadOnlyMemory<byte> bytes)
        => bytes.IsEmpty || !System.Runtime.InteropServices.MemoryMarshal.TryGetArray(bytes, out var segment) || segment.Array == null
            ? new BlockKey(new object(), 0, 0)
            : new BlockKey(segment.Array, segment.Offset, segment.Count);
}
