/*
 * Computes the footprint of one mip level of a GX2 surface, and Gx2MipChain.Compute calls it once
 * per level. It validates the dimension and format, then derives the level's height, slice count
 * and cube flag. It converts block-compressed and expanded formats to the element grid and bit
 * width the sizer works in. It then picks the level's mode with Gx2MipTileMode.Choose, sizes a
 * Gx2SizeRequest through Gx2LevelSizer.Size, and fills in the element fields. LinearSpecial skips
 * all of this for an unpadded block count.
 */
using BfresSharp.Errors;

namespace BfresSharp.Gx2.Addressing;

/// <summary>Caicos's GX2AddrLib, the layers that size a surface's mip chain: the per-level
/// alignment/padding/size computation, the mip chain's laid-out offsets, and the level size per
/// tile mode.</summary>
public static class Gx2SurfaceLayout
{

    /// <summary>Computes the tiled footprint of one mip level of a GX2 surface, the size Caicos's
    /// GFD writer records for that level.</summary>
    public static Gx2LevelInfo GetLevel(GX2SurfaceFormat format, uint width, uint height, uint depth,
        GX2SurfaceDim dim, GX2TileMode tileMode, uint aa, int level)
    {
        // Dimension values above 7 are rejected before any sizing.
        if ((uint)dim > 7u)
            throw new BfresFormatException($"The surface dimension {(uint)dim} is not one GX2 has.");

        uint hardware = Gx2FormatInfo.HardwareFormat(format);
        var (bits, expandX, expandY, elementMode) = Gx2FormatInfo.Element(hardware);
        if (hardware == 0 || bits == 0)
            throw new BfresFormatException($"The surface format {(uint)format:X} is not one GX2 has.");

        // aa is a log2 sample count, so 0 gives 1 sample and 2 gives 4.
        uint samples = 1u << (int)aa;
        var (resHeight, sliceCount, cube) = Dimensions(dim, height, depth, (uint)level);
        // Width halves per level with a floor of 1; height and slices come from Dimensions.
        uint rawWidth = Math.Max(1u, width >> level);

        if (tileMode == GX2TileMode.LinearSpecial)
            return Special(hardware, rawWidth, resHeight, sliceCount, samples);

        // Element modes 9 to 13 are treated as block-compressed. ElementsWide and ElementsHigh
        // count 4x4 blocks rounding up, so a 10-texel width is 3 blocks.
        bool compressed = elementMode is >= 9 and <= 13;
        uint elementsWide = compressed ? (rawWidth + 3) / 4 : rawWidth;
        uint elementsHigh = compressed ? (resHeight + 3) / 4 : resHeight;
        // Only the low four bits of the tile mode reach Choose and the sizer.
        uint mode = (uint)tileMode & 0xF;
        uint sliceWidth = rawWidth, bitsPerElement;

        // Block-compression expanded to texels, and bits to whole expanded texels (GX2AddrLib_GetExpandedInfo).
        if (compressed)
            (sliceWidth, resHeight) = BlockCompressedSize(rawWidth, resHeight, (uint)level);

        // Evaluated before Expand, from the unexpanded element info. Only linear-aligned surfaces
        // with element mode 4 and expandX 3 take the three-byte path in Gx2LevelSizer.Linear.
        bool threeByte = elementMode == 4 && expandX == 3 && mode == Gx2TileModes.LinearAligned;
        (sliceWidth, resHeight, bitsPerElement) = Expand(elementMode, expandX, expandY, bits, sliceWidth, resHeight);

        // Level 0 of a cube starts with padDims 2. For later levels Prepare recomputes it, and
        // since Dimensions gives cubes at least 6 slices, it becomes 0.
        uint padDims = cube && level == 0 ? 2u : 0u;
        // The level's mode is chosen first, and the base mode travels alongside it in the request
        // so MacroTiled can detect a mip that left a thick base mode.
        uint levelMode = Gx2MipTileMode.Choose(mode, bitsPerElement, (uint)level, sliceWidth, resHeight, sliceCount, samples);
        var request = new Gx2SizeRequest(levelMode, mode, bitsPerElement, samples,
            sliceWidth, resHeight, sliceCount, (uint)level, padDims, cube, threeByte);
        Gx2LevelInfo info = Gx2LevelSizer.Size(request);
        info.BitsPerElement = bitsPerElement;
        info.Samples = samples;
        info.ElementsWide = elementsWide;
        info.ElementsHigh = elementsHigh;
        return info;
    }

