/*
 * Describes one vertex attribute by its name, GX2 format, byte offset and buffer index.
 */
using BfresSharp.Gx2;

namespace BfresSharp.Model.Geometry;
public sealed class VertexAttrib
{
    public string Name { get; set; } = "";

    public GX2AttribFormat Format { get; set; }
    public ushort           Offset { get; set; }
    public ushort           BufferIndex { get; set; }
}
