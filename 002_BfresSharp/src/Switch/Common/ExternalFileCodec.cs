using BfresSharp.Model;
using BfresSharp.Switch.IO;

namespace BfresSharp.Switch.Common;

/// <summary>
/// The 16-byte external-file records — a data pointer and a size.
/// </summary>
public static class ExternalFileCodec
{
    /// <summary>
    /// An 8-byte data pointer followed by an 8-byte size.
    /// </summary>
    public const int Size = 16;
    private const int SmallFileLength = 3;
    private const int SmallFileAlignment = 256;

    public static ExternalFile Read(SwitchReader reader, long at)
    {
        long dataAt = reader.Pointer(at);
        // The size is stored as 64 bits but must fit in an int for slicing.
        int size = (int)reader.View.U64(at + 8);
        return new ExternalFile
        {
            Data = dataAt == 0 ? ReadOnlyMemory<byte>.Empty : reader.View.Slice(dataAt, size).Memory
        };
    }

    /// <summary>Reserves the data pointer and size of every external file.</summary>
    /// <returns>One slot per file, to be resolved once its data is placed.</returns>
    public static int[] WriteEntries(SwitchWriter writer, ResDict<ExternalFile> files)
    {
        var slots = new int[files.Count];
        for (int i = 0; i < files.Count; i++)
        {
            // In the older layout an empty file's pointer is left out of the relocation table;
            // modern files list it anyway.
            slots[i] = files.Values[i].Data.Length == 0 && !writer.Profile.Modern
                ? writer.Unlisted() // null-data placeholder — not a pointer slot
                : writer.Pointer();
            writer.Out.U64((ulong)files.Values[i].Data.Length);
        }

        return slots;
    }

    /// <summary>The alignment of the data's last member — small files align to 256 bytes, the rest page-align.</summary>
    public static int TailAlignment(ResDict<ExternalFile> files, int pageSize)
    {
        ExternalFile last = files.Values.LastOrDefault(file => file.Data.Length > 0);
        if (last == null)
        {
            // With no non-empty file the tail falls back to 8-byte alignment.
            return 8;
        }

        // Files of 3 bytes or fewer align to 256; larger files align to the page size.
        return last.Data.Length > SmallFileLength ? pageSize : SmallFileAlignment;
    }

    /// <returns>The start of the data block, or 0 when every file is empty.</returns>
    public static long WriteData(SwitchWriter writer, ResDict<ExternalFile> files, int[] slots, int pageSize)
    {
        long blockStart = 0;
        for (int i = 0; i < files.Count; i++)
        {
            ReadOnlyMemory<byte> data = files.Values[i].Data;
            if (data.Length == 0)
            {
                // Empty files get no data and their slot stays zero.
                continue;
            }

            if (data.Length <= SmallFileLength)
            {
                writer.Align(SmallFileAlignment);
            }
            else
            {
                writer.Align(pageSize);
            }

            // The block starts at the first file actually written, after its alignment padding.
            if (blockStart == 0)
            {
                blockStart = writer.Position;
            }

            writer.Resolve(slots[i]);
            writer.Out.Bytes(data.Span);
        }

        return blockStart;
    }
}
