namespace BfresSharp.Gx2;

/// <summary>
/// The pixel format of a surface, as a GX2 SDK code. The low 6 bits are the hardware format and
/// bits 8–11 the number class (0x100 UInt, 0x200 SNorm, 0x300 SInt, 0x400 SRGB, 0x800 Float), so a
/// code read from a file keeps its value even when it has no name here.
/// </summary>
public enum GX2SurfaceFormat : uint
{
    /// <summary>
    /// No format.
    /// </summary>
    Invalid = 0,

    /// <summary>
    /// Four 8-bit unsigned normalized channels.
    /// </summary>
    TCS_R8_G8_B8_A8_UNorm = 0x1A,

    /// <summary>
    /// Four 8-bit channels, the color ones in sRGB.
    /// </summary>
    TCS_R8_G8_B8_A8_SRGB = 0x41A,

    /// <summary>
    /// BC1 (DXT1) blocks, unsigned normalized.
    /// </summary>
    T_BC1_UNorm = 0x31,

    /// <summary>
    /// BC1 (DXT1) blocks in sRGB.
    /// </summary>
    T_BC1_SRGB = 0x431,

    /// <summary>
    /// BC2 (DXT3) blocks, unsigned normalized.
    /// </summary>
    T_BC2_UNorm = 0x32,

    /// <summary>
    /// BC3 (DXT5) blocks, unsigned normalized.
    /// </summary>
    T_BC3_UNorm = 0x33,

    /// <summary>
    /// BC4 blocks, one unsigned normalized channel.
    /// </summary>
    T_BC4_UNorm = 0x34,

    /// <summary>
    /// BC4 blocks, one signed normalized channel.
    /// </summary>
    T_BC4_SNorm = 0x234,

    /// <summary>
    /// BC5 blocks, two unsigned normalized channels.
    /// </summary>
    T_BC5_UNorm = 0x35,

    /// <summary>
    /// BC5 blocks, two signed normalized channels.
    /// </summary>
    T_BC5_SNorm = 0x235,
}
