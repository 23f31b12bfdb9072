using System;
using System.Runtime.CompilerServices;

namespace BfresSharp.Gx2.Addressing;

/// <summary>Addresses the elements of one tiled slice.</summary>
/// <remarks>The element offsets within a tile form a fixed pattern of the tile mode and the element size, so a level's slice is walked by combining an origin for each tile with a cached offset for each of its pixels.</remarks>
internal sealed class Gx2TileAddresser
{
    /// <summary>
    /// When false, the slice is micro tiled, and the pipe and bank fields stay unused.
    /// </summary>
    private readonly bool _macro;
    private readonly uint _microTileBytes;
    private readonly uint _tilesPerRow;
    private readonly uint _macroWidth;
    private readonly uint _macroHeight;
    private readonly uint _macroTileBytes;
    private readonly uint _swapWidth;
    private readonly uint _sliceXor;
    private readonly ulong _sliceOffset;

    /// <summary>
    /// Bank swapping flips banks in the order 0, 1, 3, 2 as macro tiles cross successive swap
    /// widths.
    /// </summary>
    private static readonly byte[] BankSwapOrder = [0, 1, 3, 2];

    public Gx2TileAddresser(in Gx2LevelInfo level, uint swizzle, uint slice)
    {
        var mode = level.TileMode;
        var thickness = Gx2TileModes.Thickness(mode);
        var bits = level.BitsPerElement;
        _macro = !Gx2TileModes.IsMicroTiled(mode);
        // Thick modes interleave four planes per tile, so this slice's 64 offsets start at plane
        // slice mod thickness.
        Offsets = Gx2PixelOrder.Offsets(bits, thickness, _macro).AsMemory((int)(slice % thickness) * 64, 64);
        if (!_macro)
        {
            // Micro tiles hold 64 pixels in each plane.
            _microTileBytes = (64 * thickness * bits + 7) / 8;
            _tilesPerRow = level.Pitch >> 3;
            // Slices within one thick group share tiles. The offset only advances once per group
            // of thickness slices.
            _sliceOffset = (ulong)(slice / thickness) * ((level.Pitch * level.Height * thickness * bits + 7) / 8);
            return;
        }

        var (width, height) = Gx2TileModes.MacroTileSize(mode);
        _macroWidth = width;
        _macroHeight = height;
        _tilesPerRow = level.Pitch / _macroWidth;
        _macroTileBytes = (thickness * bits * _macroHeight * _macroWidth + 7) / 8;
        // Zero disables bank swapping, which Origin checks.
        _swapWidth = Gx2TileModes.IsBankSwapped(mode) ? Gx2Alignments.BankSwappedWidth(mode, bits, 1, level.Pitch) : 0;
        var macroSlice = Gx2TileModes.IsThickMacroTiled(mode) ? slice >> 2 : slice;
        var pipeSwizzle = (swizzle >> 8) & 1;
        var bankSwizzle = (swizzle >> 9) & 3;
        // The swizzle's bit 8 and bits 9 to 10 seed the pipe and bank, rotated per macro slice.
        // The result is kept to 3 bits: one pipe bit and two bank bits.
        _sliceXor = (pipeSwizzle + (2 * bankSwizzle) + (macroSlice * Gx2TileModes.Rotation(mode))) & 7;
        var sliceSize = ((ulong)level.Height * level.Pitch * thickness * bits + 7ul) / 8;
        // Thin modes have thickness 1, so this is sliceSize times slice.
        _sliceOffset = sliceSize * (slice / thickness);
    }

    /// <summary>The 64 element offsets of this slice's plane, relative to a tile's origin, in pixel order.</summary>
    public ReadOnlyMemory<uint> Offsets { get; }

    /// <summary>Gets the address of the first pixel of the tile at (<paramref name="tileX"/>, <paramref name="tileY"/>), and the pipe and bank bits to apply to each offset.</summary>
    public (ulong start, uint pipeBank) Origin(uint tileX, uint tileY)
    {
        if (!_macro)
            return (_microTileBytes * (tileX + (ulong)tileY * _tilesPerRow) + _sliceOffset, 0);

        var pipe = (tileY ^ tileX) & 1u;
        // Pipe and bank come from the tile position's low bits. The bank uses bit 2 of the row
        // with the column's bit 0, and bits 1 of both.
        var bank = (((tileY >> 2) ^ tileX) & 1u) | (2 * (((tileY >> 1) ^ (tileX >> 1)) & 1u));
        // Addition binds tighter than xor, so the combined 3-bit pipe and bank value is what gets
        // swizzled.
        var swizzled = pipe + (2 * bank) ^ _sliceXor;
        pipe = swizzled & 1;
        bank = swizzled >> 1;
        var macroX = tileX * 8 / _macroWidth;
        var macroY = tileY * 8 / _macroHeight;
        var start = (macroX + ((ulong)_tilesPerRow * macroY)) * _macroTileBytes;
        if (_swapWidth is not 0)
            bank ^= BankSwapOrder[(int)(_macroWidth * macroX / _swapWidth) & 3];

        // Macro offsets are kept in bits until here, so shifting by 3 converts them to bytes. The
        // pipe goes to bit 8 and the bank to bits 9 to 10.
        return ((start + _sliceOffset) >> 3, (bank << 9) | (pipe << 8));
    }

    /// <summary>Gets the address of one pixel of a slice at <paramref name="offset"/>, within a tile at <paramref name="start"/> with the pipe and bank bits <paramref name="pipeBank"/>.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ulong Address(ulong start, uint pipeBank, uint offset)
    {
        var address = start + offset;
        if (!_macro)
            return address;

        // The low byte is kept, and the rest moves up 3 bits to open the gap where pipeBank's bits
        // 8 to 10 sit.
        return pipeBank | (address & 0xffu) | ((address & ~0xfful) << 3);
    }
}
