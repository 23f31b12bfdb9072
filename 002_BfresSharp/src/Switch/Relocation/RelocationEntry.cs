using System;
using System.Collections.Generic;

namespace BfresSharp.Switch.Relocation;

/// <summary>
/// One relocation entry: pointers compressed as runs of pointers spaced 8 bytes apart,
/// optionally repeated at a fixed stride.
/// </summary>
/// <param name="Position">File offset of the first pointer.</param>
/// <param name="StructCount">Number of stripes; 1 for a single pointer range.</param>
/// <param name="OffsetCount">Pointers per stripe (at most <see cref="MaxOffsetCount"/>).</param>
/// <param name="PaddingCount">Unused 8-byte slots between consecutive stripes.</param>
public readonly record struct RelocationEntry(uint Position, int StructCount, int OffsetCount, int PaddingCount)
{
    /// <summary>The width of one relocation pointer.</summary>
    public const int PointerSize = 8;

    /// <summary>The largest pointer count one entry, or one stripe of an entry, can cover.</summary>
    public const int MaxOffsetCount = 255;

    /// <summary>The largest padding, in pointer slots, between consecutive stripes.</summary>
    public const int MaxPaddingCount = 255;

    /// <summary>The largest stripe count one entry can cover.</summary>
    public const int MaxStructCount = 65535;

    /// <summary>Byte distance between the start of one stripe and the start of the next.</summary>
    public int StrideBytes => (OffsetCount + PaddingCount) * PointerSize;

    /// <summary>All pointer offsets described by this entry, absolute file offsets.</summary>
    public IEnumerable<long> Pointers()
    {
        for (var s = 0; s < StructCount; s++)
        {
            for (var o = 0; o < OffsetCount; o++)
            {
                // For example, Position 0x100, 2 stripes, 3 offsets and 1 padding give a stride of
                // 32 bytes. The pointers are 0x100, 0x108, 0x110, 0x120, 0x128 and 0x130.
                yield return Position + (long)s * StrideBytes + o * PointerSize;
            }
        }
    }
}
