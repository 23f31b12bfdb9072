/*
 * Reads and writes the shader assign header, the 20-byte shader parameter record and the 24-byte
 * sampler record. Assign and parameter writes mirror the offsets their readers use. The sampler
 * reader takes only the registers, while the writer also emits a name and its index.
 */
using BfresSharp.Binary;
using BfresSharp.Model.Material;
using BfresSharp.WiiU.IO;

namespace BfresSharp.WiiU.Models;

/// <summary>
/// Shader assign, parameter and sampler structures.
/// </summary>
public static class ShaderCodec
{
    public const int ParamSize = 0x14;
    public const int SamplerSize = 0x18;

    public static ShaderAssign ReadAssign(WiiUReader reader, long at)
    {
        ByteView view = reader.View;
        return new ShaderAssign
        {
            ShaderArchiveName = reader.String(at) ?? "",
            ShadingModelName = reader.String(at + 4) ?? "",
            Revision = view.U32(at + 8),
            AttribAssigns = reader.ReadNameDict(at + 16),
            SamplerAssigns = reader.ReadNameDict(at + 20),
            ShaderOptions = reader.ReadNameDict(at + 24),
        };
    }

    public static void WriteAssign(WiiUWriter writer, ShaderAssign assign)
    {
        writer.Name(assign.ShaderArchiveName);
        writer.Name(assign.ShadingModelName);
        // The two count bytes and the 16-bit option count fill offset 12, which Read skips. The
        // byte casts keep only the low 8 bits, so 256 attribute assigns are written as 0.
        writer.Out.U32(assign.Revision)
            .U8((byte)assign.AttribAssigns.Count)
            .U8((byte)assign.SamplerAssigns.Count)
            .U16((ushort)assign.ShaderOptions.Count);
        writer.NameDict(assign.AttribAssigns);
        writer.NameDict(assign.SamplerAssigns);
        writer.NameDict(assign.ShaderOptions);
        writer.Place(assign.AttribAssigns, assign.SamplerAssigns, assign.ShaderOptions);
    }

    public static ShaderParam ReadParam(WiiUReader reader, long at)
    {
        ByteView view = reader.View;
        var param = new ShaderParam
        {
            Name = reader.String(at + 16) ?? "",
            Type = (ShaderParamType)view.U8(at),
            DataOffset = view.U16(at + 2),
            UniformOffset = view.I32(at + 4),
            CallbackPointer = view.U32(at + 8),
            DependedIndex = view.U16(at + 12),
            DependIndex = view.U16(at + 14),
        };
        // Byte 1 holds data size plus padding. With a DataSize of 12 and a stored 16, the padding
        // is 4; a stored value below DataSize clamps to 0.
        param.PaddingLength = Math.Max(0, view.U8(at + 1) - param.DataSize);
        return param;
    }

    public static void WriteParam(WiiUWriter writer, ShaderParam param)
    {
        // These 16 bytes of fields plus the 4-byte name slot make up ParamSize.
        writer.Out.U8((byte)param.Type)
            .U8((byte)(param.DataSize + param.PaddingLength))
            .U16(param.DataOffset)
            .U32((uint)param.UniformOffset)
            .U32(param.CallbackPointer)
            .U16(param.DependedIndex)
            .U16(param.DependIndex);
        writer.Name(param.Name);
    }

    public static Sampler ReadSampler(WiiUReader reader, long at)
    {
        ByteView view = reader.View;
        // Registers are three uints; the fourth dword is skipped padding.
        return new Sampler { Registers = [view.U32(at), view.U32(at + 4), view.U32(at + 8)] };
    }

    public static void WriteSampler(WiiUWriter writer, Sampler sampler, string name, int index)
    {
        // A register array of any length other than three is replaced by zeros, so the record
        // keeps its fixed size.
        uint[] registers = sampler.Registers.Length == 3 ? sampler.Registers : [0, 0, 0];
        writer.Out.U32(registers[0]).U32(registers[1]).U32(registers[2]).U32(0);
        writer.Name(name);
        // The index byte and three zero bytes end the record at SamplerSize: 12 register bytes, 4
        // padding, 4 for the name and 4 here.
        writer.Out.U8((byte)index).Zeros(3);
    }
}
