using BfresSharp.Container;
using BfresSharp.Errors;
using BfresSharp.Model;
using BfresSharp.Switch.IO;
using BfresSharp.WiiU.IO;
using McSharp;

namespace BfresSharp;

/// <summary>
/// Entry points for loading and writing BFRES resource container files.
/// </summary>
public static class BfresFile
{
    /// <summary>
    /// Reads a BFRES container, including when wrapped in a MeshCodec package.
    /// </summary>
    /// <param name="data">The complete container or previously decoded MeshCodec bytes.</param>
    public static ResFile Read(ReadOnlyMemory<byte> data)
    {
        // The status is filled in by the decoder and picks the exception type when decoding
        // returns null.
        McStatus status = default;
        if (IsPackage(data.Span))
        {
            var decoded = MeshCodec.DecompressMc(data.Span, ref status);
            if (decoded is null)
            {
                // An unsupported package version is reported apart from other decode failures so
                // callers can tell a too-new file from a damaged one.
                throw status == McStatus.UnsupportedVersion
                    ? new BfresUnsupportedException($"The MeshCodec package version is not supported: {status}")
                    : new BfresFormatException($"The MeshCodec package could not be decoded: {status}");
            }
            // From here on the decoded bytes replace the package, so the header and platform
            // readers never see the MeshCodec wrapper.
            data = decoded;
        }

        var header = BfresHeaderReader.Read(data);
        // Anything not recorded as WiiU goes to the Switch reader, so an unrecognised platform
        // value is read as Switch.
        return header.Platform != BfresPlatform.WiiU
            ? SwitchFileReader.Read(data)
            : WiiUFileReader.Read(data);
    }

    /// <summary>
    /// Writes a BFRES container using the platform recorded in <see cref="ResFile.Platform"/>.
    /// </summary>
    public static byte[] Write(ResFile file) =>
        file.Platform != BfresPlatform.WiiU
            ? SwitchFileWriter.Write(file)
            : WiiUFileWriter.Write(file);

    /// <summary>
    /// Writes a BFRES container to a stream.
    /// </summary>
    public static void Write(ResFile file, Stream destination)
    {
        // Matches the byte-array overload: only WiiU takes the WiiU writer, everything else is
        // written as Switch.
        if (file.Platform == BfresPlatform.WiiU) WiiUFileWriter.Write(file, destination);
        else SwitchFileWriter.Write(file, destination);
    }

    /// <summary>
    /// Returns whether span starts with the MeshCodec package magic.
    /// </summary>
    public static bool IsPackage(ReadOnlySpan<byte> data) =>
        data.StartsWith("MCPK"u8);
}
