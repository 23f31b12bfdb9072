using System;
using System.Collections.Generic;

namespace BfresSharp.Model.Material;

/// <summary>
/// Maps a material's requests — which shader archive, vertex attributes,
/// samplers, and shader options it needs — to a shader program variant.
/// </summary>
public sealed class ShaderAssign
{
	/// <summary>
	/// Value that a <see cref="ChoiceLayout"/> slot with a negative index matches.
	/// </summary>
	public const string DefaultValue = "<Default Value>";

	/// <summary>Revision of the block.</summary>
	public uint Revision { get; set; }

	/// <summary>Shader archive that contains the shader program.</summary>
	public string ShaderArchiveName { get; set; } = "";

	/// <summary>Shading-model name within the shader archive.</summary>
	public string ShadingModelName { get; set; } = "";

	/// <summary>Vertex-attribute assignments.</summary>
	public ResDict<string> AttribAssigns { get; set; } = new(0);

	/// <summary>Texture-sampler assignments.</summary>
	public ResDict<string> SamplerAssigns { get; set; } = new(0);

	/// <summary>Shader option key → value.</summary>
	public ResDict<string> ShaderOptions { get; set; } = new(0);

	/// <summary>Choice layout for the vertex-attribute bindings.</summary>
	public ChoiceLayout? AttribLayout { get; set; }

	/// <summary>Choice layout for the texture-sampler bindings.</summary>
	public ChoiceLayout? SamplerLayout { get; set; }

	/// <summary>Choice layout for the option bindings.</summary>
	public ChoiceLayout? OptionLayout { get; set; }
}

/// <summary>
/// The choices one shader-attribute, sampler, or option binding accepts,
/// as names plus positional slots referring to them.
/// </summary>
/// <param name="Names">Names this binding can serve.</param>
/// <param name="Slots">Positional slots; each entry is an index into <paramref name="Names"/>, or negative for the default value.</param>
/// <param name="Switches">Switch bitmask.</param>
public sealed record ChoiceLayout(IReadOnlyList<string> Names, IReadOnlyList<int> Slots, int Switches = 0)
{
	/// <summary>
	/// True only when values has exactly one entry per slot and each entry equals the name its slot
	/// points at. An empty values list matches an empty Slots list.
	/// </summary>
	public bool Matches(IReadOnlyList<string> values)
	{
		if (values.Count != Slots.Count)
		{
			return false;
		}

		for (int i = 0; i < values.Count; i++)
		{
			int slot = Slots[i];
			// A slot at or past Names.Count never matches, so an out-of-range index fails instead
			// of throwing. A negative slot requires DefaultValue. Example: Names ["a","b"], Slots
			// [1,-1] matches ["b", DefaultValue].
			if (slot >= Names.Count || (slot < 0 ? values[i] != ShaderAssign.DefaultValue : values[i] != Names[slot]))
			{
				return false;
			}
		}
		return true;
	}
}
