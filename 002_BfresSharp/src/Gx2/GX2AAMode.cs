namespace BfresSharp.Gx2;

/// <summary>
/// How many samples the multisample buffer holds per pixel.
/// </summary>
public enum GX2AAMode : uint
{
    /// <summary>
    /// One sample per pixel.
    /// </summary>
    Mode1X = 0,

    /// <summary>
    /// Two samples per pixel.
    /// </summary>
    Mode2X = 1,

    /// <summary>
    /// Four samples per pixel.
    /// </summary>
    Mode4X = 2,

    /// <summary>
    /// Eight samples per pixel.
    /// </summary>
    Mode8X = 3,
}
