// Stand-in for McSharp, the game's mesh codec for "MCPK" packages. No package registry serves it
// and its real work would outgrow its one caller (BfresFile.Read), so this stand-in only reads
// the package header and reports every package as a version it cannot unpack.
namespace McSharp;

/// <summary>Outcome of a decompression; the default value means no error.</summary>
public enum McStatus
{
    Ok,
    NotAPackage,
    UnsupportedVersion,
}

/// <summary>The MCPK decompressor.</summary>
public static class MeshCodec
{
    /// <summary>
    /// Returns the plain file inside an MCPK package, or null with <paramref name="status"/> set.
    /// This stand-in unpacks no version, so a package gives <see cref="McStatus.UnsupportedVersion"/>.
    /// </summary>
    public static byte[]? DecompressMc(ReadOnlySpan<byte> data, ref McStatus status)
    {
        status = data.StartsWith("MCPK"u8) ? McStatus.UnsupportedVersion : McStatus.NotAPackage;
        return null;
    }
}
