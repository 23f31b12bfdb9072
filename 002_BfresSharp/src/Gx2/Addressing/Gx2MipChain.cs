namespace BfresSharp.Gx2.Addressing;

/// <summary>The laid-out mip chain of a surface element. In the GX2 file headers the mip offsets
/// are not stored for every level: the header keeps the total size, the first mip's size and up to
/// thirteen further offsets (level 1's implicit offset is the page-aligned end of level 0). This type
/// computes the complete chain and the subset the headers persist.</summary>
public readonly record struct Gx2MipChain(uint ImageSize, uint MipSize, uint[] Offsets)
{
    /// <summary>How many mip offsets a GX2 surface header stores (the offset of the second level is
    /// implicit, so there is no room here for it).</summary>
    public const int StoredOffsets = 13;

    /// <summary>Computes the mip chain for an element with <paramref name="mipCount"/> levels.</summary>
    public static Gx2MipChain Compute(GX2SurfaceFormat format, uint width, uint height, uint depth,
        GX2SurfaceDim dim, GX2TileMode tileMode, uint aa, uint swizzle, int mipCount)
    {
        Gx2LevelInfo level = Gx2SurfaceLayout.GetLevel(format, width, height, depth, dim, tileMode, aa, 0);
        var offsets = new uint[StoredOffsets];

        // With a single level there is no mip data, so the mip size is zero and every offset stays
        // zero.
        if (mipCount < 2)
            return new Gx2MipChain(level.Size, 0, offsets);

        // The first stored offset is where the mips begin, which is the size of level 0.
        offsets[0] = level.Size;
        // Offsets from level 1 onward count from the start of the mip data, not from level 0.
        uint offset = 0;
        bool macroTiled = Gx2TileModes.IsMacroTiled(level.TileMode);

        for (int mip = 1; mip < mipCount; mip++)
        {
            var next = Gx2SurfaceLayout.GetLevel(format, width, height, depth,
                dim, tileMode, aa, mip);
            uint nextOffset = Gx2Alignments.AlignPow2(offset, next.BaseAlign);

            // CI changes bank/pipe swizzling between micro- and macro-tiled mips.
            if (mip >= 2 && macroTiled && Gx2TileModes.IsMicroTiled(next.TileMode))
                nextOffset = WithPipeBank(nextOffset, swizzle);

            // Level 1 sits at relative offset zero, so only levels 2 to 13 are stored, in slots 1
            // to 12.
            if (mip >= 2 && mip <= StoredOffsets)
                offsets[mip - 1] = nextOffset;

            offset = nextOffset + next.Size;
            macroTiled = Gx2TileModes.IsMacroTiled(next.TileMode);
        }

        // The final offset is the total size of all the mips after level 0.
        return new Gx2MipChain(level.Size, offset, offsets);
    }

    private static uint WithPipeBank(uint start, uint swizzle)
    {
        // Replaces the bits below 2 KiB with the swizzle's bits 8 to 10. If that would move the
        // start backwards, it moves forward one 2 KiB block, so levels never overlap.
        uint result = (start & ~2047u) + (swizzle & (7 << 8));
        return result < start ? result + 0x800 : result;
    }
}
