using BfresSharp.Gx2.Addressing;

namespace BfresSharp.Model.Texture;

/// <summary>
/// Reads and writes a texture's surface per mip level — where each level sits in the texture's data or mip block, and its conversion between
/// tiled and linear form.
/// </summary>
public static class TextureLevels
{
    /// <returns>The geometry of one mip level of this texture's surface.</returns>
    public static Gx2LevelInfo Info(Texture texture, int level) => Gx2SurfaceLayout.GetLevel(
        texture.Format,
        texture.Width,
        texture.Height,
        texture.Depth,
        texture.Dim,
        texture.TileMode,
        (uint)texture.AAMode,
        level);

    /// <returns>How many slices the level holds; at least one.</returns>
    public static int SliceCount(Texture texture, int level) => (int)Math.Max(1u, Info(texture, level).Depth);

    /// <returns>One mip's tiled (swizzled) surface bytes; an empty span when the texture does not hold it.</returns>
    public static ReadOnlySpan<byte> Surface(Texture texture, int level)
    {
        var (block, start, length) = Locate(texture, level);
        // The end is summed as a long so that a large start plus length cannot wrap past int and
        // slip through the bounds check.
        return block is { } data && start >= 0 && (long)start + length <= data.Length ? data.Span.Slice(start, length) : [];
    }

    /// <returns>One slice of one mip, linearized.</returns>
    public static byte[] Deswizzle(Texture texture, int level, int slice = 0)
    {
        var info = Info(texture, level);
        var surface = Surface(texture, level);
        // The surface is also empty when the level is outside the mip count or its block is null.
        if (surface.IsEmpty)
        {
            throw new InvalidOperationException($"The texture does not hold the data of level {level}.");
        }

        var linear = new byte[Gx2Swizzler.LinearSize(in info)];
        Gx2Swizzler.Deswizzle(in info, slice, texture.Swizzle, surface, linear);
        return linear;
    }

    /// <summary>
    /// Writes an edited slice of one mip back in tiled form, into a copy of the block's bytes that then replaces the block.
    /// <paramref name="rows"/> is the slice's linear data.
    /// </summary>
    public static void Swizzle(Texture texture, int level, int slice, ReadOnlySpan<byte> rows)
    {
        var info = Info(texture, level);
        var (block, start, length) = Locate(texture, level);
        if (block is not { } data || start < 0 || (long)start + length > data.Length)
        {
            throw new InvalidOperationException($"The texture does not hold the data of level {level}.");
        }

        // The tiled bytes are written into a copy, and the texture's current block is replaced
        // only once the write is done.
        var bytes = data.ToArray();
        Gx2Swizzler.Swizzle(in info, slice, texture.Swizzle, rows, bytes.AsSpan(start, length));
        // Level 0 lives in Data, every other level in MipData.
        if (level == 0)
        {
            texture.Data = bytes;
        }
        else
        {
            texture.MipData = bytes;
        }
    }

    /// <returns>Which block a mip's surface bytes sit in, and where in it — level 0 leads the texture's block, the rest the mip block.</returns>
    private static (ReadOnlyMemory<byte>? Block, int Start, int Length) Locate(Texture texture, int level)
    {
        // A MipCount of zero still allows level 0.
        if (level < 0 || level >= Math.Max(1u, texture.MipCount))
        {
            return (null, -1, 0);
        }

        var length = (int)Info(texture, level).Size;
        return level == 0
            ? (texture.Data, 0, length)
            : (texture.MipData, (int)MipStart(texture, level), length);
    }

    /// <returns>Where a mip's surface sits within the mip block, from the stored offsets when they are set, else computed.</returns>
    private static uint MipStart(Texture texture, int level)
    {
        // Level 1 opens the mip block.
        if (level == 1)
        {
            return 0;
        }

        // Offsets are indexed by level - 1, so level 3 reads MipOffsets[2]. The stored table is
        // used only when it is long enough and its first entry is nonzero; otherwise the whole
        // chain is computed on each call.
        return texture.MipOffsets.Length >= level && texture.MipOffsets[0] != 0
            ? texture.MipOffsets[level - 1]
            : Gx2MipChain.Compute(texture.Format, texture.Width, texture.Height, texture.Depth, texture.Dim, texture.TileMode, (uint)texture.AAMode, texture.Swizzle, (int)texture.MipCount).Offsets[level - 1];
    }
}
