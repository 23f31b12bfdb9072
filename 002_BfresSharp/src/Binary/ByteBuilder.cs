using System;
using System.Buffers.Binary;

namespace BfresSharp.Binary;

/// <summary>
/// Builds a byte buffer in a file's byte order, with the padding and
/// backpatching the resource format is full of. Offsets are recorded first
/// as placeholders and written once the thing they reference has been laid
/// out.
/// </summary>
public sealed class ByteBuilder(ByteOrder order, int capacity = 256)
{
    /// <summary>
    /// The buffer being grown. Only the region up to the length is the
    /// written data, and the writes all go through this field so a resize
    /// never strands them.
    /// </summary>
    private byte[] _buffer = new byte[Math.Max(capacity, 16)];

    /// <summary>
    /// Gets the byte order every multi-byte write uses.
    /// </summary>
    public ByteOrder Order { get; } = order;

    /// <summary>
    /// Gets the number of bytes written so far, which is also where the next
    /// write lands.
    /// </summary>
    public int Length { get; private set; }

    /// <summary>
    /// Gets the bytes written so far.
    /// </summary>
    public ReadOnlySpan<byte> Written => _buffer.AsSpan(0, Length);

    /// <summary>
    /// Appends one byte.
    /// </summary>
    public ByteBuilder U8(byte value)
    {
        Append(1)[0] = value;
        return this;
    }

    /// <summary>
    /// Appends a sixteen-bit value in the file's byte order.
    /// </summary>
    public ByteBuilder U16(ushort value)
    {
        Span<byte> destination = Append(2);
        // The order is checked on every write. The Set methods below mirror these branches, so a
        // backpatched value matches what was appended.
        if (Order == ByteOrder.Little)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(destination, value);
        }
        else
        {
            BinaryPrimitives.WriteUInt16BigEndian(destination, value);
        }

        return this;
    }

    /// <summary>
    /// Appends a thirty-two-bit value in the file's byte order.
    /// </summary>
    public ByteBuilder U32(uint value)
    {
        Span<byte> destination = Append(4);
        if (Order == ByteOrder.Little)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(destination, value);
        }
        else
        {
            BinaryPrimitives.WriteUInt32BigEndian(destination, value);
        }

        return this;
    }

    /// <summary>
    /// Appends a sixty-four-bit value in the file's byte order.
    /// </summary>
    public ByteBuilder U64(ulong value)
    {
        Span<byte> destination = Append(8);
        if (Order == ByteOrder.Little)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(destination, value);
        }
        else
        {
            BinaryPrimitives.WriteUInt64BigEndian(destination, value);
        }

        return this;
    }

    /// <summary>
    /// Appends a single-precision float in the file's byte order.
    /// </summary>
    public ByteBuilder F32(float value) => U32(BitConverter.SingleToUInt32Bits(value));

    /// <summary>
    /// Appends raw bytes as they are.
    /// </summary>
    public ByteBuilder Bytes(ReadOnlySpan<byte> value)
    {
        value.CopyTo(Append(value.Length));
        return this;
    }

    /// <summary>
    /// Appends zeros, which is the pad the format uses for reserved fields.
    /// </summary>
    public ByteBuilder Zeros(int count)
    {
        // Clear writes the zeros explicitly instead of relying on unused capacity being zero.
        Append(count).Clear();
        return this;
    }

    /// <summary>
    /// Pads with zeros until the length is a multiple of the alignment, and
    /// does nothing when it already is one.
    /// </summary>
    public ByteBuilder Align(int alignment)
    {
        // Alignment must be positive, since zero divides by zero. Length 13 aligned to 8 appends 3
        // zeros and reaches length 16.
        int remainder = Length % alignment;
        return remainder == 0 ? this : Zeros(alignment - remainder);
    }

    /// <summary>
    /// Overwrites a previously written sixteen-bit value in place, which is
    /// how a placeholder offset is filled in once its target is placed.
    /// </summary>
    public void SetU16(int offset, ushort value)
    {
        // Writes into the buffer without changing Length, so the target range must already have
        // been written. Only the array bounds are checked.
        Span<byte> destination = _buffer.AsSpan(offset, 2);
        if (Order == ByteOrder.Little)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(destination, value);
        }
        else
        {
            BinaryPrimitives.WriteUInt16BigEndian(destination, value);
        }
    }

    /// <summary>
    /// Overwrites a previously written thirty-two-bit value in place.
    /// </summary>
    public void SetU32(int offset, uint value)
    {
        Span<byte> destination = _buffer.AsSpan(offset, 4);
        if (Order == ByteOrder.Little)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(destination, value);
        }
        else
        {
            BinaryPrimitives.WriteUInt32BigEndian(destination, value);
        }
    }

    /// <summary>
    /// Overwrites a previously written sixty-four-bit value in place.
    /// </summary>
    public void SetU64(int offset, ulong value)
    {
        Span<byte> destination = _buffer.AsSpan(offset, 8);
        if (Order == ByteOrder.Little)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(destination, value);
        }
        else
        {
            BinaryPrimitives.WriteUInt64BigEndian(destination, value);
        }
    }

    /// <summary>
    /// Overwrites previously written bytes in place. The written length
    /// grows with zeros only when the value runs past the end.
    /// </summary>
    public void SetBytes(int offset, ReadOnlySpan<byte> value)
    {
        // An empty value returns here so that an offset past the end does not pad the data out to
        // it.
        if (value.Length == 0)
        {
            return;
        }

        // With length 10, offset 8 and four bytes, two zeros are appended to reach length 12, then
        // bytes 8 to 11 are overwritten.
        if (offset + value.Length > Length)
        {
            _ = Zeros(offset + value.Length - Length);
        }

        // _buffer is read after Zeros because the padding may have replaced the array.
        value.CopyTo(_buffer.AsSpan(offset, value.Length));
    }

    /// <summary>
    /// Grows the buffer ahead of a batch of writes that would otherwise pay
    /// for one resize apiece. The write position is untouched.
    /// </summary>
    public void Reserve(int additional)
    {
        if (Length + additional > _buffer.Length)
        {
            // Grows to the exact size requested, without the doubling Append uses, and never
            // shrinks.
            Array.Resize(ref _buffer, Length + additional);
        }
    }

    /// <summary>
    /// Advances the written length over bytes the caller fills in itself,
    /// without a zeroing write, and hands back the claimed region.
    /// </summary>
    public Span<byte> Claim(int count) => Append(count);

    /// <summary>
    /// Copies the written data into an array.
    /// </summary>
    public byte[] ToArray() => Written.ToArray();

    /// <summary>
    /// Extends the written length, growing the buffer when it runs out, and
    /// hands back the newly written region.
    /// </summary>
    private Span<byte> Append(int count)
    {
        if (Length + count > _buffer.Length)
        {
            // Doubling keeps appends amortized, and the maximum covers a write larger than the
            // buffer. A 16-byte buffer holding 16 bytes that is asked for 40 more grows to 56.
            Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, Length + count));
        }

        // The span is taken after any resize, so it points into the current array. A span held
        // across a later append can point into a replaced one.
        Span<byte> region = _buffer.AsSpan(Length, count);
        Length += count;
        return region;
    }
}
