namespace BfresSharp.Model.Material;

/// <summary>
/// What the binary render state mode resolves to.
/// </summary>
public enum RenderStateMode : uint
{
    /// <summary>
    /// The material uses custom control flags.
    /// </summary>
    Custom = 0,

    /// <summary>
    /// Opaque materials.
    /// </summary>
    Opaque = 1,

    /// <summary>
    /// Alpha-masked materials.
    /// </summary>
    AlphaMask = 2,

    /// <summary>
    /// Translucent materials.
    /// </summary>
    Translucent = 3,
}
