using System;
using System.Buffers.Binary;

namespace BfresSharp.Model.Material;

/// <summary>
/// A single shader parameter: a uniform whose value is stored in the
/// material's shader-parameter buffer (e.g. a colour or a texture-coord
/// transform).
/// </summary>
/// <remarks>
/// <para>
/// The <see cref="Type"/> byte encodes both the value's class and the
/// number of components — see <see cref="ShaderParam.SizeOf"/> for the
/// scheme.
/// </para>
/// <para>
/// <see cref="PaddingLength"/> records the source's trailing padding
/// length for round-tripping.
/// </para>
/// </remarks>
public sealed class ShaderParam
{
	/// <summary>Hash of <see cref="Name"/>.</summary>
	public ulong NameHash { get; set; }

	/// <summary>Type tag that encodes both the numeric class and the component count.</summary>
	public ShaderParamType Type { get; set; }

	/// <summary>Length of the source's trailing padding; captured for round-trip.</summary>
	public int PaddingLength { get; set; }

	/// <summary>The parameter's name.</summary>
	public string Name { get; set; } = "";

	/// <summary>Callback pointer field (captured for passthrough).</summary>
	public uint CallbackPointer { get; set; }

	/// <summary>
	/// Offset into the material's shader-param buffer where this parameter's value is stored.
	/// </summary>
	public ushort DataOffset { get; set; }

	/// <summary>Offset into the uniform memory where this uniform lands, or <c>-1</c>.</summary>
	public int UniformOffset { get; set; } = -1;

	/// <summary>Index of the parameter this one depends on.</summary>
	public ushort DependedIndex { get; set; }

	/// <summary>Index of this parameter's own depend slot.</summary>
	public ushort DependIndex { get; set; }

	/// <summary>Byte size for this value as a function of its type.</summary>
	public int DataSize => SizeOf(Type);

	/// <summary>Byte size of the value for the given <see cref="ShaderParamType"/>.</summary>
	public static int SizeOf(ShaderParamType type)
	{
		// The branches below rely on the numeric codes: 0–15 are scalars and vectors, 16–27 are
		// vector arrays, and the transform types come after.
		byte code = (byte)type;

		// Scalars and vectors occupy (component count) * (4 bytes). Value is 4 * (ValueType & 3) + 4.
		if (code <= 15)
		{
			// Example: code 14 gives (14 & 3) + 1 = 3 components, which is 12 bytes.
			return 4 * ((code & 0b11) + 1);
		}

		// Vector arrays occupy component count * array size * (4 bytes).
		// Value is 4 * (ValueType & 3 + 1) * (ValueType - 16 >> 2 + 2).
		if (code <= 27)
		{
			var components = (code & 0b11) + 1;
			// Example: code 27 gives 4 components and ((27 - 16) >> 2) + 2 = 4 elements, so 64
			// bytes. Code 16 gives 1 × 2 words, so 8 bytes.
			var count = ((code - 16) >> 2) + 2;
			return 4 * components * count;
		}
		// A code above 27 other than the four transform types throws, and DataSize throws with it.
		return type switch
		{
			ShaderParamType.Srt2D => 20,
			ShaderParamType.Srt3D => 36,
			ShaderParamType.TexSrt => 24,
			ShaderParamType.TexSrtEx => 28,
			_ => throw new ArgumentOutOfRangeException(nameof(type)),
		};
	}
}

/// <summary>
/// Helpers that read and write a <see cref="ShaderParam"/> value in the
/// <see cref="Material.ShaderParamData"/> buffer.
/// </summary>
public static class ShaderParamValues
{
	/// <summary>True if the param encodes a floating-point type.</summary>
	public static bool IsFloat(ShaderParamType type) => type is >= ShaderParamType.Float and <= ShaderParamType.TexSrtEx;

	/// <summary>Decodes the value as Float32 data (valid only for floating-point types).</summary>
	public static float[] ReadFloats(Material material, ShaderParam param, bool bigEndian)
	{
		// Reads DataSize / 4 words starting at DataOffset. AsSpan throws if the value runs past
		// the end of ShaderParamData.
		var count = param.DataSize / 4;
		var result = new float[count];
		for (var i = 0; i < count; i++)
		{
			var slice = material.ShaderParamData.AsSpan(param.DataOffset + (i * 4), 4);
			var bits = bigEndian ? BinaryPrimitives.ReadUInt32BigEndian(slice) : BinaryPrimitives.ReadUInt32LittleEndian(slice);
			// The bits are reinterpreted, not converted, so the stored pattern comes back exactly.
			// Integer-typed params read this way give unrelated floats.
			result[i] = BitConverter.UInt32BitsToSingle(bits);
		}
		return result;
	}

	/// <summary>Decodes the value as Int32 data (valid only for integer-typed params).</summary>
	public static int[] ReadInts(Material material, ShaderParam param, bool bigEndian)
	{
		var count = param.DataSize / 4;
		var result = new int[count];
		for (var i = 0; i < count; i++)
		{
			var slice = material.ShaderParamData.AsSpan(param.DataOffset + (i * 4), 4);
			result[i] = bigEndian ? BinaryPrimitives.ReadInt32BigEndian(slice) : BinaryPrimitives.ReadInt32LittleEndian(slice);
		}
		return result;
	}

	/// <summary>Writes a floating-point value back into the shader-param buffer.</summary>
	public static void WriteFloats(Material material, ShaderParam param, ReadOnlySpan<float> values, bool bigEndian)
	{
		// Writes at most DataSize / 4 words. Extra values are ignored, and if fewer are given the
		// remaining words keep their old contents.
		for (var i = 0; i < values.Length && i < param.DataSize / 4; i++)
		{
			var slice = material.ShaderParamData.AsSpan(param.DataOffset + (i * 4), 4);
			var bits = BitConverter.SingleToUInt32Bits(values[i]);
			if (bigEndian)
			{
				BinaryPrimitives.WriteUInt32BigEndian(slice, bits);
			}
			else
			{
				BinaryPrimitives.WriteUInt32LittleEndian(slice, bits);
			}
		}
	}

	/// <summary>Writes an integer-typed value back into the shader-param buffer.</summary>
	public static void WriteInts(Material material, ShaderParam param, ReadOnlySpan<int> values, bool bigEndian)
	{
		// Same bounds as WriteFloats. bigEndian must match the order the buffer is read with, or
		// values come back byte-swapped.
		for (var i = 0; i < values.Length && i < param.DataSize / 4; i++)
		{
			var slice = material.ShaderParamData.AsSpan(param.DataOffset + (i * 4), 4);
			if (bigEndian)
			{
				BinaryPrimitives.WriteInt32BigEndian(slice, values[i]);
			}
			else
			{
				BinaryPrimitives.WriteInt32LittleEndian(slice, values[i]);
			}
		}
	}
}
