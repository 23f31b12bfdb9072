using Tkvsc.Plugins;
using Yaz0Sharp;
using ZsDicSharp;

namespace MeldaLin;

/// <summary>
/// Takes off and puts back the compression the game stores files in: zstd (<c>.zs</c>), with the
/// game's dictionaries when the RomFS has <c>Pack/ZsDic.pack.zs</c>, and Yaz0. Also carries the
/// program's archive formats, so whatever opens a file can open it as an archive. Safe to use from
/// several threads at once.
/// </summary>
public sealed class Containers(string romfs, IReadOnlyList<IArchiveFormat> formats)
{
    // Loaded on first use: a command that meets no zstd file never reads the dictionaries.
    private readonly Lazy<ZsDic> _zstd = new(() =>
    {
        var pack = Path.Combine(romfs, "Pack", "ZsDic.pack.zs");
        return new ZsDic(romfs.Length > 0 && File.Exists(pack) ? File.ReadAllBytes(pack) : null);
    });

    public IReadOnlyList<IArchiveFormat> Formats => formats;

    public static bool IsZstd(ReadOnlySpan<byte> data) => data.StartsWith((ReadOnlySpan<byte>)[0x28, 0xB5, 0x2F, 0xFD]);

    /// <summary>The plain bytes: zstd and Yaz0 data decompressed, anything else as it is.</summary>
    public byte[] Decompress(byte[] data) =>
        IsZstd(data) ? _zstd.Value.Decompress(data) : Yaz0.IsYaz0(data) ? Yaz0.Decompress(data) : data;

    /// <summary>Compresses as zstd, with the dictionary the path's name picks, or as Yaz0, or not at all.</summary>
    public byte[] Compress(byte[] data, string path, bool zstd, bool yaz0) =>
        zstd ? _zstd.Value.Compress(data, Path.GetFileName(path)) : yaz0 ? Yaz0.Compress(data) : data;

    /// <summary>New plain bytes compressed the way <paramref name="original"/> was.</summary>
    public byte[] CompressLike(byte[] plain, byte[] original, string path) =>
        Compress(plain, path, IsZstd(original), Yaz0.IsYaz0(original));
}
