namespace BfresSharp.Gx2;

/// <summary>
/// What a stencil write or test does to the stencil value, with each value
/// equal to its hardware code.
/// </summary>
public enum GX2StencilFunction : uint
{
    /// <summary>
    /// Leave the stencil value unchanged.
    /// </summary>
    Keep = 0,

    /// <summary>
    /// Write zero.
    /// </summary>
    Zero = 1,

    /// <summary>
    /// Write the reference value.
    /// </summary>
    Replace = 2,

    /// <summary>
    /// Increment, saturating at the largest value.
    /// </summary>
    Increment = 3,

    /// <summary>
    /// Decrement, saturating at zero.
    /// </summary>
    Decrement = 4,

    /// <summary>
    /// Invert the bits of the value.
    /// </summary>
    Invert = 5,

    /// <summary>
    /// Increment, wrapping back to zero on overflow.
    /// </summary>
    IncrementWrap = 6,

    /// <summary>
    /// Decrement, wrapping to the largest value on underflow.
    /// </summary>
    DecrementWrap = 7,
}
