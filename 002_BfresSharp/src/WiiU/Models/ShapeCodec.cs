/*
 * Reads and writes the FSHP shape header along with its meshes, skin bone indices, key shapes,
 * per-mesh radii and sub-mesh bounding data. Read takes counts from the header first, because the
 * mesh, skin, radius and bounding arrays carry no length of their own. It fills radii and bounds
 * after the meshes, so bounding counts can come from the sub-meshes. Write emits header slots in
 * the order Read expects, then finishes with Place calls for the deferred data and each mesh's
 * children. The layout of the radius and bounding fields depends on the file version.
 */
using System.Numerics;
using BfresSharp.Binary;
using BfresSharp.Model.Geometry;
using BfresSharp.WiiU.IO;

namespace BfresSharp.WiiU.Models;

/// <summary>
/// Shape prologue and bounding trees.
/// </summary>
public static class ShapeCodec
{
    /// <summary>
    /// Version 4.5 is the first to store radii as a reference to one float per mesh rather than a
    /// single inline float.
    /// </summary>
    private const uint RadiiArrayVersion = 0x04050000;
    private const int BoundingSize = 24;
    private const int NodeSize = 12;
    private const int KeyShapeSize = 24;

    public static Shape Read(WiiUReader reader, long at)
    {
        ByteView view = reader.View;
        int meshCount = view.U8(at + 23);
        int nodeCount = view.U16(at + 26);
        var shape = new Shape
        {
            Name = reader.String(at + 4) ?? "",
            Flags = view.U32(at + 8),
            MaterialIndex = view.U16(at + 14),
            BoneIndex = view.U16(at + 16),
            VertexBufferIndex = view.U16(at + 18),
            VertexSkinCount = view.U8(at + 22),
            TargetAttribCount = view.U8(at + 25),
            Meshes = reader.ReadList(at + 36, meshCount, MeshCodec.Size, (offset) => MeshCodec.Read(reader, offset)),
            KeyShapes = reader.ReadDict(at + 44, (offset) => ReadKeyShape(view, offset)),
        };
        // Skin indices are read only when the offset at 40 is non-zero. Their count comes from the
        // 16-bit field at 20.
        long skin = reader.Offset(at + 40);
        if (skin != 0)
        {
            shape.SkinBoneIndices = Enumerable.Range(0, view.U16(at + 20)).Select(index => view.U16(skin + (index * 2))).ToList();
        }

        ReadRadii(reader, shape, at, meshCount);
        ReadBounds(reader, shape, at, nodeCount);
        return shape;
    }

    /// <summary>
    /// The index parameter is written at offset 12, which Read does not read back.
    /// </summary>
    public static void Write(WiiUWriter writer, Shape shape, VertexBuffer? buffer, int index)
    {
        ByteBuilder b = writer.Out;
        b.Bytes("FSHP"u8);
        writer.Name(shape.Name);
        b.U32(shape.Flags)
            .U16((ushort)index)
            .U16(shape.MaterialIndex)
            .U16(shape.BoneIndex)
            .U16(shape.VertexBufferIndex)
            .U16((ushort)shape.SkinBoneIndices.Count)
            .U8(shape.VertexSkinCount)
            .U8((byte)shape.Meshes.Count)
            .U8((byte)shape.KeyShapes.Count)
            .U8(shape.TargetAttribCount)
            .U16((ushort)shape.SubMeshBoundingNodes.Count);
        // Offset 28 holds either a radius-array reference or, before 4.5, the first radius inline,
        // with 0 used when the list is empty.
        if (writer.AtLeast(RadiiArrayVersion))
        {
            writer.Custom(shape.Radii.Count == 0 ? null : shape.Radii, () => WriteFloats(b, shape.Radii));
        }
        else
        {
            b.F32(shape.Radii.Count > 0 ? shape.Radii[0] : 0);
        }

        // The buffer comes from ModelCodec.BufferOf and is null when the shape's vertex buffer
        // index is out of range.
        writer.Item(buffer, -1, (vertices, bufferIndex) => VertexBufferCodec.Write(writer, vertices, bufferIndex));
        writer.List(shape.Meshes, (mesh, meshIndex) => MeshCodec.Write(writer, mesh, meshIndex), pointWhenEmpty: false);
        object? indices = writer.Array(() => WriteShorts(b, shape.SkinBoneIndices));
        writer.Dict(shape.KeyShapes, (key, _) => WriteKeyShape(b, key));
        // Bounds fill offset 48 onward. With no nodes, only the boundings slot is written, landing
        // at 48, which is where ReadBounds looks when the node count is zero.
        WriteBounds(writer, shape);
        b.U32(0);

        writer.Place(shape.Meshes, shape.KeyShapes);
        writer.PlaceValues(shape.KeyShapes);
        // The deferred arrays follow in this order after the key shapes, and each mesh's own
        // children come after them.
        writer.Place(indices, shape.SubMeshBoundingNodes, shape.SubMeshBoundings, shape.SubMeshBoundingIndices, shape.Radii);
        foreach (Mesh mesh in shape.Meshes)
        {
            MeshCodec.PlaceChildren(writer, mesh);
        }
    }

