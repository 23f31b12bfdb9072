using System;

namespace BfresSharp.Model.Material;

/// <summary>
/// One named value or list of values attached to a <see cref="Material"/>.
/// Each instance holds one of three typed arrays, selected by <see cref="Type"/>.
/// </summary>
public sealed class RenderInfo
{
	/// <summary>The render info's name.</summary>
	public string Name { get; set; } = "";

	/// <summary>Hash of <see cref="Name"/>.</summary>
	public ulong NameHash { get; set; }

	/// <summary>Data offset, or <c>-1</c> if none is set.</summary>
	public int DataOffset { get; set; } = -1;

	/// <summary>Which of the typed payloads is active.</summary>
	public RenderInfoType Type { get; private set; }

	/// <summary>Integer payload for <see cref="RenderInfoType.Int32"/>.</summary>
	public int[] Ints { get; private set; } = Array.Empty<int>();

	/// <summary>Float payload for <see cref="RenderInfoType.Single"/>.</summary>
	public float[] Floats { get; private set; } = Array.Empty<float>();

	/// <summary>String payload for <see cref="RenderInfoType.String"/>.</summary>
	public string[] Strings { get; private set; } = Array.Empty<string>();

	/// <summary>Element count of the currently-active variant.</summary>
	public int Count => Type switch
	{
		RenderInfoType.Int32 => Ints.Length,
		RenderInfoType.Single => Floats.Length,
		_ => Strings.Length,
	};

	/// <summary>Overwrites the payload as an Int32 render info.</summary>
	public void SetValue(int[] values)
	{
		// Type is switched first and the other two arrays are reset to empty, so only one payload
		// can hold data and Count reads that one. The caller's array is kept by reference, so
		// later edits to it show through, and a null array makes Count throw.
		Type = RenderInfoType.Int32;
		Ints = values;
		Floats = Array.Empty<float>();
		Strings = Array.Empty<string>();
	}

	/// <summary>Overwrites the payload as a Single render info.</summary>
	public void SetValue(float[] values)
	{
		// Same rule as the Int32 overload: afterwards only Floats can hold data.
		Type = RenderInfoType.Single;
		Floats = values;
		Ints = Array.Empty<int>();
		Strings = Array.Empty<string>();
	}

	/// <summary>Overwrites the payload as a String render info.</summary>
	public void SetValue(string[] values)
	{
		// Same rule. Count falls back to Strings for any Type other than Int32 or Single.
		Type = RenderInfoType.String;
		Strings = values;
		Ints = Array.Empty<int>();
		Floats = Array.Empty<float>();
	}
}
