/*
 * Reads and writes the 56-byte mesh entry along with its sub-mesh ranges and its index-buffer size
 * record. Read follows the entry's pointers and slices the index bytes from the buffer base.
 * Writing is split: WriteHeader reserves pointer slots, and WriteSubMeshes and WriteBufferRecords
 * resolve them later.
 */
using System;
using System.Linq;

using BfresSharp.Binary;
using BfresSharp.Gx2;
using BfresSharp.Model.Geometry;
using BfresSharp.Switch.IO;

namespace BfresSharp.Switch.Models;

/// <summary>FMDL's 56-byte mesh entry.</summary>
public static class MeshCodec
{
    public const int Size = 56;
    public const int SizeRecordLength = 16;
    private const int BufferInfoWords = 9;
    private const int SizeRecordPadding = 32;

    /// <summary>
    /// A stored primitive value is an index into this table, not a GX2 enum value.
    /// </summary>
    private static readonly GX2PrimitiveType[] Primitives =
    [
        GX2PrimitiveType.Points, GX2PrimitiveType.Lines, GX2PrimitiveType.LineStrip,
        GX2PrimitiveType.Triangles, GX2PrimitiveType.TriangleStrip, GX2PrimitiveType.LinesAdjacency,
        GX2PrimitiveType.LineStripAdjacency, GX2PrimitiveType.TrianglesAdjacency,
        GX2PrimitiveType.TriangleStripAdjacency,
    ];

    public static Mesh Read(SwitchReader reader, long at)
    {
        ByteView view = reader.View;
        long subAt = reader.Pointer(at);
        long sizeRecord = reader.Pointer(at + 24);
        uint primitiveIndex = view.U32(at + 36);
        // An out-of-range primitive index falls back to Triangles.
        Mesh mesh = new()
        {
            PrimitiveType = primitiveIndex < Primitives.Length ? Primitives[primitiveIndex] : GX2PrimitiveType.Triangles,
            IndexFormat = (IndexFormat)view.U32(at + 40),
            FirstVertex = view.U32(at + 48),
        };
        int subMeshCount = view.U16(at + 52);
        if (subAt != 0)
        {
            // Each sub-mesh is 8 bytes: a 32-bit offset followed by a 32-bit count.
            mesh.SubMeshes = reader.ReadArray(subAt, subMeshCount, 8,
                offset => new SubMesh(view.U32(offset), view.U32(offset + 4))).ToList();
        }
        if (sizeRecord != 0)
        {
            mesh.BufferFlags = view.U32(sizeRecord + 4);
            int size = (int)view.U32(sizeRecord);
            // The index bytes start at the buffer base plus the face offset stored at entry offset
            // 32, and their length is the size record's first word.
            mesh.IndexData = view.Slice(reader.BufferBase + view.U32(at + 32), size).Memory;
        }
        return mesh;
    }

    public static Slots WriteHeader(SwitchWriter writer, Mesh mesh, uint faceOffset)
    {
        // The sub-mesh pointer is reserved first; Unknown and SizeRecord are set by the with
        // expression below.
        Slots slots = new(writer.Pointer(), 0, 0);
        writer.PoolPointer();
        int unknown = writer.Pointer();
        int sizeRecord = writer.Pointer();
        // A type missing from Primitives makes IndexOf return -1, which is stored as 0xFFFFFFFF
        // and mapped back to Triangles by Read.
        writer.Out.U32(faceOffset).U32((uint)Array.IndexOf(Primitives, mesh.PrimitiveType))
              .U32((uint)mesh.IndexFormat).U32((uint)mesh.IndexCount).U32(mesh.FirstVertex)
              .U16((ushort)mesh.SubMeshes.Count).U16(0);
        return slots with { Unknown = unknown, SizeRecord = sizeRecord };
    }

    public static void WriteSubMeshes(SwitchWriter writer, Mesh mesh, Slots slots)
    {
        if (mesh.SubMeshes.Count == 0)
        {
            return;
        }
        writer.Align(8).Resolve(slots.SubMeshes);
        foreach (SubMesh subMesh in mesh.SubMeshes)
        {
            writer.Out.U32(subMesh.Offset).U32(subMesh.Count);
        }
    }

    public static void WriteBufferRecords(SwitchWriter writer, Mesh mesh, Slots slots)
    {
        writer.Align(8).Resolve(slots.Unknown); // 9 unknown words
        writer.Out.Zeros(BufferInfoWords * 8);
        // No realignment is needed here, because the 72 zero bytes keep the 8-byte alignment.
        writer.Resolve(slots.SizeRecord);
        // The record is the size, the flags, then zero padding up to 16 bytes, plus 32 more bytes
        // when the profile is not modern: 16 or 48 bytes in all.
        writer.Out.U32((uint)mesh.IndexData.Length)
              .U32(mesh.BufferFlags)
              .Zeros(SizeRecordLength - 4 - 4 + (writer.Profile.Modern ? 0 : SizeRecordPadding));
    }

    public readonly record struct Slots(int SubMeshes, int Unknown, int SizeRecord);
}