    private static void ReadRadii(WiiUReader reader, Shape shape, long at, int meshCount)
    {
        if (!reader.AtLeast(RadiiArrayVersion))
        {
            // Versions before 4.5 store a single shared radius scalar.
            shape.Radii = [reader.View.F32(at + 28)];
            return;
        }

        long radii = reader.Offset(at + 28);
        if (radii != 0)
        {
            // One float per mesh. A zero offset leaves Radii at the Shape default.
            shape.Radii = Enumerable.Range(0, meshCount).Select(index => reader.View.F32(radii + (index * 4))).ToList();
        }
    }

    private static void ReadBounds(WiiUReader reader, Shape shape, long at, int nodeCount)
    {
        ByteView view = reader.View;
        // Without nodes there is one bounding per mesh and per sub-mesh: two meshes with three
        // sub-meshes each give 2 + 6 = 8. Older files use 2 plus the first mesh's sub-mesh count,
        // so at least one mesh must have been read.
        if (nodeCount == 0)
        {
            int count = reader.AtLeast(RadiiArrayVersion)
                ? shape.Meshes.Count + shape.Meshes.Sum(mesh => mesh.SubMeshes.Count)
                : 2 + shape.Meshes[0].SubMeshes.Count;
            shape.SubMeshBoundings = ReadBoundings(view, reader.Offset(at + 48), count);
            return;
        }

        // With nodes, offsets 48, 52 and 56 hold the node array, the boundings and the per-node
        // indices, each nodeCount entries long.
        shape.SubMeshBoundingNodes = reader.ReadList(at + 48, nodeCount, NodeSize, (offset) => ReadNode(view, offset));
        shape.SubMeshBoundings = ReadBoundings(view, reader.Offset(at + 52), nodeCount);
        long indices = reader.Offset(at + 56);
        if (indices != 0)
        {
            shape.SubMeshBoundingIndices = Enumerable
                .Range(0, nodeCount)
                .Select(index => view.U16(indices + (index * 2)))
                .ToList();
        }
    }

    private static void WriteBounds(WiiUWriter writer, Shape shape)
    {
        ByteBuilder b = writer.Out;
        if (shape.SubMeshBoundingNodes.Count > 0)
        {
            writer.Records(shape.SubMeshBoundingNodes, (node, _) => WriteNode(b, node), pointWhenEmpty: false);
        }
        writer.Custom(shape.SubMeshBoundings.Count == 0 ? null : shape.SubMeshBoundings, () => WriteBoundings(b, shape.SubMeshBoundings));
        if (shape.SubMeshBoundingNodes.Count > 0)
        {
            writer.Custom(shape.SubMeshBoundingIndices.Count == 0 ? null : shape.SubMeshBoundingIndices, () => WriteShorts(b, shape.SubMeshBoundingIndices));
        }
    }

    private static List<Bounding> ReadBoundings(ByteView view, long at, int count)
    {
        var values = new List<Bounding>(count);
        // A zero offset yields an empty list rather than an error.
        if (at == 0)
        {
            return values;
        }
        for (int index = 0; index < count; index++)
        {
            // Each record is 24 bytes, center then extent, so entry 2 starts at at + 48.
            long offset = at + (index * BoundingSize);
            values.Add(new Bounding(
                new Vector3(view.F32(offset), view.F32(offset + 4), view.F32(offset + 8)),
                new Vector3(view.F32(offset + 12), view.F32(offset + 16), view.F32(offset + 20))));
        }
        return values;
    }

    private static void WriteBoundings(ByteBuilder o, List<Bounding> boundings)
    {
        foreach (Bounding bounding in boundings)
        {
            o.F32(bounding.Center.X).F32(bounding.Center.Y).F32(bounding.Center.Z)
                .F32(bounding.Extent.X).F32(bounding.Extent.Y).F32(bounding.Extent.Z);
        }
    }

    /// <summary>
    /// Six 16-bit fields make up the 12-byte NodeSize record.
    /// </summary>
    private static BoundingNode ReadNode(ByteView view, long at) => new()
    {
        LeftChildIndex = view.U16(at),
        RightChildIndex = view.U16(at + 2),
        Unknown = view.U16(at + 4),
        NextSibling = view.U16(at + 6),
        SubMeshIndex = view.U16(at + 8),
        SubMeshCount = view.U16(at + 10),
    };

    private static void WriteNode(ByteBuilder o, BoundingNode node) => o
        .U16(node.LeftChildIndex)
        .U16(node.RightChildIndex)
        .U16(node.Unknown)
        .U16(node.NextSibling)
        .U16(node.SubMeshIndex)
        .U16(node.SubMeshCount);

    /// <summary>
    /// A key shape is 24 raw bytes copied out of the view: 20 attribute index bytes, then 4 offset
    /// bytes.
    /// </summary>
    private static KeyShape ReadKeyShape(ByteView view, long at) => new()
    {
        TargetAttribIndices = view.Slice(at, 20).Span.ToArray(),
        TargetAttribIndexOffsets = view.Slice(at + 20, 4).Span.ToArray(),
    };

    private static void WriteKeyShape(ByteBuilder o, KeyShape key) => o
        .Bytes(key.TargetAttribIndices)
        .Bytes(key.TargetAttribIndexOffsets);

    private static void WriteFloats(ByteBuilder o, List<float> values)
    {
        foreach (float value in values)
        {
            o.F32(value);
        }
    }

    private static void WriteShorts(ByteBuilder o, List<ushort> values)
    {
        foreach (ushort value in values)
        {
            o.U16(value);
        }
    }
}
