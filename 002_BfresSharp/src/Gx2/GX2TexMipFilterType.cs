namespace BfresSharp.Gx2;

/// <summary>
/// Filtering between mipmap levels.
/// </summary>
public enum GX2TexMipFilterType : uint
{
    /// <summary>
    /// No mipmapping; the base level only.
    /// </summary>
    NoMip = 0,

    /// <summary>
    /// Uses the nearest mipmap level.
    /// </summary>
    Point = 1,

    /// <summary>
    /// Interpolates between the two nearest mipmap levels.
    /// </summary>
    Linear = 2,
}
