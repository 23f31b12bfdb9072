/*
 * Decodes and encodes the FMDL model header and hands the skeleton, vertex buffers, shapes,
 * materials and user data to their own codecs. Read follows references stored at fixed header
 * positions. Write emits the header in the same field order, then calls Place and PlaceValues so
 * child data comes after it. Each shape is written with the vertex buffer its index selects, and
 * materials get the caller's texture dictionary.
 */
using BfresSharp.Binary;
using BfresSharp.Model;
using BfresSharp.Model.Geometry;
using BfresSharp.Model.Skeleton;
using BfresSharp.WiiU.IO;
using BfresSharp.WiiU.Common;

namespace BfresSharp.WiiU.Models;

/// <summary>
/// Model container codec.
/// </summary>
public static class ModelCodec
{
    /// <summary>
    /// Stride between vertex buffer records in the list read through header offset 16.
    /// </summary>
    private const int VertexBufferSize = 32;

    public static ResModel Read(WiiUReader reader, long at)
    {
        ByteView view = reader.View;
        return new ResModel
        {
            Name = reader.String(at + 4) ?? "",
            Path = reader.String(at + 8) ?? "",
            TotalVertexCount = view.U32(at + 40),
            Skeleton = reader.ReadOne(at + 12, (offset) => SkeletonCodec.Read(reader, offset)) ?? new Skeleton(),
            VertexBuffers = reader.ReadList(at + 16, view.U16(at + 32), VertexBufferSize, (offset) => VertexBufferCodec.Read(reader, offset)),
            Shapes = reader.ReadDict(at + 20, (offset) => ShapeCodec.Read(reader, offset)),
            Materials = reader.ReadDict(at + 24, (offset) => MaterialCodec.Read(reader, offset)),
            UserData = UserDataCodec.ReadDict(reader, at + 28),
        };
    }

    /// <summary>
    /// Write order must match the offsets Read uses: magic at 0, name at 4, path at 8, skeleton at
    /// 12, buffers at 16, shapes at 20, materials at 24 and user data at 28.
    /// </summary>
    public static void Write(WiiUWriter writer, ResModel model, ResDict<Model.Texture.Texture> textures)
    {
        ByteBuilder b = writer.Out;
        b.Bytes("FMDL"u8);
        writer.Name(model.Name);
        writer.Name(model.Path);

        writer.Item(model.Skeleton, -1, (skeleton, index) => SkeletonCodec.Write(writer, skeleton, index));
        writer.List(model.VertexBuffers, (buffer, index) => VertexBufferCodec.Write(writer, buffer, index));
        writer.Dict(model.Shapes, (shape, index) => ShapeCodec.Write(writer, shape, BufferOf(model, shape), index));
        writer.Dict(model.Materials, (material, index) => MaterialCodec.Write(writer, material, textures, index));
        UserDataCodec.WriteDict(writer, model.UserData);

        // The counts fill offsets 32 to 38, and the total vertex count lands at 40, where Read
        // takes the buffer count and the total.
        b.U16((ushort)model.VertexBuffers.Count)
            .U16((ushort)model.Shapes.Count)
            .U16((ushort)model.Materials.Count)
            .U16((ushort)model.UserData.Count)
            .U32(model.TotalVertexCount)
            .U32(0);

        writer.Place(model.VertexBuffers, model.Skeleton, model.Shapes, model.Materials, model.UserData);
        writer.PlaceValues(model.Shapes);
        foreach (VertexBuffer buffer in model.VertexBuffers)
        {
            VertexBufferCodec.PlaceChildren(writer, buffer);
        }
        writer.PlaceValues(model.Materials);
        writer.PlaceValues(model.UserData);
    }

    /// <summary>
    /// Returns null when a shape's index is past the end of the list. With two buffers, index 2
    /// yields null and the shape is written with no buffer.
    /// </summary>
    private static VertexBuffer? BufferOf(ResModel model, Shape shape) =>
        shape.VertexBufferIndex < model.VertexBuffers.Count ? model.VertexBuffers[shape.VertexBufferIndex] : null;
}
