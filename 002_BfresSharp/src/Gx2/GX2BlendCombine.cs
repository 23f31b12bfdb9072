namespace BfresSharp.Gx2;

/// <summary>
/// How a blend operand's two products are combined.
/// </summary>
public enum GX2BlendCombine : uint
{
    /// <summary>
    /// Adds the two products.
    /// </summary>
    Add = 0,

    /// <summary>
    /// Subtracts the destination product from the source product.
    /// </summary>
    SourceMinusDestination = 1,

    /// <summary>
    /// Takes the minimum of the two products.
    /// </summary>
    Minimum = 2,

    /// <summary>
    /// Takes the maximum of the two products.
    /// </summary>
    Maximum = 3,

    /// <summary>
    /// Subtracts the source product from the destination product.
    /// </summary>
    DestinationMinusSource = 4,
}
