using BfresSharp.Model;
using BfresSharp.WiiU.IO;

namespace BfresSharp.WiiU.Common;

/// <summary>An external data entry: a reference to the data and its size. The data's position in the file is
/// kept so the writer can place it there again.</summary>
public static class ExternalFileCodec
{
    /// <summary>Alignment of the external data.</summary>
    const int DataAlignment = 256;

    /// <summary>The layout rank of the external data.</summary>
    const int FileRank = 9;

    public static ExternalFile Read(WiiUReader reader, long at)
    {
        var dataTarget = reader.Offset(at);
        return new ExternalFile
        {
            Data = dataTarget != 0 ? reader.Slice(dataTarget, reader.View.U32(at + 4)) : default,
            DataPosition = dataTarget == 0 ? -1 : (int)dataTarget,
        };
    }

    public static void Write(WiiUWriter writer, ExternalFile file)
    {
        // The block is laid out on 256-byte boundaries and keeps its old position when one was
        // read.
        writer.Block(file.Data, new Layout(DataAlignment, FileRank, file.DataPosition, DataAlignment));
        // The size written is that of the data held, which after clamping on read can be less than
        // the original field.
        writer.Out.U32((uint)file.Data.Length);
    }
}
