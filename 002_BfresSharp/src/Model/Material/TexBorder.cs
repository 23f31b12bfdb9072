namespace BfresSharp.Model.Material;

/// <summary>
/// The color a texture border clamp resolves to.
/// </summary>
public enum TexBorder : byte
{
    /// <summary>
    /// White border color.
    /// </summary>
    White = 0,

    /// <summary>
    /// Transparent border color.
    /// </summary>
    Transparent = 1,

    /// <summary>
    /// Opaque border color.
    /// </summary>
    Opaque = 2,
}
