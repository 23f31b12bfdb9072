namespace BfresSharp.Model.Animation;

/// <summary>
/// How a keyed curve compresses its keys.
/// </summary>
public enum AnimCurveKeyType : ushort
{
    /// <summary>
    /// Keys are stored at full precision.
    /// </summary>
    Single = 0,

    /// <summary>
    /// Keys are stored as sixteen-bit integers.
    /// </summary>
    Int16 = 4,

    /// <summary>
    /// Keys are stored as signed bytes.
    /// </summary>
    SByte = 8,
}
