// A small working replacement for the outside library BntxSharp, which no registry serves, written
// from its callers in MeldaLin: it reads a BNTX far enough to list its textures and find their
// data, and saves it again with that data patched in place, every other byte as it was.
using System.Buffers.Binary;
using System.Text;
using BntxSharp.NX;

namespace BntxSharp;

/// <summary>A BNTX texture container (little-endian, as the Switch writes it).</summary>
public sealed class BntxFile
{
    private readonly byte[] _bytes;

    private BntxFile(byte[] bytes, Texture[] textures) => (_bytes, Textures) = (bytes, textures);

    /// <summary>The textures, in the order of the file's texture table.</summary>
    public IReadOnlyList<Texture> Textures { get; }

    /// <summary>Reads a plain (decompressed) BNTX.</summary>
    public static BntxFile Read(byte[] bytes)
    {
        int U16(long at) => BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan((int)at));
        int I32(long at) => BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan((int)at));
        long I64(long at) => BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan((int)at));
        // The NX header follows the 0x20-byte file header; its texture table holds a pointer to
        // each BRTI. The pointers in an unrelocated file are offsets from its start.
        var textures = new Texture[I32(0x24)];
        for (var i = 0; i < textures.Length; i++)
        {
            var info = I64(I64(0x28) + 8 * i);
            // The name points at a string of the _STR table: a 16-bit length, then the characters.
            var name = I64(info + 0x60);
            // Mip pointers point into the BRTD section; mip 0 starts the texture's data, which
            // holds every array layer.
            var mips = Enumerable.Range(0, U16(info + 0x16)).Select(m => I64(I64(info + 0x70) + 8 * m)).ToArray();
            var start = (int)mips[0];
            textures[i] = new Texture(
                Encoding.UTF8.GetString(bytes, (int)name + 2, U16(name)),
                (SurfaceFormat)I32(info + 0x1C),
                I32(info + 0x24),
                I32(info + 0x28),
                mips.Length,
                I32(info + 0x30),
                I32(info + 0x34) & 7,
                [.. mips.Select(m => m - start)],
                bytes.AsSpan(start, I32(info + 0x50)).ToArray()) { DataOffset = start };
        }
        return new BntxFile(bytes, textures);
    }

    /// <summary>The file's bytes with each texture's <see cref="Texture.Data"/> written back in place.</summary>
    public byte[] Save()
    {
        var bytes = (byte[])_bytes.Clone();
        foreach (var texture in Textures) texture.Data.CopyTo(bytes, texture.DataOffset);
        return bytes;
    }
}
