namespace BfresSharp.Gx2;

/// <summary>
/// Magnification and minification filtering of a sampler.
/// </summary>
public enum GX2TexXYFilterType : uint
{
    /// <summary>
    /// Uses the nearest texel.
    /// </summary>
    Point = 0,

    /// <summary>
    /// Interpolates across the four nearest texels.
    /// </summary>
    Bilinear = 1,
}
