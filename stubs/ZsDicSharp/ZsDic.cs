// A small working replacement for the outside library ZsDicSharp, which no package registry
// serves, written from its callers: the game's zstd dictionaries, loaded from its
// Pack/ZsDic.pack.zs, and zstd compression with them through ZstdSharp.
using System.Buffers.Binary;
using SarcSharp;
using ZstdSharp;

namespace ZsDicSharp;

/// <summary>
/// The game's zstd dictionaries. Safe to use from several threads at once: each call makes its
/// own compressor or decompressor.
/// </summary>
public sealed class ZsDic
{
    private const uint DictionaryMagic = 0xEC30A437;

    private readonly Dictionary<string, byte[]> _byName = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<uint, byte[]> _byId = [];

    /// <param name="packZs">
    /// The bytes of Pack/ZsDic.pack.zs, a zstd-compressed SARC of <c>*.zsdic</c> files; null
    /// gives plain zstd with no dictionary.
    /// </param>
    public ZsDic(byte[]? packZs = null)
    {
        if (packZs is null) return;
        using var plain = new Decompressor();
        foreach (var entry in SarcFile.FromBinary(plain.Unwrap(packZs).ToArray()).Entries)
        {
            _byName[Path.GetFileName(entry.Name)] = entry.Data;
            // A dictionary in zstd's own format carries the id that the frames made with it name.
            if (entry.Data.Length >= 8 && BinaryPrimitives.ReadUInt32LittleEndian(entry.Data) == DictionaryMagic)
                _byId[BinaryPrimitives.ReadUInt32LittleEndian(entry.Data.AsSpan(4))] = entry.Data;
        }
    }

    /// <summary>Decompresses a zstd frame with the dictionary its header names, if any.</summary>
    public byte[] Decompress(ReadOnlySpan<byte> data)
    {
        using var decompressor = new Decompressor();
        if (FrameDictionary(data) is { } id && _byId.TryGetValue(id, out var dictionary))
            decompressor.LoadDictionary(dictionary);
        return decompressor.Unwrap(data).ToArray();
    }

    /// <summary>
    /// Compresses with the dictionary the file name picks, as the game does: <c>.pack.zs</c>
    /// files, <c>.bcett.byml.zs</c> files, and the rest each have their own.
    /// </summary>
    public byte[] Compress(ReadOnlySpan<byte> data, string name)
    {
        var dictionary = name.EndsWith(".pack.zs", StringComparison.OrdinalIgnoreCase) ? "pack.zsdic"
            : name.EndsWith(".bcett.byml.zs", StringComparison.OrdinalIgnoreCase) ? "bcett.byml.zsdic"
            : "zs.zsdic";
        using var compressor = new Compressor();
        if (_byName.TryGetValue(dictionary, out var bytes)) compressor.LoadDictionary(bytes);
        return compressor.Wrap(data).ToArray();
    }

    /// <summary>The dictionary id in a zstd frame header, or null when the frame names none.</summary>
    private static uint? FrameDictionary(ReadOnlySpan<byte> data)
    {
        if (data.Length < 6) return null;
        var descriptor = data[4];
        // The id follows the window byte, which a single-segment frame leaves out.
        var at = (descriptor & 0x20) != 0 ? 5 : 6;
        return (descriptor & 3) switch
        {
            1 when data.Length > at => data[at],
            2 when data.Length > at + 1 => BinaryPrimitives.ReadUInt16LittleEndian(data[at..]),
            3 when data.Length > at + 3 => BinaryPrimitives.ReadUInt32LittleEndian(data[at..]),
            _ => null,
        };
    }
}
