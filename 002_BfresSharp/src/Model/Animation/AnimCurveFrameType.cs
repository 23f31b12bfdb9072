namespace BfresSharp.Model.Animation;

/// <summary>
/// How a curve stores its frame values.
/// </summary>
public enum AnimCurveFrameType : ushort
{
    /// <summary>
    /// Stored as IEEE single precision.
    /// </summary>
    Single = 0,

    /// <summary>
    /// Stored as a fixed-point decimal.
    /// </summary>
    Decimal10x5 = 1,

    /// <summary>
    /// Stored in one byte.
    /// </summary>
    Byte = 2,
}
