namespace BfresSharp.Gx2;

/// <summary>
/// A color blend operand.
/// </summary>
public enum GX2BlendFunction : uint
{
    /// <summary>
    /// Zero.
    /// </summary>
    Zero = 0,

    /// <summary>
    /// One.
    /// </summary>
    One = 1,

    /// <summary>
    /// Source color.
    /// </summary>
    SourceColor = 2,

    /// <summary>
    /// One minus source color.
    /// </summary>
    OneMinusSourceColor = 3,

    /// <summary>
    /// Source alpha.
    /// </summary>
    SourceAlpha = 4,

    /// <summary>
    /// One minus source alpha.
    /// </summary>
    OneMinusSourceAlpha = 5,

    /// <summary>
    /// Destination alpha.
    /// </summary>
    DestinationAlpha = 6,

    /// <summary>
    /// One minus destination alpha.
    /// </summary>
    OneMinusDestinationAlpha = 7,

    /// <summary>
    /// Destination color.
    /// </summary>
    DestinationColor = 8,

    /// <summary>
    /// One minus destination color.
    /// </summary>
    OneMinusDestinationColor = 9,

    /// <summary>
    /// The smaller of the source alpha and one minus the destination alpha.
    /// </summary>
    SourceAlphaSaturate = 10,

    /// <summary>
    /// The blend constant color.
    /// </summary>
    ConstantColor = 13,

    /// <summary>
    /// One minus the blend constant color.
    /// </summary>
    OneMinusConstantColor = 14,

    /// <summary>
    /// The second output color from a dual source shader.
    /// </summary>
    Source1Color = 15,

    /// <summary>
    /// One minus the second output color.
    /// </summary>
    OneMinusSource1Color = 16,

    /// <summary>
    /// The second output alpha from a dual source shader.
    /// </summary>
    Source1Alpha = 17,

    /// <summary>
    /// One minus the second output alpha.
    /// </summary>
    OneMinusSource1Alpha = 18,

    /// <summary>
    /// The blend constant alpha.
    /// </summary>
    ConstantAlpha = 19,

    /// <summary>
    /// One minus the blend constant alpha.
    /// </summary>
    OneMinusConstantAlpha = 20,
}
