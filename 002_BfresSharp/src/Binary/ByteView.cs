using System;
using System.Buffers.Binary;

namespace BfresSharp.Binary;

/// <summary>
/// Reads integers out of raw bytes in a declared byte order. The format
/// declares its own order with a mark rather than taking the host's, so the
/// order travels with the bytes instead of being assumed.
/// </summary>
public readonly struct ByteView(ReadOnlyMemory<byte> data, ByteOrder order)
{
    /// <summary>
    /// Gets the byte order every read from this view uses.
    /// </summary>
    public ByteOrder Order { get; } = order;

    /// <summary>
    /// Gets the number of bytes available.
    /// </summary>
    public int Length => data.Length;

    /// <summary>
    /// Gets the bytes as a span.
    /// </summary>
    public ReadOnlySpan<byte> Span => data.Span;

    /// <summary>
    /// Gets the underlying memory, so a nested structure can be read without
    /// copying its bytes out first.
    /// </summary>
    public ReadOnlyMemory<byte> Memory => data;

    /// <summary>
    /// Returns a view of the same bytes read in another byte order.
    /// </summary>
    public ByteView WithOrder(ByteOrder order) => new(data, order);

    /// <summary>
    /// Returns a view over a sub-range of the bytes, in the same byte order.
    /// </summary>
    public ByteView Slice(long offset, long length)
    {
        // Bounds are checked on the long values before the casts to int, so an out-of-range
        // request reports a BfresFormatException carrying its offset.
        Check(offset, length);
        return new ByteView(data.Slice(checked((int)offset), checked((int)length)), Order);
    }

    /// <summary>
    /// Reads an unsigned eight-bit integer.
    /// </summary>
    public byte U8(long offset) => Read(offset, 1)[0];

    /// <summary>
    /// Reads an unsigned sixteen-bit integer.
    /// </summary>
    public ushort U16(long offset)
    {
        ReadOnlySpan<byte> bytes = Read(offset, 2);
        // Any order other than Big reads little-endian, and the same holds for every read below.
        return Order == ByteOrder.Big ? BinaryPrimitives.ReadUInt16BigEndian(bytes) : BinaryPrimitives.ReadUInt16LittleEndian(bytes);
    }

    /// <summary>
    /// Reads an unsigned thirty-two-bit integer.
    /// </summary>
    public uint U32(long offset)
    {
        ReadOnlySpan<byte> bytes = Read(offset, 4);
        return Order == ByteOrder.Big ? BinaryPrimitives.ReadUInt32BigEndian(bytes) : BinaryPrimitives.ReadUInt32LittleEndian(bytes);
    }

    /// <summary>
    /// Reads an unsigned sixty-four-bit integer.
    /// </summary>
    public ulong U64(long offset)
    {
        ReadOnlySpan<byte> bytes = Read(offset, 8);
        return Order == ByteOrder.Big ? BinaryPrimitives.ReadUInt64BigEndian(bytes) : BinaryPrimitives.ReadUInt64LittleEndian(bytes);
    }

    /// <summary>
    /// Reads a signed thirty-two-bit integer.
    /// </summary>
    public int I32(long offset) => (int)U32(offset);

    /// <summary>
    /// Reads a single-precision float.
    /// </summary>
    public float F32(long offset) => BitConverter.UInt32BitsToSingle(U32(offset));

    /// <summary>
    /// Returns whether the bytes at an offset equal the expected run, which
    /// is how magic values and byte order marks are checked.
    /// </summary>
    public bool StartsWith(long offset, ReadOnlySpan<byte> expected)
    {
        // Out-of-range returns false instead of throwing, so probing a short or unknown stream for
        // a magic does not throw. Three bytes of data never match FRES.
        if (offset < 0 || offset + expected.Length > Length)
        {
            return false;
        }

        return Span.Slice(checked((int)offset), expected.Length).SequenceEqual(expected);
    }

    /// <summary>
    /// Reads a run of bytes, throwing when they run past the end of the data.
    /// </summary>
    private ReadOnlySpan<byte> Read(long offset, int size)
    {
        // Every typed read goes through Check before slicing.
        Check(offset, size);
        return data.Span.Slice(checked((int)offset), size);
    }

    /// <summary>
    /// Guards every read, because a corrupt offset is the format's most
    /// common way to be malformed and it must not read foreign memory.
    /// </summary>
    private void Check(long offset, long size)
    {
        // Negative offsets and sizes are rejected along with overruns, and the offset travels with
        // the exception.
        if (offset < 0 || size < 0 || offset + size > Length)
        {
            throw new Errors.BfresFormatException($"Read of {size} bytes runs past the end of the {Length}-byte data", offset);
        }
    }
}
