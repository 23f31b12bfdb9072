namespace BfresSharp.Gx2;

/// <summary>
/// Filtering across slices, distinct from the XY filtering between texels
/// within a slice.
/// </summary>
public enum GX2TexZFilterType : uint
{
    /// <summary>
    /// Reuses the XY filter for slices.
    /// </summary>
    UseXY = 0,

    /// <summary>
    /// Uses the nearest slice.
    /// </summary>
    Point = 1,

    /// <summary>
    /// Interpolates across the two nearest slices.
    /// </summary>
    Linear = 2,
}
