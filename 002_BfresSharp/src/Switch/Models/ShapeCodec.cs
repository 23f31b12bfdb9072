/*
 * Converts shape records between their binary layout and Shape objects, using one of two layouts
 * chosen by profile.Modern. The two layouts differ in header padding and in where the flags word
 * sits. Read follows the header's pointers to the submesh array or a cluster, then to skin bone
 * indices, key shapes with their dictionary, bounds and radii. Writing takes two calls:
 * WriteHeader emits the fixed record with placeholder pointer slots and returns them. WriteBody,
 * called later with those slots, writes each piece, aligns it to 8 and resolves the matching slot.
 */
using System.Linq;
using System.Numerics;

using BfresSharp.Binary;
using BfresSharp.Model.Geometry;
using BfresSharp.Switch.IO;

namespace BfresSharp.Switch.Models;

/// <summary>
/// Reads and writes shapes and the geometry under them. Shapes and key shapes are plain version-picked layouts; the
/// geometry is a cluster when its record asks for one and submeshes otherwise.
/// </summary>
public static class ShapeCodec {

    /// <summary>The shape record size of <paramref name="profile"/>.</summary>
    public static int Size(SwitchProfile profile) => profile.Modern ? 0x60 : 0x70;

    /// <summary>Reads the shape at <paramref name="at"/>, geometry and bounds included.</summary>
    public static Shape Read(SwitchReader reader, long at) {
        var view = reader.View;
        var profile = reader.Profile;
        // Modern records open with the magic and a flags word (8 bytes), while older ones have the
        // magic and 12 zero bytes, so their pointer block starts at 16.
        long header = at + (profile.Modern ? 8 : 16);
        // The counts block follows the 0x48-byte pointer block; older layouts put the 4-byte flags
        // word first, shifting the counts by 4. Its first U16, the shape index, is not kept on the
        // Shape, and WriteHeader takes it as a parameter instead.
        long fields = header + 0x48 + (profile.Modern ? 0 : 4);
        int skinBoneCount = view.U16(fields + 0x8), lodCount = view.U8(fields + 0xB);
        var shape = new Shape() {
            Name = reader.String(header) ?? "",
            Flags = view.U32(profile.Modern ? at + 4 : header + 0x48),
            MaterialIndex = view.U16(fields + 0x2), BoneIndex = view.U16(fields + 0x4),
            VertexBufferIndex = view.U16(fields + 0x6), VertexSkinCount = view.U8(fields + 0xA), TargetAttribCount = view.U8(fields + 0xD),
            Reserved = profile.Modern ? view.U16(fields + 0xE) : (ushort) 0
        };
        // Pointer order matches WriteHeader: name, vertex buffer, meshes or cluster at +0x10, skin
        // bones at +0x18, key shapes at +0x20, their dictionary at +0x28, bounds at +0x30 and
        // radii at +0x38.
        long lod = reader.Pointer(header + 0x10), skinBones = reader.Pointer(header + 0x18);
        shape.KeyShapes = reader.ReadDict(header + 0x28, header + 0x20, 24, offset => ReadKeyShape(view, offset));
        // A set geometry pointer with a zero mesh count means the pointer targets a cluster.
        // WriteHeader produces exactly this, because a clustered shape has no Meshes and so writes
        // a count of 0.
        if (lod != 0 && lodCount == 0) shape.Cluster = ClusterMeshCodec.Read(reader, lod);
        else if (lod != 0) shape.Meshes = reader.ReadArray(lod, lodCount, MeshCodec.Size, offset => MeshCodec.Read(reader, offset)).ToList();
        if (skinBones != 0) shape.SkinBoneIndices = reader.ReadArray(skinBones, skinBoneCount, 2, offset => view.U16(offset)).ToList();
        // Bounds are read after the geometry because their count depends on whether a cluster or
        // submeshes were found.
        ReadBoundings(reader, shape, header);
        ReadRadii(reader, shape, reader.Pointer(header + 0x38), lodCount > 0 || shape.Cluster != null, skinBoneCount);
        return shape;
    }

