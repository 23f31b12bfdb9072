namespace BfresSharp.Model.Material;

/// <summary>
/// How a Switch sampler repeats a texture past its edge, as the sampler byte stores it. The GX2
/// numbering in <see cref="Gx2.GX2TexClamp"/> differs from 3 up, so it is kept apart.
/// </summary>
public enum TexWrap : byte
{
    /// <summary>
    /// Repeats the texture.
    /// </summary>
    Repeat = 0,

    /// <summary>
    /// Repeats the texture mirrored.
    /// </summary>
    Mirror = 1,

    /// <summary>
    /// Clamps to the edge.
    /// </summary>
    Clamp = 2,

    /// <summary>
    /// Clamps to the edge texel.
    /// </summary>
    ClampToEdge = 3,

    /// <summary>
    /// Mirrors once, then clamps.
    /// </summary>
    MirrorOnce = 4,

    /// <summary>
    /// Mirrors once, then clamps to the edge texel.
    /// </summary>
    MirrorOnceClampToEdge = 5,
}
