/*
 * Reads and writes the FVTX vertex buffer record together with its attribute and stream records.
 * Write emits the fixed header, then leaves slots for the attribute list, the attribute dictionary
 * and the stream list, which PlaceChildren lays out later. Stream bytes are not written inline;
 * they go to the shared data blocks with 64-byte alignment and rank 1.
 */
using BfresSharp.Model.Geometry;
using BfresSharp.WiiU.IO;

namespace BfresSharp.WiiU.Models;

/// <summary>FVTX: vertex attributes plus their data streams.</summary>
public static class VertexBufferCodec
{
    /// <summary>Vertex data is aligned to 64 bytes on the GPU.</summary>
    public const int DataAlignment = 64;

    /// <summary>Rank of vertex data among the file's data blocks.</summary>
    public const int DataRank = 1;

    /// <summary>Size of one stream record.</summary>
    private const int StreamSize = 0x18;

    public static VertexBuffer Read(WiiUReader reader, long at)
    {
        var view = reader.View;
        // Header layout: counts at 4 and 5, index at 6, vertex count at 8 and skin count at 0x0C.
        // Slots follow for the attribute list at 0x10, the dictionary at 0x14, the streams at 0x18
        // and userdata at 0x1C; the attribute list slot is never read.
        return new VertexBuffer
        {
            VertexCount = view.U32(at + 0x08),
            VertexSkinCount = view.U8(at + 0x0C),
            Attributes = reader.ReadDict<VertexAttrib>(at + 0x14, offset => ReadAttrib(reader, offset)),
            Streams = reader.ReadList(at + 0x18, view.U8(at + 0x05), StreamSize, offset => ReadStream(reader, offset)),
        };
    }

    public static void Write(WiiUWriter writer, VertexBuffer buffer, int index)
    {
        writer.Out.Bytes("FVTX"u8)
            .U8((byte)buffer.Attributes.Count)
            .U8((byte)buffer.Streams.Count)
            .U16((ushort)index)
            .U32(buffer.VertexCount)
            .U8(buffer.VertexSkinCount)
            .Zeros(3);

        writer.List(buffer.Attributes.Values, (attrib, _) => WriteAttrib(writer, attrib), false);
        writer.Dict(buffer.Attributes, (attrib, _) => WriteAttrib(writer, attrib));
        writer.List(buffer.Streams, (stream, _) => WriteStream(writer, stream), false);
        writer.Out.U32(0); // userdata array
    }

    /// <summary>
    /// Places the children, not in the order Write reserved them: attributes, then streams, then
    /// the attribute dictionary.
    /// </summary>
    public static void PlaceChildren(WiiUWriter writer, VertexBuffer buffer)
        => writer.Place(buffer.Attributes.Values, buffer.Streams, buffer.Attributes);

    // ---- VertexAttrib ------------------------------------------------------

    private static VertexAttrib ReadAttrib(WiiUReader reader, long at)
    {
        var view = reader.View;
        // Attribute record layout: name at 0, buffer index at 4, a pad byte, offset at 6 and
        // format at 8.
        return new VertexAttrib
        {
            Name = reader.String(at) ?? "",
            BufferIndex = view.U8(at + 0x04),
            Offset = view.U16(at + 0x06),
            Format = (Gx2.GX2AttribFormat)view.U32(at + 0x08),
        };
    }

    private static void WriteAttrib(WiiUWriter writer, VertexAttrib attrib)
    {
        writer.Name(attrib.Name);
        writer.Out.U8((byte)attrib.BufferIndex).U8(0)
              .U16(attrib.Offset)
              .U32((uint)attrib.Format);
    }

    // ---- VertexStream ------------------------------------------------------

    private static VertexStream ReadStream(WiiUReader reader, long at)
    {
        var view = reader.View;
        var size = view.I32(at + 0x04);
        // A buffer count of 0 counts as 1. The stream's bytes are its size times that count, so
        // size 0x300 with count 2 reads 0x600 bytes.
        var buffers = Math.Max((int)view.U16(at + 0x0E), 1);
        var data = reader.Offset(at + 0x14);

        // The size is widened to long before multiplying, so the product cannot overflow int. A
        // zero data offset gives empty data.
        return new VertexStream
        {
            Stride = view.U16(at + 0x0C),
            BufferCount = view.U16(at + 0x0E),
            Data = data == 0 ? default : reader.Slice(data, (long)size * buffers),
        };
    }

    private static void WriteStream(WiiUWriter writer, VertexStream stream)
    {
        // Writing reverses the read: 0x600 bytes with count 2 store a size of 0x300.
        var buffers = Math.Max((int)stream.BufferCount, 1);
        writer.Out.U32(0)
            .U32((uint)(stream.Data.Length / buffers))
            .U32(0)
            .U16(stream.Stride)
            .U16(stream.BufferCount)
            .U32(0);
        // Called after the first 0x14 bytes, so its reference lands at 0x14, where ReadStream
        // looks for the data offset.
        writer.Block(stream.Data.IsEmpty ? null : stream.Data, new Layout(DataAlignment, DataRank));
    }
}
