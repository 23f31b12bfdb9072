/*
 * Reads one model record at a given offset and writes it back in two passes. Read takes named
 * offsets relative to the point after a prefix whose size depends on the profile, then loads the
 * name, path, skeleton, shape and material dictionaries, user data and, if their pointer is set,
 * the vertex buffers. WriteHeader emits the magic, the flags or a block, pointer placeholders and
 * the counts, and returns their positions in a Slots record. WriteBody must come after WriteHeader
 * and take that Slots value, because it resolves each slot as it lays out headers, skeleton,
 * dictionaries and bodies in a fixed order.
 */
using System.Collections.Generic;
using BfresSharp.Binary;
using BfresSharp.Model;
using BfresSharp.Model.Material;
using BfresSharp.Switch.Common;
using BfresSharp.Switch.IO;

namespace BfresSharp.Switch.Models;

/// <summary>0.8/1.0 <c>FMDL</c> codec dispatcher.</summary>
public static class ModelCodec
{
	/// <summary>Computes the image-derived model header size for this profile.</summary>
	public static int Size(SwitchProfile profile) => new ModelLayout(profile).Size;

	/// <summary>Reads one <c>FMDL</c> by offset without consuming its reserved tail.</summary>
	public static ResModel Read(SwitchReader reader, long at)
	{
		ModelLayout layout = new(reader.Profile);
		ByteView raw = reader.View;
		// Named offsets are relative to the end of the prefix (8 bytes modern, 16 legacy); for
		// example, a legacy model at 0x100 has its origin at 0x110 and its buffer count at 0x110 +
		// 88 = 0x168.
		long origin = at + layout.Fields;
		// The vertex-buffer count is the first U16 of the count area, matching the order
		// WriteHeader writes.
		int bufferCount = raw.U16(origin + layout.Counts);
		int materialSize = MaterialSize(reader.Profile);
		ResModel model = new()
		{
			Name = reader.String(origin) ?? "",
			Path = reader.String(origin + 8) ?? "",
			Flags = reader.Profile.Modern ? raw.U32(at + 4) : 0,
			TotalVertexCount = reader.Profile.Modern ? 0u : raw.U32(origin + layout.Counts + 8),
			Skeleton = SkeletonCodec.Read(reader, reader.Pointer(origin + ModelLayout.Skeleton)),
			Shapes = reader.ReadDict(origin + ModelLayout.ShapeDict, origin + ModelLayout.Shapes, ShapeCodec.Size(reader.Profile),
				offset => ShapeCodec.Read(reader, offset)),
			Materials = reader.ReadDict(origin + layout.MaterialDict, origin + ModelLayout.Materials, materialSize,
				offset => ReadMaterial(reader, offset)),
			UserData = UserDataCodec.ReadDict(reader, origin + layout.UserDict, origin + layout.UserArray),
		};
		// With a null vertex-buffer pointer the model keeps its default VertexBuffers, whatever
		// the count says.
		long buffersAt = reader.Pointer(origin + ModelLayout.VertexBuffers);
		if (buffersAt != 0)
		{
			model.VertexBuffers = reader.ReadArray(buffersAt, bufferCount,
				VertexBufferCodec.Size(reader.Profile), offset => VertexBufferCodec.Read(reader, offset)).ToList();
		}
		return model;
	}

	/// <summary>
	/// Major version 10 and up uses the fixed-size v10 material record; earlier versions use a size
	/// that depends on the profile.
	/// </summary>
	private static int MaterialSize(SwitchProfile profile) => profile.Version.Major >= 10 ? MaterialV10Codec.Size : MaterialCodec.Size(profile);

	private static Material ReadMaterial(SwitchReader reader, long at) =>
		reader.Profile.Version.Major >= 10 ? MaterialV10Codec.Read(reader, at) : MaterialCodec.Read(reader, at);

	/// <summary>Writes the model header and returns all fixed header slots.</summary>
	public static Slots WriteHeader(SwitchWriter writer, ResModel model)
	{
		SwitchProfile profile = writer.Profile;
		ModelLayout layout = new(profile);
		writer.Out.Bytes("FMDL"u8);
		if (profile.Modern)
		{
			writer.Out.U32(model.Flags);
		}
		else
		{
			// Legacy profiles emit a block where modern ones store flags, which is why Read
			// reports Flags as 0 for them.
			writer.Block();
		}
		writer.StringPointer(model.Name);
		writer.StringPointer(model.Path);
		int skeleton = writer.Pointer();
		int buffers = writer.Pointer();
		int shapes = writer.Pointer();
		int shapeDict = writer.Pointer();
		int materials = writer.Pointer();
		if (profile.Version.Major == 9)
		{
			// v0.9 materialDict is a model-level unknown, not the material dict.
			writer.Unlisted();
		}
		// The extra v0.9 slot above shifts this pointer by 8, matching ModelLayout.MaterialDict
		// for version 9.
		int materialDict = writer.Pointer();
		// The material section is built here so its assign count is known for the count area; it
		// then travels to WriteBody inside Slots.
		MaterialSection section = new(profile, model);
		// Only v10+ has a shader-assign slot; elsewhere 0 marks it absent.
		int shaderAssigns = layout.HasShaderAssigns ? writer.Pointer() : 0;
		int userArray = writer.Pointer();
		int userDict = writer.Pointer();
		Slots slots = new(skeleton, buffers, shapes, shapeDict, materials, materialDict, userArray, userDict,
			shaderAssigns, section);
		writer.Unlisted();
		// Counts go buffers, shapes, materials, the same order Read expects.
		writer.Out.U16((ushort)model.VertexBuffers.Count).U16((ushort)model.Shapes.Count)
			.U16((ushort)model.Materials.Count);
		if (profile.Modern)
		{
			writer.Out.U16((ushort)section.Assigns.Count).U16((ushort)model.UserData.Count).U16(0).U32(0u);
		}
		else
		{
			// In legacy profiles the total vertex count sits 8 bytes into the count area, where
			// Read takes it.
			writer.Out.U16((ushort)model.UserData.Count).U32(model.TotalVertexCount).U32(0u);
		}
		// The position is recorded even when no extension bytes follow.
		int extensionAt = writer.Position;
		if (layout.HasExtension)
		{
			writer.Out.Zeros(ModelLayout.ExtensionSize);
		}
		return slots with { ExtensionAt = extensionAt };
	}

