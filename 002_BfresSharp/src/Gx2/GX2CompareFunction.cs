namespace BfresSharp.Gx2;

/// <summary>
/// A depth, stencil, or alpha comparison.
/// </summary>
public enum GX2CompareFunction : uint
{
    /// <summary>
    /// Never passes.
    /// </summary>
    Never = 0,

    /// <summary>
    /// Passes when the source is less.
    /// </summary>
    Less = 1,

    /// <summary>
    /// Passes when the source is equal.
    /// </summary>
    Equal = 2,

    /// <summary>
    /// Passes when the source is less than or equal.
    /// </summary>
    LessOrEqual = 3,

    /// <summary>
    /// Passes when the source is greater.
    /// </summary>
    Greater = 4,

    /// <summary>
    /// Passes when the source is not equal.
    /// </summary>
    NotEqual = 5,

    /// <summary>
    /// Passes when the source is greater than or equal.
    /// </summary>
    GreaterOrEqual = 6,

    /// <summary>
    /// Always passes.
    /// </summary>
    Always = 7,
}
