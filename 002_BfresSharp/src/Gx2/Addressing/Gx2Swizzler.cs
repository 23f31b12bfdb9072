using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BfresSharp.Errors;

namespace BfresSharp.Gx2.Addressing;

/// <summary>Rearranges a surface's pixels between row order and tiled memory order.</summary>
/// <remarks>Bank swapping is applied and arbitrary row strides are followed. Surfaces of more than one sample are not tiled.</remarks>
public static class Gx2Swizzler
{
    /// <summary>Copies a slice from tiled memory into row order.</summary>
    /// <param name="level">The mip level's layout.</param>
    /// <param name="slice">The array layer or depth slice.</param>
    /// <param name="swizzle">The surface's swizzle value.</param>
    /// <param name="surface">The tiled level data.</param>
    /// <param name="linear">The row-order destination; <see cref="LinearSize"/> bytes are written.</param>
    public static void Deswizzle(in Gx2LevelInfo level, int slice, uint swizzle, ReadOnlySpan<byte> surface, Span<byte> linear)
        => Move(level, slice, swizzle, MemoryMarshal.CreateSpan(ref MemoryMarshal.GetReference(surface), surface.Length), linear, toSurface: false);

    /// <summary>Copies a slice from row order into tiled memory.</summary>
    /// <param name="level">The mip level's layout.</param>
    /// <param name="slice">The array layer or depth slice.</param>
    /// <param name="swizzle">The surface's swizzle value.</param>
    /// <param name="linear">The row-order source; <see cref="LinearSize"/> bytes are read.</param>
    /// <param name="surface">The tiled level data; pixel bytes are overwritten, all other bytes are untouched.</param>
    public static void Swizzle(in Gx2LevelInfo level, int slice, uint swizzle, ReadOnlySpan<byte> linear, Span<byte> surface)
        => Move(level, slice, swizzle, surface, MemoryMarshal.CreateSpan(ref MemoryMarshal.GetReference(linear), linear.Length), toSurface: true);

    /// <summary>The number of row-order bytes in <paramref name="level"/>, one slice deep.</summary>
    /// <param name="level">The mip level's layout.</param>
    /// <returns>Rows times row stride times element size.</returns>
    public static int LinearSize(in Gx2LevelInfo level) => checked((int)(level.ElementsWide * level.ElementsHigh * (level.BitsPerElement / 8u)));

    /// <summary>
    /// Checks run before any byte moves, so a rejected level leaves the destination untouched.
    /// </summary>
    private static void Move(in Gx2LevelInfo level, int slice, uint swizzle, Span<byte> surface, Span<byte> linear, bool toSurface)
    {
        if (level.Samples > 1)
            throw new BfresUnsupportedException("Surfaces with more than one sample are not tiled by this library.");
        // Only whole-byte elements are moved; sub-byte formats such as 4-bit elements are rejected
        // rather than packed.
        if (level.BitsPerElement is 0 or < 8 || level.BitsPerElement % 8 is not 0)
            throw new BfresUnsupportedException($"Elements of {level.BitsPerElement} bits are not tiled by this library.");
        // A level with depth zero still has one slice, so slice zero is always accepted. The
        // unsigned cast also rejects negative slices.
        if ((uint)slice >= Math.Max(1u, level.Depth))
            throw new ArgumentOutOfRangeException(nameof(slice));
        // Only the row buffer is checked here; tiled addresses that fall past the surface are
        // skipped one element at a time in Copy.
        if (linear.Length < LinearSize(level))
            throw new ArgumentException("The row buffer is smaller than the level's rows.", nameof(linear));

        var bytes = level.BitsPerElement / 8;
        if (Gx2TileModes.IsLinear(level.TileMode))
            MoveLinear(level, (uint)slice, bytes, surface, linear, toSurface);
        else
            MoveTiled(level, (uint)slice, swizzle, bytes, surface, linear, toSurface);
    }

