namespace BfresSharp.Model.Geometry;

/// <summary>
/// The size of one index, with each value equal to the stride shift, so the
/// stride is 1 &lt;&lt; format.
/// </summary>
public enum IndexFormat : uint
{
    /// <summary>
    /// One byte per index.
    /// </summary>
    Byte = 0,

    /// <summary>
    /// Two bytes per index.
    /// </summary>
    UInt16 = 1,

    /// <summary>
    /// Four bytes per index.
    /// </summary>
    UInt32 = 2,
}
