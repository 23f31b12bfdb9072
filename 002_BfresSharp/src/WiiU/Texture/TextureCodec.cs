/*
 * Converts an FTEX surface record between its 0xC0-byte layout and a Texture. Read pulls each
 * field from a fixed offset and slices the image and mip payloads through the pointers at 0xB0 and
 * 0xB4. It also keeps their file positions. Write emits the same fields in offset order, zeroing
 * the pointer words at 0x28 and 0x30. It then hands the names, both payloads and the user data to
 * the writer, and the saved positions go back into the payload blocks.
 */
using BfresSharp.Gx2;
using BfresSharp.Model.Texture;
using BfresSharp.WiiU.Common;
using BfresSharp.WiiU.IO;

namespace BfresSharp.WiiU.Texture;

/// <summary>
/// Serializes the WiiU <c>FTEX</c> surface record.
/// </summary>
public static class TextureCodec
{
    /// <summary>
    /// Serialized structure size.
    /// </summary>
    public const int Size = 0xC0;

    /// <summary>
    /// This rank value goes into both payload blocks alongside the alignment and saved position.
    /// </summary>
    const int DataRank = 2;

    /// <summary>
    /// Reads an <c>FTEX</c> structure from <paramref name="reader"/> at <paramref name="at"/>.
    /// </summary>
    public static Model.Texture.Texture Read(WiiUReader reader, long at)
    {
        var view = reader.View;
        var texture = new Model.Texture.Texture
        {
            Dim = (GX2SurfaceDim)view.U32(at + 0x04),
            Width = view.U32(at + 0x08), Height = view.U32(at + 0x0C), Depth = view.U32(at + 0x10),
            MipCount = view.U32(at + 0x14),
            Format = (GX2SurfaceFormat)view.U32(at + 0x18),
            AAMode = (GX2AAMode)view.U32(at + 0x1C),
            Use = (GX2SurfaceUse)view.U32(at + 0x20),
            DataSize = view.U32(at + 0x24), MipDataSize = view.U32(at + 0x2C),
            TileMode = (GX2TileMode)view.U32(at + 0x34),
            Swizzle = view.U32(at + 0x38), Alignment = view.U32(at + 0x3C), Pitch = view.U32(at + 0x40),
            ViewMipFirst = view.U32(at + 0x78), ViewMipCount = view.U32(at + 0x7C),
            ViewSliceFirst = view.U32(at + 0x80), ViewSliceCount = view.U32(at + 0x84),
            CompSelR = (GX2CompSel)view.U8(at + 0x88), CompSelG = (GX2CompSel)view.U8(at + 0x89),
            CompSelB = (GX2CompSel)view.U8(at + 0x8A), CompSelA = (GX2CompSel)view.U8(at + 0x8B),
            ArrayLength = view.U8(at + 0xA4),
            Name = reader.String(at + 0xA8) ?? "",
            Path = reader.String(at + 0xAC) ?? "",
            UserData = UserDataCodec.ReadDict(reader, at + 0xB8),
        };
        // The MipOffsets table starts at 0x44 and runs up to the view fields at 0x78. Its entry
        // count is taken from the array's length, not from the file.
        for (var i = 0; i < texture.MipOffsets.Length; i++) texture.MipOffsets[i] = view.U32(at + 0x44 + i * 4);
        // Registers fill 0x8C up to the reserved word at 0xA0, which sits just before ArrayLength
        // at 0xA4.
        for (var i = 0; i < texture.Registers.Length; i++) texture.Registers[i] = view.U32(at + 0x8C + i * 4);
        var dataOffset = reader.LooseOffset(at + 0xB0);
        var mipOffset = reader.LooseOffset(at + 0xB4);
        // DataSize bytes are sliced from the pointer at 0xB0, and that offset is stored so Write
        // can pass it back to Block. When the pointer is zero, Data and DataPosition stay at their
        // defaults.
        if (dataOffset != 0) (texture.Data, texture.DataPosition) = (reader.Slice(dataOffset, texture.DataSize), (int)dataOffset);
        if (mipOffset != 0) (texture.MipData, texture.MipDataPosition) = (reader.Slice(mipOffset, texture.MipDataSize), (int)mipOffset);
        return texture;
    }

    /// <summary>
    /// Writes <paramref name="texture"/> as an <c>FTEX</c> structure, appending name strings,
    /// pixel payloads aligned to the texture's alignment, and the user-data dictionary
    /// through <paramref name="writer"/>.
    /// </summary>
    public static void Write(WiiUWriter writer, Model.Texture.Texture texture)
    {
        var output = writer.Out;
        // The payload pointers at 0x28 and 0x30 are written as zero. Read never takes the payloads
        // from them.
        output.Bytes("FTEX"u8)
            .U32((uint)texture.Dim)
            .U32(texture.Width).U32(texture.Height).U32(texture.Depth).U32(texture.MipCount)
            .U32((uint)texture.Format)
            .U32((uint)texture.AAMode)
            .U32((uint)texture.Use)
            .U32(texture.DataSize).U32(0) // pointer placeholders
            .U32(texture.MipDataSize).U32(0)
            .U32((uint)texture.TileMode)
            .U32(texture.Swizzle).U32(texture.Alignment).U32(texture.Pitch);
        foreach (var offset in texture.MipOffsets) output.U32(offset);
        output.U32(texture.ViewMipFirst).U32(texture.ViewMipCount)
            .U32(texture.ViewSliceFirst).U32(texture.ViewSliceCount)
            .U8((byte)texture.CompSelR).U8((byte)texture.CompSelG)
            .U8((byte)texture.CompSelB).U8((byte)texture.CompSelA);
        foreach (var register in texture.Registers) output.U32(register);
        output.U32(0) // reserved
            .U8(texture.ArrayLength)
            .Zeros(3);
        writer.Name(texture.Name); // 0xA8
        writer.Name(texture.Path); // 0xAC
        // The alignment is never below 4. For example, Alignment 0x200 aligns payloads to 512
        // bytes, while 0 gives 4.
        var align = (int)Math.Max(texture.Alignment, 4);
        // Image data and mip data share the alignment. Each is passed with the position recorded
        // by Read.
        writer.Block(texture.Data, new(align, DataRank, texture.DataPosition));
        writer.Block(texture.MipData, new(align, DataRank, texture.MipDataPosition));
        UserDataCodec.WriteDict(writer, texture.UserData); // 0xB8
        // The count closes the 0xC0-byte record before the user-data entries are placed, so their
        // data follows this record in the output.
        output.U16((ushort)texture.UserData.Count).Zeros(2);
        // The user-data entries are placed only after the count has closed the record.
        writer.PlaceAll(texture.UserData);
    }
}
