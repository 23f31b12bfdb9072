namespace Tkvsc.Plugins;

/// <summary>
/// A file format that opens as an archive of named files: the program reads it into entries,
/// lets the commands change them, and writes it back in its own format.
/// </summary>
public interface IArchiveFormat
{
    /// <summary>Whether the (decompressed) bytes are a file of this format.</summary>
    bool Matches(ReadOnlySpan<byte> data);

    IReadOnlyList<ArchiveFile> Read(byte[] data, string logicalPath);

    /// <summary>The file rebuilt from <paramref name="original"/> with the given entries.</summary>
    byte[] Write(IReadOnlyList<ArchiveFile> files, byte[] original, string logicalPath);
}

/// <summary>One entry of a plugin archive.</summary>
public sealed record ArchiveFile(string Name, byte[] Data);
