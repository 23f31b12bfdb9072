using BfresSharp.Binary;
using BfresSharp.Model.Material;
using BfresSharp.Switch.IO;

namespace BfresSharp.Switch.Models;

/// <summary>Native legacy <c>ResSampler</c> codec. The same 32-byte layout is used by v0.9.</summary>
public static class SamplerCodec
{
	/// <summary>Extracted v0.8/v0.9 sampler size.</summary>
	public const int Size = 32;
	/// <summary>Reads one native sampler. The 12 reserved bytes are discarded.</summary>
	public static Sampler Read(SwitchReader reader, long at)
	{
		ByteView view = reader.View;
		// Layout: wrap U, V, W, compare, border and anisotropy as one byte each, U16 filter flags
		// at +6, then min LOD, max LOD and LOD bias as floats at +8, +12 and +16.
		return new Sampler
		{
			WrapU = (TexWrap)view.U8(at),
			WrapV = (TexWrap)view.U8(at + 1),
			WrapW = (TexWrap)view.U8(at + 2),
			CompareFunc = (TexCompare)view.U8(at + 3),
			Border = (TexBorder)view.U8(at + 4),
			Anisotropy = (TexAnisotropy)view.U8(at + 5),
			FilterFlags = view.U16(at + 6),
			MinLod = view.F32(at + 8),
			MaxLod = view.F32(at + 12),
			LodBias = view.F32(at + 16),
		};
	}

	/// <summary>Writes one extracted 32-byte v0.8/v0.9 sampler.</summary>
	public static void Write(SwitchWriter writer, Sampler sampler)
	{
		// Field order must match Read. The 12 trailing zeros pad the sampler to its 32 bytes, and
		// any reserved content read earlier is lost.
		writer.Out.U8((byte)sampler.WrapU)
			.U8((byte)sampler.WrapV)
			.U8((byte)sampler.WrapW)
			.U8((byte)sampler.CompareFunc)
			.U8((byte)sampler.Border)
			.U8((byte)sampler.Anisotropy)
			.U16(sampler.FilterFlags)
			.F32(sampler.MinLod)
			.F32(sampler.MaxLod)
			.F32(sampler.LodBias)
			.Zeros(12);
	}
}