	/// <summary>Writes all values following the skeleton offset in image order.</summary>
	public static void WriteBody(SwitchWriter writer, ResModel model, Slots slots, SwitchBufferLayout layout)
	{
		bool hasTable = model.Shapes.Count > 0 || model.Materials.Count > 0 || model.VertexBuffers.Count > 0;
		// For v10+, user data alone does not force the tables; a v10 model with only user data
		// leaves the buffer, material and shape slots unresolved.
		bool hasUserTable = model.UserData.Count > 0 && (hasTable || writer.Profile.Version.Major < 10);

		if (hasUserTable || model.VertexBuffers.Count > 0)
		{
			writer.Align().Resolve(slots.VertexBuffers);
		}
		List<int> bufferPositions = [];
		List<VertexBufferCodec.Slots> bufferSlots = [];
		for (int i = 0; i < model.VertexBuffers.Count; i++)
		{
			// Header positions let each shape point to its vertex buffer by index, so every
			// shape's VertexBufferIndex must be in range.
			bufferPositions.Add(writer.Position);
			bufferSlots.Add(VertexBufferCodec.WriteHeader(writer, model.VertexBuffers[i], i,
				layout.StreamOffset(model.VertexBuffers[i])));
		}

		if (hasUserTable || model.Materials.Count > 0)
		{
			writer.Align().Resolve(slots.Materials);
		}
		// Material headers are followed directly by the shader-assign records.
		slots.Section.WriteHeaders(writer);
		slots.Section.WriteAssignRecords(writer, slots.ShaderAssigns);
		if (hasUserTable || model.Shapes.Count > 0)
		{
			writer.Align().Resolve(slots.Shapes);
		}
		List<ShapeCodec.Slots> shapeSlots = [.. model.Shapes.Values.Select((shape, index) => ShapeCodec.WriteHeader(
			writer, shape, bufferPositions[shape.VertexBufferIndex], index))];
		int[] userValueSlots = hasTable || model.UserData.Count > 0
			? UserDataCodec.WriteArray(writer, model.UserData, slots.UserArray)
			: [];
		// The skeleton is always written, after all array headers and the user array.
		writer.Align().Resolve(slots.Skeleton);
		SkeletonCodec.Slots skeletonSlots = SkeletonCodec.WriteHeader(writer, model.Skeleton);
		SkeletonCodec.WriteBody(writer, model.Skeleton, skeletonSlots);

		WriteDictionary(writer, slots.ShapeDict, model.Shapes);
		WriteDictionary(writer, slots.MaterialDict, model.Materials);
		if (!writer.Profile.Modern)
		{
			// v0.8 model-level users directly follow materialDict.
			UserDataCodec.WriteDict(writer, model.UserData, slots.UserDict);
		}

		// Shape bodies follow the same order as their headers, so shapeSlots[i] pairs with
		// Values[i].
		for (int i = 0; i < shapeSlots.Count; i++)
		{
			ShapeCodec.WriteBody(writer, model.Shapes.Values[i], shapeSlots[i], layout);
		}
		for (int i = 0; i < bufferSlots.Count; i++)
		{
			VertexBufferCodec.WriteBody(writer, model.VertexBuffers[i], bufferSlots[i]);
		}
		// User values come after the vertex buffer bodies and before the material bodies.
		UserDataCodec.WriteValuesAligned(writer, model.UserData, userValueSlots);
		slots.Section.WriteBodies(writer);

		// v0.9+ puts the model users after the material bodies.
		if (writer.Profile.Modern)
		{
			UserDataCodec.WriteDict(writer, model.UserData, slots.UserDict);
		}
	}

	private static void WriteDictionary<T>(SwitchWriter writer, int slot, ResDict<T> dict)
	{
		// An empty dictionary writes nothing and leaves its slot unresolved.
		if (dict.Count == 0)
		{
			return;
		}
		writer.Align().Resolve(slot);
		SwitchDictCodec.Write(writer, dict);
	}
	/// <summary>Logical destinations of every model-level offset slot.</summary>
	public readonly record struct Slots(int Skeleton, int VertexBuffers, int Shapes, int ShapeDict, int Materials,
		int MaterialDict, int UserArray, int UserDict, int ShaderAssigns, MaterialSection Section,
		int ExtensionAt = 0);
}
