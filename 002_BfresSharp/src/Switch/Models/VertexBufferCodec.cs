using BfresSharp.Binary;
using BfresSharp.Model.Geometry;
using BfresSharp.Switch.IO;

namespace BfresSharp.Switch.Models;

/// <summary>
/// Reads and writes the Switch <c>FVTX</c> vertex buffer.
/// </summary>
public static class VertexBufferCodec
{
    /// <summary>The size of an attribute record.</summary>
    public const int AttribSize = 0x10;

    /// <summary>The size of a buffer info record.</summary>
    private const int RecordSize = 0x10;

    /// <summary>The size of the buffer info data on v8.</summary>
    private const int BufferInfoWords = 9;

    /// <summary>The unknown padding written after the strides on a legacy format.</summary>
    private const int StridePadding = 0x20;

    /// <summary>The <c>FVTX</c> magic.</summary>
    private const uint FvtxMagic = 0x58545646;

    /// <summary>The offset of a blank buffer's padding index.</summary>
    private const int BlankIndexAt = 0x4E;

    /// <summary>The size of the header for the given profile.</summary>
    public static int Size(SwitchProfile profile) => profile.Modern ? 0x58 : 0x60;

    /// <summary>Reads one vertex buffer at an offset.</summary>
    public static VertexBuffer Read(SwitchReader reader, long at)
    {
        ByteView view = reader.View;
        // The fields are read relative to this base, which skips the magic plus 4 bytes of flags
        // on a modern format or 12 padding bytes on a legacy one.
        long start = at + (reader.Profile.Modern ? 8 : 16);
        if (view.U32(at) != FvtxMagic)
        {
            // A buffer without the magic is kept as a blank placeholder, so the other buffers keep
            // their indices.
            return new VertexBuffer { IsBlank = true };
        }

        var buffer = new VertexBuffer
        {
            Flags = reader.Profile.Modern ? view.U32(at + 4) : 0,
            VertexCount = view.U32(start + 0x48),
            VertexSkinCount = (byte)view.U16(start + 0x4C),
            GpuBufferAlignment = (ushort)(reader.Profile.Version.Major >= 10 ? view.U16(start + 0x4E) : 8),
            Attributes = reader.ReadDict(start + 8, start, AttribSize, offset => ReadAttrib(reader, offset)),
        };

        int streamCount = view.U8(start + 0x45);
        long sizes = reader.Pointer(start + 0x28);
        long strides = reader.Pointer(start + 0x30);
        // The stream data is not stored next to the header; its offset is relative to the buffer
        // base taken from the file's buffer information.
        long streamPosition = reader.BufferBase + view.U32(start + 0x40);
        for (int index = 0; index < streamCount; index++)
        {
            // Each stream starts on the buffer's alignment, so with an alignment of 8 a stream
            // ending at 0x103 puts the next one at 0x108.
            streamPosition = Align(streamPosition, buffer.GpuBufferAlignment);
            long recordAt = sizes + (index * RecordSize);
            var stream = new VertexStream
            {
                Stride = (ushort)view.U32(strides + (index * RecordSize)),
                GpuAccessFlags = view.U32(recordAt + 4),
                Data = view.Slice(streamPosition, view.U32(recordAt)).Memory,
            };
            // The stream data is laid out back to back, so the next stream starts after this one
            // plus any alignment padding.
            streamPosition += stream.Data.Length;
            buffer.Streams.Add(stream);
        }

        return buffer;
    }

    /// <summary>Writes the header of one vertex buffer, leaving its variable data for the body.</summary>
    public static Slots WriteHeader(SwitchWriter writer, VertexBuffer buffer, int index, uint streamOffset)
    {
        // A blank buffer is written as zero bytes, bar its index.
        if (buffer.IsBlank)
        {
            // The index goes at 0x4E and the rest is zero-filled, so a blank buffer still takes
            // exactly Size bytes, 0x58 or 0x60.
            writer.Out.Zeros(BlankIndexAt).U16((ushort)index).Zeros(Size(writer.Profile) - BlankIndexAt - 2);
            return default;
        }

        writer.Out.Bytes(System.Text.Encoding.ASCII.GetBytes("FVTX"));
        if (writer.Profile.Modern)
        {
            writer.Out.U32(buffer.Flags);
        }
        else
        {
            writer.Out.Zeros(12);
        }

        // Slots must be taken in the header's field order, since each call reserves the next
        // pointer in the output.
        var slots = new Slots(
            Attributes: writer.Pointer(),
            AttributeDict: writer.Pointer(),
            Unknown: 0,
            Unknown2: 0,
            Sizes: 0,
            Strides: 0);
        // This pointer is reserved but never resolved here, so it stays empty.
        writer.PoolPointer();
        int unknown = writer.Pointer();
        int unknown2 = writer.Pointer();
        int sizes = writer.Pointer();
        int strides = writer.Pointer();

        writer.Out
            .U64(0)
            .U32(streamOffset)
            .U8((byte)buffer.Attributes.Count)
            .U8((byte)buffer.Streams.Count)
            .U16((ushort)index)
            .U32(buffer.VertexCount)
            .U16(buffer.VertexSkinCount)
            .U16(writer.Profile.Version.Major >= 10 ? buffer.GpuBufferAlignment : (ushort)0);

        return slots with { Unknown = unknown, Unknown2 = unknown2, Sizes = sizes, Strides = strides };
    }

