namespace BfresSharp.Gx2.Addressing;

/// <summary>Caicos's GX2AddrLib_GetPixelIndex_LINEARGENERAL: the bit order of a sample within a
/// block, per bits-per-element. The low six bits are the in-tile x/y interleave, the rest the
/// element index across the block's slices.</summary>
internal static class Gx2PixelOrder
{
    // Per bpp: the significance each of the six in-tile bits takes (x0..x2, y0..y2).
    private static ReadOnlySpan<byte> Bits8 => new byte[] { 0, 1, 2, 4, 3, 5 };
    /// <summary>
    /// Each table gives, for each index bit in turn, which coordinate bit feeds it: values 0 to 2
    /// are x bits and 3 to 5 are y bits.
    /// </summary>
    private static ReadOnlySpan<byte> Bits16 => new byte[] { 0, 1, 2, 3, 4, 5 };
    private static ReadOnlySpan<byte> Bits32 => new byte[] { 0, 1, 3, 2, 4, 5 };
    private static ReadOnlySpan<byte> Bits64 => new byte[] { 0, 3, 1, 2, 4, 5 };
    private static ReadOnlySpan<byte> Bits128 => new byte[] { 3, 0, 1, 2, 4, 5 };

    /// <summary>The byte offset of every sample in an 8x8xthickness block, indexed
    /// <c>[z][y][x]</c> in memory order.</summary>
    public static uint[] Offsets(uint bitsPerElement, uint thickness, bool roundUp)
    {
        ReadOnlySpan<byte> order = OrderOf(bitsPerElement);
        var offsets = new uint[(int)(64 * thickness)];

        for (uint z = 0; z < thickness; z++)
        for (uint y = 0; y < 8; y++)
        for (uint x = 0; x < 8; x++)
        {
            uint index = Index(order, x, y, z, thickness);
            // With roundUp, sub-byte elements take the next whole byte; otherwise they round down.
            offsets[(z * 64) + (y * 8) + x] = roundUp
                ? (bitsPerElement * index + 7) / 8
                : (bitsPerElement * index) >> 3;
        }

        return offsets;
    }

    /// <summary>
    /// Any bit count not listed here, including 24 and 96, uses the 32-bit order.
    /// </summary>
    private static ReadOnlySpan<byte> OrderOf(uint bits) => bits switch
    {
        8 => Bits8,
        16 => Bits16,
        64 => Bits64,
        128 => Bits128,
        _ => Bits32,
    };

    private static uint Index(ReadOnlySpan<byte> order, uint x, uint y, uint z, uint thickness)
    {
        uint index = 0;
        for (int bit = 0; bit < 6; bit++)
        {
            int significance = order[bit];
            uint source = significance < 3 ? x >> significance : y >> (significance - 3);
            index |= (source & 1) << bit;
        }

        // Slice bits sit above the 64 in-tile positions: two bits for a thickness of 4 and three
        // for a thickness of 8.
        if (thickness > 1)
            index |= ((z & 1) << 6) | (((z >> 1) & 1) << 7);
        if (thickness == 8)
            index |= ((z >> 2) & 1) << 8;

        return index;
    }
}
