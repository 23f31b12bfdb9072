using System;

namespace BfresSharp.Model.Material;

/// <summary>
/// A texture sampler — the filtering / wrapping configuration the shader
/// applies when sampling a texture.
/// </summary>
public sealed class Sampler
{
	/// <summary>Raw sampler register words (captured for passthrough).</summary>
	public uint[] Registers { get; set; } = Array.Empty<uint>();

	/// <summary>How the texture repeats in U. See <see cref="TexWrap"/> for the enum mapping.</summary>
	public TexWrap WrapU { get; set; }

	/// <summary>How the texture repeats in V.</summary>
	public TexWrap WrapV { get; set; }

	/// <summary>How the texture repeats in W.</summary>
	public TexWrap WrapW { get; set; } = TexWrap.Clamp;

	/// <summary>
	/// Packed filter word. Bit layout:
	/// - bits 0–1: mip filter
	/// - bits 2–3: magnification filter
	/// - bits 4–5: minification filter
	/// </summary>
	public ushort FilterFlags { get; set; } = 0x2A;

	/// <summary>Comparison function used for depth-texture sampling.</summary>
	public TexCompare CompareFunc { get; set; }

	/// <summary>Border colour used when border wrapping is active.</summary>
	public TexBorder Border { get; set; }

	/// <summary>Anisotropic filter strength.</summary>
	public TexAnisotropy Anisotropy { get; set; } = TexAnisotropy.Ratio1;

	/// <summary>Minimum mipmap LOD the filter clamps to.</summary>
	public float MinLod { get; set; }

	/// <summary>Maximum mipmap LOD the filter clamps to.</summary>
	public float MaxLod { get; set; } = 13f;

	/// <summary>Bias added to the computed mipmap LOD before clamping to <see cref="MinLod"/> / <see cref="MaxLod"/>.</summary>
	public float LodBias { get; set; }

	/// <summary>
	/// Magnification filter (upscaling a mip to cover more screen pixels).
	/// See <see cref="TexFilter"/>.
	/// </summary>
	public TexFilter Expand
	{
		// Default FilterFlags 0x2A = 0b10_10_10 reads 2 for Mip, Expand and Shrink alike.
		get => (TexFilter)((FilterFlags & ExpandMask) >> 2);
		// The incoming value is not masked, so only TexFilter values 0–3 stay inside bits 2–3. A
		// larger value also sets bits of the neighbouring fields.
		set => FilterFlags = (ushort)((FilterFlags & ~ExpandMask) | ((byte)value << 2));
	}

	/// <summary>Minification filter (downscaling a mip for a surface covering fewer screen pixels).</summary>
	public TexFilter Shrink
	{
		get => (TexFilter)((FilterFlags & ShrinkMask) >> 4);
		// Same rule: only values 0–3 fit bits 4–5.
		set => FilterFlags = (ushort)((FilterFlags & ~ShrinkMask) | ((byte)value << 4));
	}

	/// <summary>Mipmap-interpolation filter.</summary>
	public TexFilter Mip
	{
		get => (TexFilter)(FilterFlags & MipMask);
		// Same rule for bits 0–1. Other bits of FilterFlags are kept.
		set => FilterFlags = (ushort)((FilterFlags & ~MipMask) | (byte)value);
	}

	/// <summary>
	/// The three masks cover bits 0–1, 2–3 and 4–5 and do not overlap.
	/// </summary>
	private const ushort MipMask = 0b11;
	private const ushort ExpandMask = 0b00_00_11_00;
	private const ushort ShrinkMask = 0b00_11_00_00;
}