    /// <summary>Writes the variable data of one vertex buffer.</summary>
    public static void WriteBody(SwitchWriter writer, VertexBuffer buffer, Slots slots)
    {
        if (buffer.IsBlank)
        {
            return;
        }

        // The body order must follow the slots: attributes, unknown block, sizes, strides, the
        // second unknown block, then the dictionary.
        writer.Align(8).Resolve(slots.Attributes);
        foreach (VertexAttrib attrib in buffer.Attributes.Values)
        {
            WriteAttrib(writer, attrib);
        }

        writer.Align(8).Resolve(slots.Unknown);
        // Each stream gets a zeroed 0x48 byte block.
        writer.Out.Zeros(BufferInfoWords * 8 * buffer.Streams.Count);

        writer.Align(8).Resolve(slots.Sizes);
        foreach (VertexStream stream in buffer.Streams)
        {
            // Each size record is 0x10 bytes, matching RecordSize used when reading.
            writer.Out.U32((uint)stream.Data.Length).U32(stream.GpuAccessFlags).Zeros(8);
        }

        writer.Align(8).Resolve(slots.Strides);
        foreach (VertexStream stream in buffer.Streams)
        {
            writer.Out.U32(stream.Stride).Zeros(12);
        }

        if (!writer.Profile.Modern)
        {
            writer.Out.Zeros(StridePadding);
        }

        writer.Align(8).Resolve(slots.Unknown2);
        writer.Out.Zeros(8 * buffer.Streams.Count);
        SwitchDictCodec.WriteAt(writer, slots.AttributeDict, buffer.Attributes);
    }

    /// <summary>The value aligned to the next multiple.</summary>
    public static long Align(long value, int alignment)
    {
        // An alignment of 0 or 1 leaves the value unchanged and also avoids a division by zero.
        return alignment <= 1 ? value : ((value + alignment - 1) / alignment * alignment);
    }

    /// <summary>Reads one attribute record.</summary>
    private static VertexAttrib ReadAttrib(SwitchReader reader, long at)
    {
        ByteView view = reader.View;
        // The format code is read high byte first at +8, whatever the file's byte order.
        ushort code = (ushort)((view.U8(at + 8) << 8) | view.U8(at + 9));
        return new VertexAttrib
        {
            Name = reader.String(at) ?? "",
            Format = SwitchAttribFormats.Decode(code),
            Offset = view.U16(at + 12),
            BufferIndex = view.U16(at + 14),
        };
    }

    /// <summary>Writes one attribute record, plus the name it points to.</summary>
    private static void WriteAttrib(SwitchWriter writer, VertexAttrib attrib)
    {
        writer.StringPointer(attrib.Name);
        ushort code = SwitchAttribFormats.Encode(attrib.Format);
        // The code is written high byte first so it reads back the same way as in ReadAttrib.
        writer.Out.U8((byte)(code >> 8)).U8((byte)code).U16(0).U16(attrib.Offset).U16(attrib.BufferIndex);
    }

    /// <summary>The slot ids of one vertex buffer.</summary>
    /// <param name="Attributes">The slot ids of <c>VertexBuffer</c> with <c>Attributes</c>.</param>
    /// <param name="AttributeDict">The slot ids of <c>VertexBuffer</c> with <c>AttributeDict</c>.</param>
    /// <param name="Unknown">The slot ids of <c>VertexBuffer</c> with <c>Unknown</c>.</param>
    /// <param name="Unknown2">The slot ids of <c>VertexBuffer</c> with <c>Unknown2</c>.</param>
    /// <param name="Sizes">The slot ids of <c>VertexBuffer</c> with <c>Sizes</c>.</param>
    /// <param name="Strides">The slot ids of <c>VertexBuffer</c> with <c>Strides</c>.</param>
    public readonly record struct Slots(int Attributes, int AttributeDict, int Unknown, int Unknown2, int Sizes, int Strides);
}
