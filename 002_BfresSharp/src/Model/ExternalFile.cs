namespace BfresSharp.Model;

/// An opaque file a format embeds after its structured data.
public sealed class ExternalFile
{
    /// The bytes to embed.
    public ReadOnlyMemory<byte> Data { get; set; }

    /// The data's position in the source file, or <c>-1</c> when there is none.
    public int DataPosition { get; set; } = -1;
}
