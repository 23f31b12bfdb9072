namespace BfresSharp.Binary;

/// <summary>
/// The byte order a file is laid out in, which the format declares with the
/// FF FE or FE FF mark rather than assuming the host's.
/// </summary>
public enum ByteOrder
{
    /// <summary>
    /// Little is value zero, so a default ByteOrder is little-endian.
    /// </summary>
    Little,
    Big,
}
