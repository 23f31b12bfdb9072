namespace BfresSharp.Model.Material;

/// <summary>
/// Anisotropic filtering strengths a material's texture sampler can ask for,
/// stored as the ratio itself rather than a hardware index.
/// </summary>
public enum TexAnisotropy : byte
{
    /// <summary>
    /// No anisotropic filtering.
    /// </summary>
    Ratio1 = 1,

    /// <summary>
    /// Two samples along the longer axis.
    /// </summary>
    Ratio2 = 2,

    /// <summary>
    /// Four samples along the longer axis.
    /// </summary>
    Ratio4 = 4,

    /// <summary>
    /// Eight samples along the longer axis.
    /// </summary>
    Ratio8 = 8,

    /// <summary>
    /// Sixteen samples along the longer axis.
    /// </summary>
    Ratio16 = 16,
}
