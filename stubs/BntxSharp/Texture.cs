// Part of the small working replacement for the outside library BntxSharp, which no registry
// serves, written from its callers in MeldaLin: one texture (BRTI) of a BNTX.
namespace BntxSharp.NX;

/// <summary>
/// The image formats of the Switch graphics API, as a BRTI stores them: the channel layout in the
/// high byte and the number type (1 UNORM, 6 SRGB) in the low byte.
/// </summary>
public enum SurfaceFormat
{
    R8G8B8A8_UNORM = 0x0B01, R8G8B8A8_SRGB = 0x0B06,
    B8G8R8A8_UNORM = 0x0C01, B8G8R8A8_SRGB = 0x0C06,
    BC1_UNORM = 0x1A01, BC1_SRGB = 0x1A06,
    BC2_UNORM = 0x1B01, BC2_SRGB = 0x1B06,
    BC3_UNORM = 0x1C01, BC3_SRGB = 0x1C06,
    BC4_UNORM = 0x1D01, BC4_SRGB = 0x1D06,
    BC5_UNORM = 0x1E01, BC5_SRGB = 0x1E06,
    BC7_UNORM = 0x2001, BC7_SRGB = 0x2006,
}

/// <summary>A texture of a BNTX file, with a copy of its tiled data.</summary>
/// <param name="Name">The texture's name.</param>
/// <param name="Format">Its image format.</param>
/// <param name="Width">Width of mip 0 in pixels.</param>
/// <param name="Height">Height of mip 0 in pixels.</param>
/// <param name="MipCount">Number of mip levels.</param>
/// <param name="ArrayLength">Number of array layers; each takes an equal share of <paramref name="Data"/>.</param>
/// <param name="BlockHeightLog2">Block-linear block height of mip 0, as log2 of its GOB count.</param>
/// <param name="MipOffsets">Where each mip level of the first layer starts in <paramref name="Data"/>.</param>
/// <param name="Data">The tiled data of every layer and mip. Change it in place and save the file to write it back.</param>
public sealed record Texture(string Name, SurfaceFormat Format, int Width, int Height, int MipCount, int ArrayLength,
    int BlockHeightLog2, long[] MipOffsets, byte[] Data)
{
    /// <summary>Where <see cref="Data"/> starts in the file.</summary>
    internal int DataOffset { get; init; }
}
