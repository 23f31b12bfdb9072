using System.Text;
using BfresSharp.Binary;
using BfresSharp.Errors;

namespace BfresSharp.Switch.Relocation {
	/// <summary>
	/// The relocation table that heads every Switch FRES, listing the
	/// regions whose absolute pointers the loader must fix up.
	///
	/// <para>
	/// Only reading is required: absolute pointers load unchanged on a
	/// 64-bit host, so writing the table back is optional. It is
	/// content-addressed inside the file, which lets a re-exported file
	/// stay byte-identical.
	/// </para>
	/// </summary>
	public sealed class RelocationTable {
		/// <summary>
		/// Magic, table offset, section count and a reserved word, each four bytes.
		/// </summary>
		private const int HeaderSize = 16;
		/// <summary>
		/// A zeroed eight-byte pointer, then position, size, first entry index and entry count.
		/// </summary>
		private const int SectionRecordSize = 24;
		/// <summary>
		/// Position (u32), struct count (u16), offset count (u8), padding count (u8).
		/// </summary>
		private const int EntrySize = 8;

		public RelocationTable(IReadOnlyList<RelocationSection> sections) {
			Sections = sections;
		}

		public IReadOnlyList<RelocationSection> Sections { get; }

		/// <summary>
		/// The absolute size of the table for this exact content.
		/// </summary>
		public int ByteLength
			=> HeaderSize + Sections.Count * SectionRecordSize
				+ Sections.Sum(s => s.Entries.Count) * EntrySize;

		/// <summary>
		/// Throws BfresFormatException unless the magic is present at offset.
		/// </summary>
		public static RelocationTable Read(ByteView view, long offset) {
			if (!view.StartsWith(offset, Encoding.ASCII.GetBytes("_RLT"))) {
				throw new BfresFormatException("Relocation table does not start with _RLT", offset);
			}

			// The table is always little-endian, whatever order the rest of the file uses.
			view = view.WithOrder(ByteOrder.Little);
			var count = view.U32(offset + 8);
			// All entries sit in one shared array after the section records; with 2 sections they
			// start 16 + 2*24 = 64 bytes in.
			var firstEntry = offset + HeaderSize + (long)count * SectionRecordSize;

			var sections = new List<RelocationSection>();
			for (var i = 0; i < count; i++) {
				sections.Add(ReadSection(view, offset + HeaderSize + (long)i * SectionRecordSize, firstEntry));
			}
			return new RelocationTable(sections);
		}

		/// <summary>
		/// Serialises the table as it sits at <paramref name="tableOffset"/>
		/// inside the file; the only absolute value it stores is that
		/// offset itself.
		/// </summary>
		public byte[] ToBytes(uint tableOffset) {
			var builder = new ByteBuilder(ByteOrder.Little, ByteLength);
			builder.Bytes(Encoding.ASCII.GetBytes("_RLT"));
			builder.U32(tableOffset);
			builder.U32((uint)Sections.Count);
			builder.U32(0);

			// Each section stores an index into the shared entry array, so the indices are
			// cumulative, not per-section.
			var runningEntry = 0;
			foreach (var section in Sections) {
				builder.U64(0);
				builder.U32(section.Position);
				builder.U32(section.Size);
				builder.U32((uint)runningEntry);
				builder.U32((uint)section.Entries.Count);
				runningEntry += section.Entries.Count;
			}

			// Entries are written in section order, matching the running indices written above.
			foreach (var entry in Sections.SelectMany(s => s.Entries)) {
				builder.U32(entry.Position);
				// The casts truncate silently; counts above the u16 or u8 range will not
				// round-trip.
				builder.U16((ushort)entry.StructCount);
				builder.U8((byte)entry.OffsetCount);
				builder.U8((byte)entry.PaddingCount);
			}
			return builder.ToArray();
		}

		private static RelocationSection ReadSection(ByteView view, long recordAt, long entriesAt) {
			var position = view.U32(recordAt + 8);
			var size = view.U32(recordAt + 12);
			var firstEntry = view.U32(recordAt + 16);
			var entryCount = view.U32(recordAt + 20);

			var entries = new List<RelocationEntry>();
			for (uint i = 0; i < entryCount; i++) {
				// firstEntry is an entry index, not a byte offset, so it is scaled by the entry
				// size.
				var at = entriesAt + ((long)firstEntry + i) * EntrySize;
				entries.Add(new RelocationEntry(
					view.U32(at),
					view.U16(at + 4),
					view.U8(at + 6),
					view.U8(at + 7)));
			}
			return new RelocationSection(position, size, entries);
		}
	}
}
