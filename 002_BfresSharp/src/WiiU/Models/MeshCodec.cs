using System.Runtime.CompilerServices;
using BfresSharp.Model.Geometry;
using BfresSharp.WiiU.IO;

namespace BfresSharp.WiiU.Models;

/// <summary>
/// Serializes the WiiU <c>FMDL</c> mesh record and its index-buffer descriptor.
/// </summary>
public static class MeshCodec
{
    /// <summary>
    /// Serialized mesh structure size.
    /// </summary>
    public const int Size = 0x1C;

    /// <summary>
    /// Alignment imposed on the index-buffer payload and its descriptor.
    /// </summary>
    const int IndexAlignment = 4;

    const int SubMeshSize = 8;

    /// <summary>
    /// Reads an <c>FMDL</c> mesh structure from <paramref name="reader"/> at <paramref name="at"/>.
    /// </summary>
    public static Mesh Read(WiiUReader reader, long at)
    {
        var view = reader.View;
        var mesh = new Mesh
        {
            PrimitiveType = (Gx2.GX2PrimitiveType)view.U32(at),
            Gx2IndexFormat = (Gx2.GX2IndexFormat)view.U32(at + 0x04),
            FirstVertex = view.U32(at + 0x18),
            SubMeshes = reader.ReadList(at + 0x10, view.U16(at + 0x0C), SubMeshSize,
                offset => new SubMesh(view.U32(offset), view.U32(offset + 0x04))),
        };
        // Both 32-bit GX2 index formats map to UInt32; every other format is treated as 16-bit.
        mesh.IndexFormat = mesh.Gx2IndexFormat is Gx2.GX2IndexFormat.UInt32LittleEndian or Gx2.GX2IndexFormat.UInt32
            ? IndexFormat.UInt32
            : IndexFormat.UInt16;
        var bufferPointer = reader.Offset(at + 0x14);
        if (bufferPointer == 0) return mesh;
        var dataPointer = reader.Offset(bufferPointer + 0x14);
        // A buffer count of 0 is read as 1 so the payload size is the per-buffer size times at
        // least one.
        var count = Math.Max((int)view.U16(bufferPointer + 0x0E), 1);
        mesh.IndexStride = view.U16(bufferPointer + 0x0C);
        mesh.IndexBufferCount = view.U16(bufferPointer + 0x0E);
        // Per-buffer size at 0x04 times the count gives the payload length; it is widened to long
        // before multiplying.
        if (dataPointer != 0) mesh.IndexData = reader.Slice(dataPointer, (long)view.I32(bufferPointer + 0x04) * count);
        return mesh;
    }

    /// <summary>
    /// Gives each mesh one stable key object, used both when writing the pointer and when placing
    /// the buffer, without keeping the mesh alive.
    /// </summary>
    static readonly ConditionalWeakTable<Mesh, object> Keys = new();

    /// <summary>
    /// Writes <paramref name="mesh"/> as an <c>FMDL</c> mesh structure, appending its sub-mesh array
    /// and index-buffer descriptor through <paramref name="writer"/>.
    /// </summary>
    public static void Write(WiiUWriter writer, Mesh mesh, int index)
    {
        var output = writer.Out;
        output.U32((uint)mesh.PrimitiveType)
            .U32((uint)mesh.Gx2IndexFormat)
            .U32((uint)mesh.IndexCount)
            .U16((ushort)mesh.SubMeshes.Count)
            .U16(0);
        // The sub-mesh array pointer goes at 0x10; each entry is an offset and a count, 8 bytes.
        writer.Records(mesh.SubMeshes, (sub, _) => output.U32(sub.Offset).U32(sub.Count), false); // 0x10
        writer.Item(BufferKey(mesh), -1, (key, _) => WriteBuffer(writer, mesh, key)); // 0x14
        output.U32(mesh.FirstVertex);
    }

    /// <summary>
    /// Places a mesh's child structures at the writer's current position.
    /// </summary>
    public static void PlaceChildren(WiiUWriter writer, Mesh mesh) =>
        writer.Place(mesh.SubMeshes, BufferKey(mesh));

    static object BufferKey(Mesh mesh) => Keys.GetValue(mesh, _ => new());

    static void WriteBuffer(WiiUWriter writer, Mesh mesh, object? key)
    {
        // The writer divides by the same at-least-one count the reader multiplies by; for example
        // 600 bytes over 3 buffers stores 200.
        var count = Math.Max((int)mesh.IndexBufferCount, 1);
        writer.Out.U32(0).U32((uint)(mesh.IndexData.Length / count)).U32(0)
            .U16(mesh.IndexStride).U16(mesh.IndexBufferCount).U32(0);
        // An empty index payload is passed as null so no data block is written.
        writer.Block(mesh.IndexData.IsEmpty ? null : mesh.IndexData, new(IndexAlignment, 0, -1));
    }
}
