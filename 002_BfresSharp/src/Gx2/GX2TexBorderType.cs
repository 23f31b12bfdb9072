namespace BfresSharp.Gx2;

/// <summary>
/// The color produced by the border clamps.
/// </summary>
public enum GX2TexBorderType : uint
{
    /// <summary>
    /// Transparent black.
    /// </summary>
    ClearBlack = 0,

    /// <summary>
    /// Opaque black.
    /// </summary>
    SolidBlack = 1,

    /// <summary>
    /// Opaque white.
    /// </summary>
    SolidWhite = 2,

    /// <summary>
    /// A color supplied by the border color registers.
    /// </summary>
    UseRegister = 3,
}
