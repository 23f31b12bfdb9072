namespace BfresSharp.Gx2;

/// <summary>
/// Coordinate wrapping modes of a sampler.
/// </summary>
public enum GX2TexClamp : uint
{
    /// <summary>
    /// Repeats the texture.
    /// </summary>
    Wrap = 0,

    /// <summary>
    /// Repeats the texture mirrored.
    /// </summary>
    Mirror = 1,

    /// <summary>
    /// Clamps to the edge.
    /// </summary>
    Clamp = 2,

    /// <summary>
    /// Clamps to the edge of the mirrored texture.
    /// </summary>
    MirrorOnce = 3,

    /// <summary>
    /// Clamps into a half-pixel border.
    /// </summary>
    ClampHalfBorder = 4,

    /// <summary>
    /// Clamps to the edge of the mirrored texture with a half-pixel border.
    /// </summary>
    MirrorOnceHalfBorder = 5,

    /// <summary>
    /// Clamps into a border color.
    /// </summary>
    ClampBorder = 6,

    /// <summary>
    /// Clamps to the edge of the mirrored texture with a border color.
    /// </summary>
    MirrorOnceBorder = 7,

    /// <summary>
    /// Clamps to the edge.
    /// </summary>
    ClampToEdge = 8,
}
