using BfresSharp.Gx2;

namespace BfresSharp.Model.Material;

internal static class Bits
{
	public static bool Get(uint value, int bit) => ((value >> bit) & 1) != 0;

	public static uint Set(uint value, int bit, bool on) => on ? value | (1u << bit) : value & ~(1u << bit);

	public static uint Get(uint value, int bit, int width) => (value >> bit) & ((1u << width) - 1);

	/// <summary>
	/// Width must be below 32. In C#, 1u &lt;&lt; 32 shifts by 0, so the mask would come out as
	/// zero.
	/// </summary>
	public static uint Set(uint value, int bit, int width, uint field)
	{
		uint mask = ((1u << width) - 1) << bit;
		// Field bits above width are dropped by the mask. Example: Set(0, 0, 3, 9) gives 1.
		return value & ~mask | ((field << bit) & mask);
	}
}

/// <summary>
/// Alpha-control word: bits 0–2 hold the compare function and bit 3 the test enable. The setters
/// keep all other bits.
/// </summary>
public struct AlphaControl
{
	private uint _value;

	public AlphaControl(uint value) => _value = value;

	public uint Value { readonly get => _value; set => _value = value; }

	/// <summary>Alpha test comparison function.</summary>
	public GX2CompareFunction AlphaFunc { readonly get => (GX2CompareFunction)Bits.Get(Value, 0, 3); set => Value = Bits.Set(Value, 0, 3, (uint)value); }

	/// <summary>When <see langword="false"/>, all fragments pass the alpha test.</summary>
	public bool AlphaTestEnabled { readonly get => Bits.Get(Value, 3); set => Value = Bits.Set(Value, 3, value); }
}

/// <summary>
/// Polygon-control word (GX2's PA_SU_SC_MODE_CNTL): bit 2 the front face, bit 3 the polygon-mode
/// enable, bits 5–7 and 8–10 the front and back polygon modes. <see cref="Value"/> keeps every bit,
/// including the cull and offset flags that have no property here, so a read word is written back unchanged.
/// </summary>
public struct PolygonControl
{
	private uint _value;

	public PolygonControl(uint value) => _value = value;

	public uint Value { readonly get => _value; set => _value = value; }

	/// <summary>Which winding faces the viewer.</summary>
	public GX2FrontFaceMode FrontFace { readonly get => (GX2FrontFaceMode)Bits.Get(Value, 2, 1); set => Value = Bits.Set(Value, 2, 1, (uint)value); }

	/// <summary>When <see langword="false"/>, the two polygon modes are ignored and triangles are filled.</summary>
	public bool PolygonModeEnabled { readonly get => Bits.Get(Value, 3); set => Value = Bits.Set(Value, 3, value); }

	/// <summary>How front-facing polygons are drawn.</summary>
	public GX2PolygonMode PolygonModeFront { readonly get => (GX2PolygonMode)Bits.Get(Value, 5, 3); set => Value = Bits.Set(Value, 5, 3, (uint)value); }

	/// <summary>How back-facing polygons are drawn.</summary>
	public GX2PolygonMode PolygonModeBack { readonly get => (GX2PolygonMode)Bits.Get(Value, 8, 3); set => Value = Bits.Set(Value, 8, 3, (uint)value); }
}

/// <summary>
/// Color-control word: bits 16–23 hold the logic op. The other bits (multi-write, buffer enable,
/// blend mask) stay in <see cref="Value"/> untouched so the word round-trips.
/// </summary>
public struct ColorControl
{
	private uint _value;

	public ColorControl(uint value) => _value = value;

	public uint Value { readonly get => _value; set => _value = value; }

	/// <summary>The raster operation applied between source and destination colour.</summary>
	public GX2LogicOp LogicOp { readonly get => (GX2LogicOp)Bits.Get(Value, 16, 8); set => Value = Bits.Set(Value, 16, 8, (uint)value); }
}

/// <summary>
/// Blend-control word: the colour factors and combine in bits 0–12, the alpha ones in bits 16–28,
/// and bit 29 to blend alpha with its own factors. Bits outside the fields are kept in <see cref="Value"/>.
/// </summary>
public struct BlendControl
{
	private uint _value;

	public BlendControl(uint value) => _value = value;

	public uint Value { readonly get => _value; set => _value = value; }

	/// <summary>Factor applied to the source colour.</summary>
	public GX2BlendFunction ColorSourceBlend { readonly get => (GX2BlendFunction)Bits.Get(Value, 0, 5); set => Value = Bits.Set(Value, 0, 5, (uint)value); }

	/// <summary>How the weighted source and destination colours combine.</summary>
	public GX2BlendCombine ColorCombine { readonly get => (GX2BlendCombine)Bits.Get(Value, 5, 3); set => Value = Bits.Set(Value, 5, 3, (uint)value); }

	/// <summary>Factor applied to the destination colour.</summary>
	public GX2BlendFunction ColorDestinationBlend { readonly get => (GX2BlendFunction)Bits.Get(Value, 8, 5); set => Value = Bits.Set(Value, 8, 5, (uint)value); }

	/// <summary>Factor applied to the source alpha when <see cref="SeparateAlphaBlend"/> is set.</summary>
	public GX2BlendFunction AlphaSourceBlend { readonly get => (GX2BlendFunction)Bits.Get(Value, 16, 5); set => Value = Bits.Set(Value, 16, 5, (uint)value); }

	/// <summary>How the weighted source and destination alphas combine.</summary>
	public GX2BlendCombine AlphaCombine { readonly get => (GX2BlendCombine)Bits.Get(Value, 21, 3); set => Value = Bits.Set(Value, 21, 3, (uint)value); }

	/// <summary>Factor applied to the destination alpha.</summary>
	public GX2BlendFunction AlphaDestinationBlend { readonly get => (GX2BlendFunction)Bits.Get(Value, 24, 5); set => Value = Bits.Set(Value, 24, 5, (uint)value); }

	/// <summary>When <see langword="false"/>, alpha is blended with the colour factors and the three alpha fields are ignored.</summary>
	public bool SeparateAlphaBlend { readonly get => Bits.Get(Value, 29); set => Value = Bits.Set(Value, 29, value); }
}
