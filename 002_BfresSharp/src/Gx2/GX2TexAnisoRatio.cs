namespace BfresSharp.Gx2;

/// <summary>
/// Anisotropic filtering strength of a sampler.
/// </summary>
public enum GX2TexAnisoRatio : uint
{
    /// <summary>
    /// No anisotropic filtering.
    /// </summary>
    Ratio_1_1 = 0,

    /// <summary>
    /// Two samples along the longer axis.
    /// </summary>
    Ratio_2_1 = 1,

    /// <summary>
    /// Four samples along the longer axis.
    /// </summary>
    Ratio_4_1 = 2,

    /// <summary>
    /// Eight samples along the longer axis.
    /// </summary>
    Ratio_8_1 = 3,

    /// <summary>
    /// Sixteen samples along the longer axis.
    /// </summary>
    Ratio_16_1 = 4,
}