    /// <summary>
    /// The header slots: submeshes, the cluster, skin bone indices, key shapes and their dictionary, and bounds.
    /// </summary>
    public readonly record struct Slots(int Meshes, int SkinBoneIndices, int KeyShapes, int KeyShapeDict, int Boundings, int Radii);

    /// <summary>
    /// Writes the shape's header with its geometry and bound slots still to fill and returns them.
    /// </summary>
    public static Slots WriteHeader(SwitchWriter writer, Shape shape, long vertexBuffer, int index) {
        var profile = writer.Profile;
        writer.Out.Bytes("FSHP"u8);
        if (profile.Modern) writer.Out.U32(shape.Flags); else writer.Out.Zeros(12);
        writer.StringPointer(shape.Name);
        writer.Pointer(vertexBuffer);
        int meshes = writer.Pointer(), skinBones = writer.Pointer();
        bool hasKeyShapes = shape.KeyShapes.Count > 0;
        // Without key shapes, both slots are written as unlisted zeros rather than reserved
        // pointers, and WriteKeyShapes returns before touching them.
        int keyShapes = hasKeyShapes ? writer.Pointer() : writer.Unlisted(0);
        int keyShapeDict = hasKeyShapes ? writer.Pointer() : writer.Unlisted(0);
        var slots = new Slots(meshes, skinBones, keyShapes, keyShapeDict, writer.Pointer(), writer.Pointer());
        writer.Unlisted(0);
        // Older layouts put the flags here, at header+0x48, which is where Read looks for them.
        if ( !profile.Modern ) writer.Out.U32(shape.Flags);
        writer.Out.U16((ushort) index).U16(shape.MaterialIndex).U16(shape.BoneIndex)
            .U16(shape.VertexBufferIndex).U16((ushort) shape.SkinBoneIndices.Count).U8(shape.VertexSkinCount)
            .U8((byte) shape.Meshes.Count).U8((byte) shape.KeyShapes.Count).U8(shape.TargetAttribCount);
        // Modern records end with the reserved U16 at 0x60 bytes in total; older ones pad with 6
        // zeros to reach 0x70.
        if (profile.Modern)
            writer.Out.U16(shape.Reserved);
        else
            writer.Out.Zeros(6);

        return slots;
    }

    /// <summary>
    /// Writes a shape's geometry, its skin bone indices, its bounds, and its key shapes, resolving the slots
    /// <see cref="WriteHeader"/> reserved.
    /// </summary>
    public static void WriteBody(SwitchWriter writer, Shape shape, Slots slots, SwitchBufferLayout layout) {
        // Mesh headers, or the cluster header, are written one after another from the resolved
        // slot, which is where Read expects lodCount records of MeshCodec.Size. Their own slots
        // are filled at the end of this method.
        if (shape.Meshes.Count > 0 || shape.Cluster != null) writer.Align(8).Resolve(slots.Meshes);
        var meshSlots = shape.Meshes.Select(mesh => MeshCodec.WriteHeader(writer, mesh, layout.FaceOffset(mesh))).ToList();
        var clusterSlots = shape.Cluster == null ? (ClusterMeshCodec.Slots?) null : ClusterMeshCodec.WriteHeader(writer, shape.Cluster);
        // Older layouts resolve the skin bone slot even when the list is empty, so that pointer
        // gets an address in every older-layout shape.
        if (shape.SkinBoneIndices.Count > 0 || !writer.Profile.Modern) {
            writer.Align(8).Resolve(slots.SkinBoneIndices);
        }
        foreach (ushort bone in shape.SkinBoneIndices)
            writer.Out.U16(bone);
        if (shape.SubMeshBoundings.Count > 0) {
            writer.Align(8).Resolve(slots.Boundings);
            foreach (var box in shape.SubMeshBoundings) WriteBounding(writer, box);
        }
        WriteKeyShapes(writer, shape, slots);
        WriteRadii(writer, shape, slots);
        // Cluster and submesh bodies come last, after every piece the shape header itself points
        // to.
        if (shape.Cluster != null && clusterSlots.HasValue)
            ClusterMeshCodec.WriteBody(writer, shape.Cluster, clusterSlots.Value, layout.ClusterOffset(shape.Cluster));
        for (int i = 0; i < shape.Meshes.Count; i++) {
            MeshCodec.WriteSubMeshes(writer, shape.Meshes[i], meshSlots[i]);
            MeshCodec.WriteBufferRecords(writer, shape.Meshes[i], meshSlots[i]);
        }
    }

