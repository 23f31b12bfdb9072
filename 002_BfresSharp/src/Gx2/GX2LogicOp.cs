namespace BfresSharp.Gx2;

/// <summary>
/// A logical operation applied to color writes, with each value equal to its
/// eight-bit truth table.
/// </summary>
public enum GX2LogicOp : uint
{
    /// <summary>
    /// Always zero.
    /// </summary>
    Clear = 0b0000_0000,

    /// <summary>
    /// Always one.
    /// </summary>
    Set = 0b1111_1111,

    /// <summary>
    /// Copy the source.
    /// </summary>
    Copy = 0b1100_1100,

    /// <summary>
    /// Copy the inverted source.
    /// </summary>
    InverseCopy = 0b0011_0011,

    /// <summary>
    /// Leave the destination as it is.
    /// </summary>
    NoOperation = 0b1010_1010,

    /// <summary>
    /// Invert the destination.
    /// </summary>
    Inverse = 0b0101_0101,

    /// <summary>
    /// And the source and the destination.
    /// </summary>
    And = 0b1000_1000,

    /// <summary>
    /// And the source and the destination, then invert.
    /// </summary>
    NAnd = 0b0111_0111,

    /// <summary>
    /// Or the source and the destination.
    /// </summary>
    Or = 0b1110_1110,

    /// <summary>
    /// Or the source and the destination, then invert.
    /// </summary>
    NOr = 0b0001_0001,

    /// <summary>
    /// Exclusive-or of the source and the destination.
    /// </summary>
    XOr = 0b0110_0110,

    /// <summary>
    /// Exclusive-nor of the source and the destination.
    /// </summary>
    Equivalent = 0b1001_1001,

    /// <summary>
    /// And the source with the inverted destination.
    /// </summary>
    ReverseAnd = 0b0100_0100,

    /// <summary>
    /// And the inverted source with the destination.
    /// </summary>
    InverseAnd = 0b0010_0010,

    /// <summary>
    /// Or the source with the inverted destination.
    /// </summary>
    ReverseOr = 0b1101_1101,

    /// <summary>
    /// Or the inverted source with the destination.
    /// </summary>
    InverseOr = 0b1011_1011,
}
