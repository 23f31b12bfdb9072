// A small working replacement for the outside library SarcSharp, which no package registry
// serves, written from its callers: SARC archives, little- and big-endian, with their name hash
// table, read from bytes and written back.
using System.Buffers.Binary;
using System.Text;

namespace SarcSharp;

/// <summary>One file in a SARC archive.</summary>
public sealed class SarcEntry(string name, byte[] data, int alignment)
{
    public string Name { get; } = name;

    public byte[] Data { get; set; } = data;

    /// <summary>The alignment of the entry's data inside the archive.</summary>
    public int Alignment { get; } = alignment;
}

/// <summary>A SARC archive: a header, the SFAT table of name hashes and data ranges, the SFNT names and the data.</summary>
public sealed class SarcFile(bool bigEndian = false)
{
    private const uint HashKey = 0x65;

    public bool BigEndian { get; } = bigEndian;

    public List<SarcEntry> Entries { get; } = [];

    /// <summary>The first entry with exactly this name, or null.</summary>
    public SarcEntry? this[string name] => Entries.Find(entry => entry.Name == name);

    public static SarcFile FromBinary(byte[] data)
    {
        if (data.Length < 0x20 || !data.AsSpan(0, 4).SequenceEqual("SARC"u8))
            throw new InvalidDataException("Not a SARC archive.");
        // The byte-order mark reads FE FF in the file's own order.
        var big = data[6] == 0xFE;
        var sarc = new SarcFile(big);
        uint U32(int at) => big ? BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(at)) : BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at));
        int U16(int at) => big ? BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(at)) : BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at));
        var dataStart = (int)U32(0x0C);
        var sfat = U16(0x04);
        var count = U16(sfat + 6);
        var names = sfat + 12 + count * 16 + 8;
        for (var i = 0; i < count; i++)
        {
            var node = sfat + 12 + i * 16;
            var attributes = U32(node + 4);
            var start = (int)U32(node + 8);
            var end = (int)U32(node + 12);
            // The low 16 bits of the attributes are the name's offset in words; bit 24 says a name is stored.
            var name = "";
            if ((attributes & 0x01000000) != 0)
            {
                var at = names + (int)(attributes & 0xFFFF) * 4;
                name = Encoding.UTF8.GetString(data, at, data.AsSpan(at).IndexOf((byte)0));
            }
            sarc.Entries.Add(new SarcEntry(name, data[(dataStart + start)..(dataStart + end)], AlignmentOf(dataStart + start)));
        }
        return sarc;
    }

    /// <summary>
    /// The largest power of two, up to 0x2000, that divides the data's offset: the alignment the
    /// writer must have used, so writing the archive again keeps every entry where it may be read.
    /// </summary>
    private static int AlignmentOf(int offset)
    {
        var alignment = 4;
        while (alignment < 0x2000 && offset % (alignment * 2) == 0) alignment *= 2;
        return alignment;
    }

    private static uint Hash(string name)
    {
        uint hash = 0;
        foreach (var b in Encoding.UTF8.GetBytes(name)) hash = hash * HashKey + (uint)(sbyte)b;
        return hash;
    }

    public byte[] Write()
    {
        // SFAT nodes are sorted by name hash, which is how a reader finds a name.
        var sorted = Entries.OrderBy(entry => Hash(entry.Name)).ToList();
        var names = new MemoryStream();
        var nameOffsets = new List<int>();
        foreach (var entry in sorted)
        {
            nameOffsets.Add((int)names.Length / 4);
            names.Write(Encoding.UTF8.GetBytes(entry.Name));
            do names.WriteByte(0); while (names.Length % 4 != 0);
        }
        var headerSize = 0x14 + 12 + sorted.Count * 16 + 8 + (int)names.Length;
        var dataStart = Align(headerSize, sorted.Select(entry => entry.Alignment).DefaultIfEmpty(4).Max());
        var ranges = new List<(int Start, int End)>();
        var size = 0;
        foreach (var entry in sorted)
        {
            size = Align(dataStart + size, entry.Alignment) - dataStart;
            ranges.Add((size, size + entry.Data.Length));
            size += entry.Data.Length;
        }
        var output = new byte[dataStart + size];
        void Put32(int at, uint value)
        {
            if (BigEndian) BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(at), value);
            else BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(at), value);
        }
        void Put16(int at, int value)
        {
            if (BigEndian) BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(at), (ushort)value);
            else BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(at), (ushort)value);
        }
        "SARC"u8.CopyTo(output);
        Put16(0x04, 0x14);
        Put16(0x06, 0xFEFF);
        Put32(0x08, (uint)output.Length);
        Put32(0x0C, (uint)dataStart);
        Put16(0x10, 0x0100);
        "SFAT"u8.CopyTo(output.AsSpan(0x14));
        Put16(0x18, 12);
        Put16(0x1A, sorted.Count);
        Put32(0x1C, HashKey);
        for (var i = 0; i < sorted.Count; i++)
        {
            var node = 0x20 + i * 16;
            Put32(node, Hash(sorted[i].Name));
            Put32(node + 4, 0x01000000u | (uint)nameOffsets[i]);
            Put32(node + 8, (uint)ranges[i].Start);
            Put32(node + 12, (uint)ranges[i].End);
            sorted[i].Data.CopyTo(output, dataStart + ranges[i].Start);
        }
        var sfnt = 0x20 + sorted.Count * 16;
        "SFNT"u8.CopyTo(output.AsSpan(sfnt));
        Put16(sfnt + 4, 8);
        names.ToArray().CopyTo(output, sfnt + 8);
        return output;
    }

    private static int Align(int value, int alignment) => (value + alignment - 1) / alignment * alignment;
}
