/*
 * VertexBuffer groups the vertex count, skin count, alignment, named attributes and a list of
 * VertexStream entries, each holding a stride, buffer count, GPU access flags and raw bytes. New
 * streams default to one buffer, and new buffers default to an alignment of 8.
 */
using BfresSharp.Gx2;

namespace BfresSharp.Model.Geometry;
public sealed class VertexStream
{
    public ushort Stride { get; set; }
    public ushort BufferCount { get; set; } = 1;
    public uint GpuAccessFlags { get; set; }
    public ReadOnlyMemory<byte> Data { get; set; }
}

public sealed class VertexBuffer
{
    public uint         Flags { get; set; }
    public bool         IsBlank { get; set; }
    public uint         VertexCount { get; set; }
    public byte         VertexSkinCount { get; set; }
    public ushort       GpuBufferAlignment { get; set; } = 8;

    public ResDict<VertexAttrib> Attributes { get; set; } = new(0);
    public List<VertexStream>    Streams { get; set; } = new();
}
