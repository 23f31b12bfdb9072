namespace BfresSharp.Gx2.Addressing;

/// <summary>The tile modes a texture store uses.</summary>
/// <remarks>The encodings that differ only in pipe and bank swizzling report the same data layout under <see cref="IsLinear"/>, <see cref="IsMicroTiled"/> and <see cref="IsMacroTiled"/> as the encodings they extend.</remarks>
internal static class Gx2TileModes
{
    /// <summary>
    /// These values are the hardware encodings, and the range checks below rely on their numeric
    /// order.
    /// </summary>
    public const uint LinearGeneral = 0x0;
    public const uint LinearAligned = 0x1;
    public const uint Micro1dThin = 0x2;
    public const uint Micro1dThick = 0x3;
    public const uint Macro2dThin1 = 0x4;
    public const uint Macro2dThin2 = 0x5;
    public const uint Macro2dThin4 = 0x6;
    public const uint Macro2dThick = 0x7;
    public const uint Macro2bThin1 = 0x8;
    public const uint Macro2bThin2 = 0x9;
    public const uint Macro2bThin4 = 0xa;
    public const uint Macro2bThick = 0xb;
    public const uint Macro3dThin1 = 0xc;
    public const uint Macro3dThick = 0xd;
    public const uint Macro3bThin1 = 0xe;
    public const uint Macro3bThick = 0xf;

    /// <summary>Gets whether <paramref name="mode"/> stores pixels in plain rows.</summary>
    public static bool IsLinear(uint mode) => mode is <= LinearAligned;

    /// <summary>Gets whether <paramref name="mode"/> uses micro tiling.</summary>
    public static bool IsMicroTiled(uint mode) => mode is Micro1dThin or Micro1dThick;

    /// <summary>Gets whether <paramref name="mode"/> uses macro tiling.</summary>
    public static bool IsMacroTiled(uint mode) => mode >= Macro2dThin1;

    /// <summary>Gets the number of pixel planes <paramref name="mode"/> stores at a time.</summary>
    public static uint Thickness(uint mode) => mode is Micro1dThick or Macro2dThick or Macro2bThick or Macro3dThick or Macro3bThick ? 4u : 1u;

    /// <summary>Gets whether <paramref name="mode"/> packs four planes into each macro tile.</summary>
    public static bool IsThickMacroTiled(uint mode) => mode is Macro2dThick or Macro2bThick or Macro3dThick or Macro3bThick;

    /// <summary>Gets whether <paramref name="mode"/> swaps banks by a macro tile's position in memory.</summary>
    public static bool IsBankSwapped(uint mode) => mode is >= Macro2bThin1 and <= Macro2bThick or Macro3bThin1 or Macro3bThick;

    /// <summary>Gets the aspect ratio of a macro tile of <paramref name="mode"/>.</summary>
    public static uint AspectRatio(uint mode) => mode switch
    {
        Macro2dThin2 or Macro2bThin2 => 2,
        Macro2dThin4 or Macro2bThin4 => 4,
        _ => 1
    };

    /// <summary>Gets the per-slice rotation of <paramref name="mode"/>'s pipe and bank swizzle.</summary>
    public static uint Rotation(uint mode) => mode switch
    {
        >= Macro2dThin1 and <= Macro2bThick => 2,
        >= Macro3dThin1 and <= Macro3bThick => 1,
        _ => 0
    };

    /// <summary>Gets the encoding that differs from <paramref name="mode"/> only in lacking bank swapping.</summary>
    public static uint ToNonBankSwapped(uint mode) => mode switch
    {
        Macro2bThin1 => Macro2dThin1,
        Macro2bThin2 => Macro2dThin2,
        Macro2bThin4 => Macro2dThin4,
        Macro2bThick => Macro2dThick,
        Macro3bThin1 => Macro3dThin1,
        Macro3bThick => Macro3dThick,
        _ => mode
    };

    /// <summary>Gets the width and height in pixels of a macro tile using <paramref name="mode"/>.</summary>
    public static (uint width, uint height) MacroTileSize(uint mode)
    {
        // The area stays at 512 pixels, so aspect 2 gives a 16 by 32 tile and aspect 4 gives 8 by
        // 64.
        var aspect = AspectRatio(mode);
        return (32 / aspect, 16 * aspect);
    }
}
