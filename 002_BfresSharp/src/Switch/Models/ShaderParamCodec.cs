using BfresSharp.Model.Material;
using BfresSharp.Switch.IO;

namespace BfresSharp.Switch.Models;

/// <summary>
/// A shader parameter record: its name, its type, and where its value lives in the parameter block.
/// </summary>
public static class ShaderParamCodec {

    /// <summary>The record size.</summary>
    public const int Size = 0x20;

    /// <summary>Reads a parameter record.</summary>
    public static ShaderParam Read(SwitchReader reader, long at) {
        var view = reader.View;
        return new ShaderParam() {
            Name = reader.String(at + 0x08) ?? "",
            Type = (ShaderParamType) view.U8(at + 0x10),
            DataOffset = view.U16(at + 0x12),
            UniformOffset = view.I32(at + 0x14),
            DependedIndex = view.U16(at + 0x18),
            DependIndex = view.U16(at + 0x1A)
        };
    }

    /// <summary>Writes a parameter record.</summary>
    public static void Write(SwitchWriter writer, ShaderParam param) {
        // The record opens with an eight-byte field that is always written as zero.
        writer.Unlisted(0);
        writer.StringPointer(param.Name);
        // Data size is written from the parameter, though reading does not keep that byte.
        writer.Out.U8((byte) param.Type).U8((byte) param.DataSize).U16(param.DataOffset).U32((uint) param.UniformOffset)
            .U16(param.DependedIndex).U16(param.DependIndex).U32(0);
    }
}
