/*
 * Chooses the tile mode a mip level is stored in, starting from the surface's base mode. Level 0
 * keeps the base mode after a sample-count adjustment. Later levels drop bank swapping and fall
 * from macro to micro tiling when the rounded-up level is smaller than one macro tile scaled by
 * widthFactor. They also fall from thick to thin when fewer than four slices remain, and the
 * sample-count adjustment is applied again at the end.
 */
namespace BfresSharp.Gx2.Addressing;

/// <summary>Picks the tiling mode a mip level is stored in (Caicos's GX2AddrLib_GetMipTileMode):
/// small mips are demoted to a cheaper mode so they don't waste padding.</summary>
internal static class Gx2MipTileMode
{
    public static uint Choose(
        uint baseMode, uint bpp, uint level,
        uint width, uint height, uint slices, uint samples)
    {
        uint mode = ForSamples(baseMode, samples);
        if (level == 0)
            return mode;

        switch (bpp)
        {
            case 24:
            case 48:
            case 96:
                // Three-channel sizes are counted per channel here, so 24, 48 and 96 bpp become 8,
                // 16 and 32.
                bpp /= 3;
                break;
        }

        uint nextWidth = Gx2Alignments.NextPow2(width);
        uint nextHeight = Gx2Alignments.NextPow2(height);

        mode = Gx2TileModes.ToNonBankSwapped(mode);

        // Sample-tile footprint, in bytes, of one tile.
        uint tileBytes = samples * bpp * (Gx2TileModes.Thickness(mode) * 0x40) + 7 >> 3;

        // Note that + 7 binds before >> 3 in tileBytes. With 1 sample, 32 bpp and thickness 1,
        // (2048 + 7) >> 3 = 256, so the factor is 1. At 8 bpp a tile is 64 bytes and the factor is
        // 4, so a thin macro tile then needs a width of at least 128.
        uint widthFactor = tileBytes < 0x100
            ? Math.Max(1u, 0x100 / tileBytes)
            : 1;

        mode = FitMacroTile(mode, nextWidth, nextHeight, widthFactor);

        // Volumes with fewer than four slices drop from thick to thin tiling.
        if (Gx2Alignments.NextPow2(slices) < 4)
        {
            mode = mode switch
            {
                Gx2TileModes.Micro1dThick => Gx2TileModes.Micro1dThin,
                Gx2TileModes.Macro2dThick => Gx2TileModes.Macro2dThin1,
                Gx2TileModes.Macro3dThick => Gx2TileModes.Macro3dThin1,
                _ => mode,
            };
        }

        return ForSamples(mode, samples);
    }

    /// <summary>
    /// A single pass, never re-applied. Micro1dThin with more than one sample becomes Macro2dThin1.
    /// Micro1dThick becomes Macro2dThick at 2 or 4 samples and Micro1dThin at any other count above
    /// 1, so with 8 samples it ends as Micro1dThin.
    /// </summary>
    private static uint ForSamples(uint mode, uint samples) =>
        mode switch
        {
            Gx2TileModes.Micro1dThin when samples > 1 => Gx2TileModes.Macro2dThin1,
            Gx2TileModes.Micro1dThick => samples is 2 or 4 ? Gx2TileModes.Macro2dThick : samples > 1 ? Gx2TileModes.Micro1dThin : mode,
            _ => mode,
        };

    private static uint FitMacroTile(uint mode, uint width, uint height, uint widthFactor)
    {
        // The macro tile footprint per mode. Unlisted modes take 32 by 16, which only matters for
        // the macro modes the switch below can demote.
        var (macroWidth, macroHeight) = mode switch
        {
            Gx2TileModes.Macro2dThin2 => (16u, 32u),
            Gx2TileModes.Macro2dThin4 => (8u, 64u),
            _ => (32u, 16u),
        };

        if (width < widthFactor * macroWidth || height < macroHeight)
        {
            mode = mode switch
            {
                Gx2TileModes.Macro2dThin1 or Gx2TileModes.Macro2dThin2 or Gx2TileModes.Macro2dThin4 or Gx2TileModes.Macro3dThin1 => Gx2TileModes.Micro1dThin,
                Gx2TileModes.Macro2dThick or Gx2TileModes.Macro3dThick => Gx2TileModes.Micro1dThick,
                _ => mode,
            };
        }

        return mode;
    }
}
