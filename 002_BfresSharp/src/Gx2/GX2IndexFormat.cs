namespace BfresSharp.Gx2;

/// <summary>
/// The layout of an index buffer, including its byte order.
/// </summary>
public enum GX2IndexFormat : uint
{
    /// <summary>
    /// Sixteen-bit little-endian indices.
    /// </summary>
    UInt16LittleEndian = 0,

    /// <summary>
    /// Thirty-two-bit little-endian indices.
    /// </summary>
    UInt32LittleEndian = 1,

    /// <summary>
    /// Sixteen-bit big-endian indices.
    /// </summary>
    UInt16 = 4,

    /// <summary>
    /// Thirty-two-bit big-endian indices.
    /// </summary>
    UInt32 = 9,
}
