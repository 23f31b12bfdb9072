using BntxSharp;
using TexSharp;

namespace MeldaLin;

/// <summary>The texture names of a BNTX.</summary>
public static class BntxNames
{
    /// <summary>The names of the textures in a plain (decompressed) BNTX, in file order.</summary>
    public static IEnumerable<string> List(byte[] bntx) => BntxFile.Read(bntx).Textures.Select(t => t.Name);
}

/// <summary>Pixel edits of the textures in a BNTX.</summary>
public static class Textures
{
    /// <summary>
    /// Decodes the named texture to RGBA8, hands <paramref name="edit"/> the pixels of every array
    /// layer and mip level one after another (layer by layer, mips within each), encodes the result
    /// back in the texture's own format and tiling, and returns the whole new BNTX; null when the
    /// pixels come back unchanged.
    /// </summary>
    /// <exception cref="NotSupportedException">The texture's format is one that cannot be encoded here.</exception>
    public static byte[]? EditBntxPixels(byte[] bntx, string textureName, Func<byte[], byte[]> edit)
    {
        var file = BntxFile.Read(bntx);
        var texture = file.Textures.First(t => t.Name == textureName);
        // TexSharp names its formats as the BNTX does; a number means a format neither knows.
        if (!Enum.TryParse<TexFormat>(texture.Format.ToString(), out var format) || !Enum.IsDefined(format))
            throw new NotSupportedException($"Texture '{textureName}' is in format {texture.Format}, which cannot be encoded");
        var surface = new Surface(format, texture.Width, texture.Height, texture.BlockHeightLog2);
        var layerSize = texture.Data.Length / texture.ArrayLength;
        var levels = (from layer in Enumerable.Range(0, texture.ArrayLength)
                      from mip in Enumerable.Range(0, texture.MipCount)
                      select (Mip: mip, At: layer * layerSize + (int)texture.MipOffsets[mip])).ToArray();
        var before = levels.SelectMany(level => surface.ReadRgba(texture.Data.AsSpan(level.At), level.Mip)).ToArray();
        // The edit gets a copy, since it may change the array it is given and return that.
        var after = edit((byte[])before.Clone());
        if (after.AsSpan().SequenceEqual(before)) return null;
        var read = 0;
        foreach (var (mip, at) in levels)
        {
            surface.WriteRgba(after.AsSpan(read, surface.RgbaSize(mip)), texture.Data.AsSpan(at), mip);
            read += surface.RgbaSize(mip);
        }
        return file.Save();
    }
}