    /// <summary>
    /// Mip 0 aligns to the 4-texel block, while later mips round up with NextPow2.
    /// </summary>
    private static (uint Width, uint Height) BlockCompressedSize(uint width, uint height, uint mip) => mip == 0
        ? (Gx2Alignments.AlignPow2(width, 4), Gx2Alignments.AlignPow2(height, 4))
        : (Gx2Alignments.NextPow2(width), Gx2Alignments.NextPow2(height));

    private static (uint Width, uint Height, uint Bits) Expand(
        uint elementMode, uint expandX, uint expandY, uint bits, uint width, uint height)
    {
        // Element mode 4 multiplies the grid, so width 10 with expandX 3 becomes 30. Modes 9 to 13
        // divide with truncation, and every other mode divides rounding up. Each axis is then
        // clamped to at least 1.
        if (expandX > 1 || expandY > 1)
        {
            if (elementMode == 4)
            {
                width *= expandX;
                height *= expandY;
            }
            else if (elementMode is >= 9 and <= 13)
            {
                width /= expandX;
                height /= expandY;
            }
            else
            {
                width = (width + expandX - 1) / expandX;
                height = (height + expandY - 1) / expandY;
            }
            width = Math.Max(1u, width);
            height = Math.Max(1u, height);
        }

        // For mode 4 the bits are split over the expansion, so 96 bits with expandX 3 give 32.
        // Modes 5 and 6 multiply the bits, 9 and 12 fix them at 64, and 10, 11 and 13 at 128.
        uint result = elementMode switch
        {
            4 => bits / expandX / expandY,
            5 or 6 => expandY * expandX * bits,
            9 or 12 => 64,
            10 or 11 or 13 => 128,
            _ => bits,
        };
        return (width, height, result);
    }

    private static (uint Height, uint Slices, bool Cube) Dimensions(
        GX2SurfaceDim dim, uint height, uint depth, uint mip)
    {
        // Height halves per mip with a floor of 1. 3D depth halves the same way, while cube slices
        // are max(6, depth) at every mip. 1D arrays and the default case keep depth unchanged and
        // unclamped, so depth 0 gives 0 slices.
        uint resHeight = Math.Max(1u, height >> (int)mip);
        switch (dim)
        {
            case GX2SurfaceDim.Dim1D: return (1, 1, false);
            case GX2SurfaceDim.Dim2D:
            case GX2SurfaceDim.Dim2DMsaa: return (resHeight, 1, false);
            case GX2SurfaceDim.Dim3D: return (resHeight, Math.Max(1u, depth >> (int)mip), false);
            case GX2SurfaceDim.DimCube: return (resHeight, Math.Max(6u, depth), true);
            case GX2SurfaceDim.Dim1DArray: return (1, depth, false);
            default: return (resHeight, depth, false);
        }
    }

    /// <summary>
    /// Linear-special sizing uses no tile mode or padding, and block-compressed formats count 4x4
    /// blocks. The byte size truncates with &gt;&gt; 3 instead of rounding up, all alignments are 1
    /// and the mode is 0.
    /// </summary>
    private static Gx2LevelInfo Special(uint hardware, uint width, uint height, uint slices, uint samples)
    {
        uint blockSize = Gx2FormatInfo.IsBlockCompressed(hardware) ? 4u : 1u;
        uint bits = Gx2FormatInfo.BitsPerPixel(hardware);
        uint widthBlocks = Gx2Alignments.AlignPow2(width, blockSize) / blockSize;
        uint heightBlocks = Gx2Alignments.AlignPow2(height, blockSize) / blockSize;
        uint size = (uint)((long)bits * samples * slices * heightBlocks * widthBlocks >> 3);
        return new Gx2LevelInfo(widthBlocks, heightBlocks, slices, size, 1, 1, 1, 1, 0, bits, samples,
            (width + blockSize - 1) / blockSize, (height + blockSize - 1) / blockSize);
    }
}
