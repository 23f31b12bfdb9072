// A small working replacement for the outside library TexSharp, which no registry serves, written
// from its callers in MeldaLin: a few Switch pixel formats to and from RGBA8, and the Switch
// block-linear tiling of one mip level. Block compression is done by BCnEncoder.Net.
using System.Runtime.InteropServices;
using BCnEncoder.Decoder;
using BCnEncoder.Encoder;
using BCnEncoder.Shared;

namespace TexSharp;

/// <summary>
/// The pixel formats this library converts. Each UNORM is followed by its SRGB twin: SRGB only
/// tells the GPU how to read the bytes, so both convert alike and the bytes keep their stored values.
/// </summary>
public enum TexFormat
{
    R8G8B8A8_UNORM, R8G8B8A8_SRGB,
    B8G8R8A8_UNORM, B8G8R8A8_SRGB,
    BC1_UNORM, BC1_SRGB,
    BC2_UNORM, BC2_SRGB,
    BC3_UNORM, BC3_SRGB,
    BC4_UNORM, BC4_SRGB,
    BC5_UNORM, BC5_SRGB,
    BC7_UNORM, BC7_SRGB,
}

/// <summary>
/// A 2D texture surface tiled block-linear: GOBs of 64 bytes × 8 rows, stacked
/// 2^<paramref name="BlockHeightLog2"/> GOBs high (the block height of mip 0).
/// </summary>
/// <param name="Format">The pixel format.</param>
/// <param name="Width">Width of mip 0 in pixels.</param>
/// <param name="Height">Height of mip 0 in pixels.</param>
/// <param name="BlockHeightLog2">Block height of mip 0, as log2 of its GOB count.</param>
public sealed record Surface(TexFormat Format, int Width, int Height, int BlockHeightLog2)
{
    // The codec for each UNORM/SRGB pair, in enum order. BC1 keeps its 1-bit alpha, so a cut-out
    // texture stays cut out when written back.
    private static readonly CompressionFormat[] Codecs =
        [CompressionFormat.Rgba, CompressionFormat.Bgra, CompressionFormat.Bc1WithAlpha, CompressionFormat.Bc2,
         CompressionFormat.Bc3, CompressionFormat.Bc4, CompressionFormat.Bc5, CompressionFormat.Bc7];

    private CompressionFormat Codec => Codecs[(int)Format / 2];

    // Block-compressed formats store 4×4 pixels per block; the plain ones are one pixel per "block".
    private int BlockSide => Format >= TexFormat.BC1_UNORM ? 4 : 1;

    private int BlockBytes => new BcDecoder().GetBlockSize(Codec);

    private int MipWidth(int mip) => Math.Max(1, Width >> mip);

    private int MipHeight(int mip) => Math.Max(1, Height >> mip);

    /// <summary>The length of one mip level in RGBA8: 4 bytes per pixel.</summary>
    public int RgbaSize(int mip) => 4 * MipWidth(mip) * MipHeight(mip);

    /// <summary>
    /// The bytes one mip level takes when tiled: whole GOBs across, whole blocks of GOBs down. Mip
    /// levels follow one another at these sizes.
    /// </summary>
    public int MipSize(int mip)
    {
        var (across, down, gobs) = Blocks(mip);
        return (across * BlockBytes + 63) / 64 * 512 * gobs * ((down + 8 * gobs - 1) / (8 * gobs));
    }

    /// <summary>Untiles and decodes one mip level, whose tiled bytes start at <paramref name="tiled"/>.</summary>
    public byte[] ReadRgba(ReadOnlySpan<byte> tiled, int mip)
    {
        var size = BlockBytes;
        var offsets = BlockOffsets(mip);
        var linear = new byte[offsets.Length * size];
        for (var i = 0; i < offsets.Length; i++) tiled.Slice(offsets[i], size).CopyTo(linear.AsSpan(i * size));
        return MemoryMarshal.AsBytes(new BcDecoder().DecodeRaw(linear, MipWidth(mip), MipHeight(mip), Codec).AsSpan()).ToArray();
    }

    /// <summary>
    /// Encodes one mip level from RGBA8 and tiles it into <paramref name="tiled"/>. Only the bytes
    /// that hold pixels are written; the padding of the GOBs keeps what it had.
    /// </summary>
    public void WriteRgba(ReadOnlySpan<byte> rgba, Span<byte> tiled, int mip)
    {
        // BC7's balanced search takes many times longer on detailed textures than its fast one,
        // for next to no gain, so BC7 goes fast; the other formats encode quickly either way.
        var quality = Codec == CompressionFormat.Bc7 ? CompressionQuality.Fast : CompressionQuality.Balanced;
        var encoder = new BcEncoder(Codec) { OutputOptions = { GenerateMipMaps = false, Quality = quality } };
        var linear = encoder.EncodeToRawBytes(rgba, MipWidth(mip), MipHeight(mip), PixelFormat.Rgba32, 0, out _, out _);
        var size = BlockBytes;
        var offsets = BlockOffsets(mip);
        for (var i = 0; i < offsets.Length; i++) linear.AsSpan(i * size, size).CopyTo(tiled[offsets[i]..]);
    }

    /// <summary>
    /// Blocks across and down, and the block height in GOBs. A small mip takes a lower block
    /// height: it halves while the level fits in half of it, as the GPU lays small levels out.
    /// </summary>
    private (int Across, int Down, int Gobs) Blocks(int mip)
    {
        var down = (MipHeight(mip) + BlockSide - 1) / BlockSide;
        var gobs = 1 << BlockHeightLog2;
        while (gobs > 1 && down <= 4 * gobs) gobs /= 2;
        return ((MipWidth(mip) + BlockSide - 1) / BlockSide, down, gobs);
    }

    /// <summary>Where each block of the level sits in the tiled bytes, in row order.</summary>
    private int[] BlockOffsets(int mip)
    {
        var (across, down, gobs) = Blocks(mip);
        var size = BlockBytes;
        var gobsAcross = (across * size + 63) / 64;
        var offsets = new int[across * down];
        for (var y = 0; y < down; y++)
            for (var x = 0; x < across; x++)
            {
                // A block is at most 16 bytes and never straddles a 16-byte run, so its bytes stay together.
                var b = x * size;
                var gob = y / (8 * gobs) * gobsAcross * gobs + b / 64 * gobs + y % (8 * gobs) / 8;
                offsets[y * across + x] = gob * 512 + b % 64 / 32 * 256 + y % 8 / 2 * 64 + b % 32 / 16 * 32 + y % 2 * 16 + b % 16;
            }
        return offsets;
    }
}