    private static void WriteKeyShapes(SwitchWriter writer, Shape shape, Slots slots) {
        if (shape.KeyShapes.Count == 0) return;
        writer.Align(8).Resolve(slots.KeyShapes);
        // Each key shape writes 20 index bytes and then 4 offset bytes, the 24-byte stride that
        // ReadKeyShape and Read's dictionary read rely on.
        foreach (var key in shape.KeyShapes.Values)
            writer.Out.Bytes(key.TargetAttribIndices).Bytes(key.TargetAttribIndexOffsets);
        writer.Align(8).Resolve(slots.KeyShapeDict);
        SwitchDictCodec.Write(writer, shape.KeyShapes);
    }

    private static void WriteRadii(SwitchWriter writer, Shape shape, Slots slots) {
        // Both lists share one slot. ReadRadii fills only one of them, chosen by version, so a
        // shape that was read writes back in the same form.
        if (shape.Radii.Count == 0 && shape.BoundingRadii.Count == 0) return;
        writer.Align(8).Resolve(slots.Radii);
        foreach (float radius in shape.Radii) writer.Out.F32(radius);
        foreach (var radius in shape.BoundingRadii) writer.Out.F32(radius.X).F32(radius.Y).F32(radius.Z).F32(radius.W);
    }

    /// <summary>
    /// Center then extent, 24 bytes, matching ReadBoundings' stride and its Vector reads at +0 and
    /// +0xC.
    /// </summary>
    private static void WriteBounding(SwitchWriter writer, Bounding box) {
        writer.Out.F32(box.Center.X).F32(box.Center.Y).F32(box.Center.Z)
            .F32(box.Extent.X).F32(box.Extent.Y).F32(box.Extent.Z);
    }

    private static void ReadBoundings(SwitchReader reader, Shape shape, long header) {
        long at = reader.Pointer(header + 0x30);
        // One bound per indexed piece: the cluster when there is one, otherwise each submesh and its mesh.
        int count = shape.Cluster != null ? 1 : shape.Meshes.Sum(mesh => mesh.SubMeshes.Count + 1);
        // For two meshes with 3 and 1 submeshes, count is (3+1)+(1+1) = 6, read as six 24-byte
        // records.
        if (at == 0 || count == 0) return;
        var view = reader.View;
        shape.SubMeshBoundings = reader.ReadArray(at, count, 24, offset =>
            new Bounding(Vector(view, offset), Vector(view, offset + 0xC))).ToList();
    }

    private static void ReadRadii(SwitchReader reader, Shape shape, long radii, bool hasGeometry, int skinCount) {
        // Radii are skipped when the shape has neither meshes nor a cluster, even if the pointer
        // is set.
        if (radii == 0 || !hasGeometry) return;
        var view = reader.View;
        if (reader.Profile.Version.Major >= 10) {
            // At least one Vector4 is read: a skinCount of 0 gives one entry, while 4 skin bones
            // give four.
            int count = System.Math.Max(skinCount, 1);
            shape.BoundingRadii = reader.ReadArray(radii, count, 16, offset =>
                new Vector4(view.F32(offset), view.F32(offset + 4), view.F32(offset + 8), view.F32(offset + 12))).ToList();
        }
        else {
            // Older versions store one float radius per mesh.
            shape.Radii = reader.ReadArray(radii, shape.Meshes.Count, 4, offset => view.F32(offset)).ToList();
        }
    }

    private static KeyShape ReadKeyShape(ByteView view, long at) => new() {
        TargetAttribIndices = view.Slice(at, 20).Span.ToArray(),
        TargetAttribIndexOffsets = view.Slice(at + 20, 4).Span.ToArray()
    };

    private static Vector3 Vector(ByteView view, long at) => new(view.F32(at), view.F32(at + 4), view.F32(at + 8));
}