    /// <summary>
    /// Linear surfaces pad each row to the pitch and each slice to pitch times height, so the
    /// surface address uses the pitch while the row buffer is packed at the element width.
    /// </summary>
    private static void MoveLinear(in Gx2LevelInfo level, uint slice, uint bytes, Span<byte> surface, Span<byte> linear, bool toSurface)
    {
        // Whole slices before this one, in elements. For example, pitch 64, height 32 and slice 2
        // give 4096 elements.
        var sliceStart = (ulong)level.Pitch * level.Height * slice;
        for (var row = 0u; row < level.ElementsHigh; row++)
            for (var column = 0u; column < level.ElementsWide; column++)
            {
                var address = ((ulong)row * level.Pitch + column + sliceStart) * bytes;
                Copy(surface, address, linear, (row * level.ElementsWide + column) * bytes, bytes, toSurface);
            }
    }

    private static void MoveTiled(in Gx2LevelInfo level, uint slice, uint swizzle, uint bytes, Span<byte> surface, Span<byte> linear, bool toSurface)
    {
        var addresser = new Gx2TileAddresser(level, swizzle, slice);
        var offsets = addresser.Offsets.Span;
        var width = level.ElementsWide;
        var height = level.ElementsHigh;
        // Tiles are 8 by 8 elements. Edge tiles are clipped, so a width of 20 gives three tile
        // columns, the last holding 4 columns.
        for (var tileY = 0u; tileY * 8 < height; tileY++)
            for (var tileX = 0u; tileX * 8 < width; tileX++)
            {
                var (start, pipeBank) = addresser.Origin(tileX, tileY);
                var columns = Math.Min(8u, width - tileX * 8);
                var rows = Math.Min(8u, height - tileY * 8);
                for (var i = 0u; i < rows; i++)
                {
                    // The destination stays packed at the element width. The row stride comes from
                    // the surface's offsets only.
                    var rowBase = ((tileY * 8 + i) * width + tileX * 8) * bytes;
                    for (var j = 0u; j < columns; j++)
                    {
                        var address = addresser.Address(start, pipeBank, offsets[(int)i * 8 + (int)j]);
                        Copy(surface, address, linear, rowBase + j * bytes, bytes, toSurface);
                    }
                }
            }
    }

    /// <summary>Copies one element, doing nothing when it lies outside <paramref name="surface"/>.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void Copy(Span<byte> surface, ulong address, Span<byte> linear, uint linearOffset, uint bytes, bool toSurface)
    {
        // Elements addressed beyond the surface are dropped rather than read or written, so a
        // short surface yields zeros or leaves gaps instead of throwing.
        if (address + bytes > (ulong)surface.Length)
            return;
        ref var surfaceElement = ref Unsafe.Add(ref MemoryMarshal.GetReference(surface), (nint)address);
        ref var linearElement = ref Unsafe.Add(ref MemoryMarshal.GetReference(linear), (nint)linearOffset);
        if (toSurface)
            CopyElement(ref linearElement, ref surfaceElement, bytes);
        else
            CopyElement(ref surfaceElement, ref linearElement, bytes);
    }

    /// <summary>
    /// Fixed sizes use single unaligned moves. Other whole-byte sizes, such as 3 or 12, fall back
    /// to a span copy.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void CopyElement(ref byte from, ref byte to, uint bytes)
    {
        switch (bytes)
        {
            case 1:
                to = from;
                return;
            case 2:
                Unsafe.WriteUnaligned(ref to, Unsafe.ReadUnaligned<ushort>(ref from));
                return;
            case 4:
                Unsafe.WriteUnaligned(ref to, Unsafe.ReadUnaligned<uint>(ref from));
                return;
            case 8:
                Unsafe.WriteUnaligned(ref to, Unsafe.ReadUnaligned<ulong>(ref from));
                return;
            case 16:
                Unsafe.WriteUnaligned(ref to, Unsafe.ReadUnaligned<UInt128>(ref from));
                return;
            default:
                MemoryMarshal.CreateReadOnlySpan(ref from, (int)bytes).CopyTo(MemoryMarshal.CreateSpan(ref to, (int)bytes));
                return;
        }
    }
}
