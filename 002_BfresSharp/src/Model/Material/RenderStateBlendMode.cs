namespace BfresSharp.Model.Material;

/// <summary>
/// What the binary render state blend control resolves to.
/// </summary>
public enum RenderStateBlendMode : uint
{
    /// <summary>
    /// No blending.
    /// </summary>
    None = 0,

    /// <summary>
    /// Blends color values.
    /// </summary>
    Color = 1,

    /// <summary>
    /// Applies a logic operation.
    /// </summary>
    Logic = 2,
}
