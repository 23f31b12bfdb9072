using BfresSharp.Gx2;

using System.Numerics;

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
	private uint hf;

	public AlphaControl(uint value) => hf = value;

	public uint Value { readonly get => hf; set => hf = value; }

	/// <summary>Alpha test comparison function.</summary>
	public GX2CompareFunction AlphaFunc { readonly get => (GX2CompareFunction)Bits.Get(Value, 0, 3); set => Value = Bits.Set(Value, 0, 3, (uint)value); }

	/// <summary>When <see langword="false"/>, all fragments pass the alpha test.</summary>
	public bool AlphaTestEnabled { readonly get => Bits.Get(Value, 3); set => Value = Bits.Set(Value, 3, value); }
}
