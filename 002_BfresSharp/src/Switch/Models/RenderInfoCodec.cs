/*
 * Encodes render-info records of 24 bytes: a name string pointer, a value pointer at 8, a U16
 * count at 16, a type byte at 18 and five zero bytes. Read picks the value width from the type
 * byte: 4 bytes for Int32 and Single, 8-byte string pointers for any other type. Writing takes one
 * of two paths: WriteRecord returns a value slot that WriteValues fills later, grouped by type; or
 * PlaceValues assigns offsets inside a block that WriteBlock zero-fills and then patches.
 */
using BfresSharp.Binary;
using BfresSharp.Model.Material;
using BfresSharp.Switch.IO;

namespace BfresSharp.Switch.Models;

/// <summary>NX <c>ResRenderInfo</c> record and value-area codec.</summary>
public static class RenderInfoCodec
{
	/// <summary>Bytes in one render-info record.</summary>
	public const int Size = 24;
	/// <summary>Reads a render-info record and dispatches by its element type.</summary>
	public static RenderInfo Read(SwitchReader reader, long at)
	{
		ByteView raw = reader.View;
		RenderInfo info = new() { Name = reader.String(at) ?? "" };
		ReadValues(reader, info, (RenderInfoType)raw.U8(at + 18), reader.Pointer(at + 8), raw.U16(at + 16));
		return info;
	}

	/// <summary>Reads typed render-info values.</summary>
	public static void ReadValues(SwitchReader reader, RenderInfo info, RenderInfoType type, long data, int count)
	{
		ByteView view = reader.View;
		switch (type)
		{
			case RenderInfoType.Int32:
				// A null value pointer yields an empty array, whatever the stored count.
				info.SetValue(data == 0 ? [] : reader.ReadArray(data, count, 4,
					offset => view.I32(offset)));
				break;
			case RenderInfoType.Single:
				info.SetValue(data == 0 ? [] : reader.ReadArray(data, count, 4,
					offset => view.F32(offset)));
				break;
			default:
				info.SetValue(data == 0 ? [] : reader.ReadArray(data, count, 8,
					offset => reader.String(offset) ?? ""));
				break;
		}
	}
	/// <summary>Writes one 24-byte render-info record and returns its value pointer slot.</summary>
	public static int WriteRecord(SwitchWriter writer, RenderInfo info)
	{
		writer.StringPointer(info.Name);
		// Empty records get an unlisted slot, since WriteValues skips them and nothing would
		// resolve a pointer.
		int valueSlot = info.Count == 0 ? writer.Unlisted() : writer.Pointer();
		// 8 + 8 + 2 + 1 + 5 bytes make up the 24-byte record.
		writer.Out.U16((ushort)info.Count).U8((byte)info.Type).Zeros(5);
		return valueSlot;
	}

	/// <summary>Writes values in Bfres's type-ordered layout.</summary>
	public static void WriteValues(SwitchWriter writer, IReadOnlyList<RenderInfo> infos, IReadOnlyList<int> slots)
	{
		// Values are grouped strings, then ints, then floats; strings align to 8, numbers to 4.
		foreach (RenderInfoType type in new[] { RenderInfoType.String, RenderInfoType.Int32, RenderInfoType.Single })
		{
			for (int i = 0; i < infos.Count; i++)
			{
				RenderInfo info = infos[i];
				if (info.Type != type || info.Count == 0)
				{
					continue;
				}
				writer.Align(type == RenderInfoType.String ? 8 : 4).Resolve(slots[i]);
				WriteValue(writer, info);
			}
		}
		writer.Align();
	}
	/// <summary>Logical value bytes after the owning render-info data pointer.</summary>
	public static int ValueLength(RenderInfo info) =>
		info.Count * (info.Type == RenderInfoType.String ? 8 : 4);

	/// <summary>Writes a fixed zero block, then patches each metadata value.</summary>
	public static void WriteBlock(SwitchWriter writer, IReadOnlyList<RenderInfo> infos, int size)
	{
		int at = writer.Position;
		writer.Out.Zeros(size);
		foreach (RenderInfo info in infos)
		{
			// DataOffset is relative to the block start and should fall within size, as
			// PlaceValues arranges.
			int data = at + info.DataOffset;
			switch (info.Type)
			{
				case RenderInfoType.Int32:
					for (int i = 0; i < info.Ints.Length; i++)
					{
						writer.Out.SetU32(data + i * 4, (uint)info.Ints[i]);
					}
					break;
				case RenderInfoType.Single:
					for (int i = 0; i < info.Floats.Length; i++)
					{
						writer.Out.SetU32(data + i * 4, BitConverter.SingleToUInt32Bits(info.Floats[i]));
					}
					break;
				default:
					for (int i = 0; i < info.Strings.Length; i++)
					{
						writer.StringPointerAt(data + i * 8, info.Strings[i]);
					}
					break;
			}
		}
	}

	/// <summary>Assigns block-relative value offsets in type-ordered block layout.</summary>
	public static void PlaceValues(IReadOnlyList<RenderInfo> infos)
	{
		// Existing offsets are kept only when every record has one; otherwise all are reassigned.
		if (infos.All(info => info.DataOffset >= 0))
		{
			return;
		}
		int at = 0;
		// Strings come first, then the rest in list order; for example, a 2-string record gets
		// offset 0, and a 3-int record that follows gets 16, ending at 28.
		foreach (RenderInfo info in infos.Where(info => info.Type == RenderInfoType.String)
			.Concat(infos.Where(info => info.Type != RenderInfoType.String)))
		{
			info.DataOffset = at;
			at += ValueLength(info);
		}
	}

	private static void WriteValue(SwitchWriter writer, RenderInfo info)
	{
		switch (info.Type)
		{
			case RenderInfoType.Int32:
				foreach (int value in info.Ints)
				{
					writer.Out.U32((uint)value);
				}
				break;
			case RenderInfoType.Single:
				foreach (float value in info.Floats)
				{
					writer.Out.F32(value);
				}
				break;
			default:
				foreach (string? value in info.Strings)
				{
					writer.StringPointer(value);
				}
				break;
		}
	}
}
