using BfresSharp.Gx2;

namespace BfresSharp.Model.Texture;

/// <summary>
/// A Wii U texture (FTEX): a GX2 surface header with its tiled pixel data. The offsets in the
/// comments are those of the FTEX record. <see cref="TextureLevels"/> reads and writes the data
/// one mip level at a time.
/// </summary>
public sealed class Texture
{
    /// <summary>0x04: the surface's dimensionality.</summary>
    public GX2SurfaceDim Dim { get; set; }

    /// <summary>0x08: the width of level 0, in texels.</summary>
    public uint Width { get; set; }

    /// <summary>0x0C: the height of level 0, in texels.</summary>
    public uint Height { get; set; }

    /// <summary>0x10: the depth, or the slice count of an array or cube.</summary>
    public uint Depth { get; set; }

    /// <summary>0x14: the mip level count, level 0 included.</summary>
    public uint MipCount { get; set; }

    /// <summary>0x18: the pixel format.</summary>
    public GX2SurfaceFormat Format { get; set; }

    /// <summary>0x1C: the multisample mode.</summary>
    public GX2AAMode AAMode { get; set; }

    /// <summary>0x20: how the surface is bound.</summary>
    public GX2SurfaceUse Use { get; set; }

    /// <summary>
    /// 0x24: the length of <see cref="Data"/>. It is written as stored, not recomputed from the data.
    /// </summary>
    public uint DataSize { get; set; }

    /// <summary>0x2C: the length of <see cref="MipData"/>, written as stored.</summary>
    public uint MipDataSize { get; set; }

    /// <summary>0x34: how the data is tiled.</summary>
    public GX2TileMode TileMode { get; set; }

    /// <summary>0x38: the pipe and bank swizzle the tiled addresses are built with.</summary>
    public uint Swizzle { get; set; }

    /// <summary>0x3C: the data's alignment; the writer aligns the data to at least 4.</summary>
    public uint Alignment { get; set; }

    /// <summary>0x40: the row pitch of level 0, in elements.</summary>
    public uint Pitch { get; set; }

    /// <summary>
    /// 0x44: where each mip level from level 1 on starts in <see cref="MipData"/>. Always 13 entries,
    /// since the reader and writer walk this array over the fixed slots of the record.
    /// </summary>
    public uint[] MipOffsets { get; set; } = new uint[13];

    /// <summary>0x78: the first mip level of the default view.</summary>
    public uint ViewMipFirst { get; set; }

    /// <summary>0x7C: the mip level count of the default view.</summary>
    public uint ViewMipCount { get; set; }

    /// <summary>0x80: the first slice of the default view.</summary>
    public uint ViewSliceFirst { get; set; }

    /// <summary>0x84: the slice count of the default view.</summary>
    public uint ViewSliceCount { get; set; }

    /// <summary>0x88: the source of the red channel.</summary>
    public GX2CompSel CompSelR { get; set; }

    /// <summary>0x89: the source of the green channel.</summary>
    public GX2CompSel CompSelG { get; set; }

    /// <summary>0x8A: the source of the blue channel.</summary>
    public GX2CompSel CompSelB { get; set; }

    /// <summary>0x8B: the source of the alpha channel.</summary>
    public GX2CompSel CompSelA { get; set; }

    /// <summary>
    /// 0x8C: the raw texture registers, kept for round-trip. Always 5 entries, for the same reason
    /// as <see cref="MipOffsets"/>.
    /// </summary>
    public uint[] Registers { get; set; } = new uint[5];

    /// <summary>0xA4: the array length.</summary>
    public byte ArrayLength { get; set; }

    /// <summary>0xA8: the texture's name.</summary>
    public string Name { get; set; } = "";

    /// <summary>0xAC: the source path.</summary>
    public string Path { get; set; } = "";

    /// <summary>0xB0: the tiled bytes of level 0, or null when the texture has none.</summary>
    public ReadOnlyMemory<byte>? Data { get; set; }

    /// <summary>0xB4: the tiled bytes of the other mip levels, or null when there are none.</summary>
    public ReadOnlyMemory<byte>? MipData { get; set; }

    /// <summary>
    /// Where <see cref="Data"/> sat in the file read, so the writer can put it back there. -1 means
    /// none and appends it, as the writer also does when the bytes before the data already reach
    /// past that place.
    /// </summary>
    public int DataPosition { get; set; } = -1;

    /// <summary>Where <see cref="MipData"/> sat in the file read, or -1, as <see cref="DataPosition"/>.</summary>
    public int MipDataPosition { get; set; } = -1;

    /// <summary>0xB8: the user data.</summary>
    public ResDict<UserData> UserData { get; set; } = new();
}
