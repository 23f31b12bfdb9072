/*
 * Turns a Gx2SizeRequest for one mip level into a Gx2LevelInfo by padding the level's width,
 * height and slices to its tile mode's alignments and sizing the padded block. Size routes on the
 * request's Mode to the linear, micro-tiled or macro-tiled path. Each path first runs Prepare to
 * round mip dimensions up, may demote a thick mode to thin for shallow mips, pads through
 * Gx2Alignments.Pad and rounds the bit count up to whole bytes. The macro path falls back to
 * micro-tiled sizing, keeping the base mode's alignments, when a mip whose mode has left a thick
 * macro base is smaller than that base's tile.
 */
namespace BfresSharp.Gx2.Addressing;

/// <summary>The inputs for sizing one mip level per layout family: Caicos GX2AddrLib linear/1D-tiled/2D-tiled.</summary>
internal readonly record struct Gx2SizeRequest(
    uint Mode, uint BaseMode, uint Bpp, uint Samples,
    uint Width, uint Height, uint Slices, uint MipLevel,
    uint PadDims, bool Cube, bool ThreeByte);

internal static class Gx2LevelSizer
{
    public static Gx2LevelInfo Size(in Gx2SizeRequest request) =>
        Gx2TileModes.IsLinear(request.Mode) ? Linear(request)
        : Gx2TileModes.IsMicroTiled(request.Mode) ? MicroTiled(request)
        : MacroTiled(request);

    private static Gx2LevelInfo Linear(in Gx2SizeRequest r)
    {
        uint thickness = Gx2TileModes.Thickness(r.Mode);
        var alignments = Gx2Alignments.Linear(r.Mode, r.Bpp);

        var (width, height, slices, padDims) = Prepare(r, r.PadDims);
        // For three-byte linear data at mip 0 the prepared width is replaced by NextPow2 of a
        // third of the request width. Padding then works on that one-third width, and the result
        // is scaled back up by 3 just below.
        if (r.ThreeByte && r.MipLevel == 0)
            width = Gx2Alignments.NextPow2(r.Width / 3);

        (width, height, slices) = Gx2Alignments.Pad(
            r.Mode, padDims, r.Cube, alignments.Pitch, alignments.Height,
            thickness, width, height, slices);

        if (r.ThreeByte && r.MipLevel == 0)
            width *= 3;

        // Only whole thickness groups of slices count here, because slices / thickness truncates.
        // The product is formed in long so it cannot wrap in 32 bits before the divide. For
        // example, 4 rows × 64 × 1 slice × 8 bpp × 1 sample = 2048 bits = 256 bytes, and 12 bits
        // would round up to 2 bytes.
        long bits = (long)height * width * (slices / thickness)
                  * r.Bpp * r.Samples;
        uint byteSize = (uint)((bits + 7) / 8);

        // GetLevel sets BitsPerElement, Samples, ElementsWide and ElementsHigh on the returned
        // info after Size returns.
        return new Gx2LevelInfo(
            width, height, slices,
            byteSize, alignments.Base,
            alignments.Pitch, alignments.Height,
            thickness, r.Mode, 0, 1, 0, 0);
    }

    private static Gx2LevelInfo MicroTiled(in Gx2SizeRequest r)
    {
        uint mode = r.Mode;
        uint thickness = Gx2TileModes.Thickness(mode);

        var (width, height, slices, padDims) = Prepare(r, r.PadDims);

        // After mip 0, a thick micro mode whose prepared slice count (already through NextPow2) is
        // under 4 is sized as thin with thickness 1. The alignments are fetched only afterwards,
        // so they match the demoted mode.
        if (r.MipLevel != 0 && mode == Gx2TileModes.Micro1dThick && slices < 4)
        {
            mode = Gx2TileModes.Micro1dThin;
            thickness = 1;
        }

        var alignments = Gx2Alignments.MicroTiled(mode, r.Bpp, r.Samples);
        (width, height, slices) = Gx2Alignments.Pad(
            mode, padDims, r.Cube, alignments.Pitch, alignments.Height,
            thickness, width, height, slices);

        // Unlike the linear path, the full padded slice count is used here, not slices /
        // thickness.
        long bits = (long)height * width * slices * r.Bpp * r.Samples;
        uint size = (uint)((bits + 7) / 8);

        return new Gx2LevelInfo(
            width, height, slices,
            size, alignments.Base,
            alignments.Pitch, alignments.Height,
            thickness, mode, 0, 1, 0, 0);
    }

    private static Gx2LevelInfo MacroTiled(in Gx2SizeRequest r)
    {
        uint mode = r.Mode;
        uint thickness = Gx2TileModes.Thickness(mode);

        var (width, height, slices, padDims) = Prepare(r, r.PadDims);

        // Same thick-to-thin demotion as in the micro-tiled path, here for 2D thick macro tiling.
        if (r.MipLevel != 0 && mode == Gx2TileModes.Macro2dThick && slices < 4)
        {
            mode = Gx2TileModes.Macro2dThin1;
            thickness = 1;
        }

        // This tests r.Mode, not the possibly demoted mode. It applies only to later mips whose
        // chosen mode has left a thick macro base mode.
        if (r.Mode != r.BaseMode
            && r.MipLevel != 0
            && Gx2TileModes.IsThickMacroTiled(r.BaseMode)
            && !Gx2TileModes.IsThickMacroTiled(r.Mode))
        {
            var baseAlignments = Gx2Alignments.MacroTiled(r.BaseMode, r.Bpp, r.Samples);
            // The 32 / bpp factor widens the width threshold for narrow elements: 8 bpp gives 4
            // and 32 bpp gives 1. At 64 or 128 bpp the division yields 0, which is clamped to 1.
            uint pitchFactor = Math.Max(1u, 32 / r.Bpp);
            // If the prepared width is under the base pitch alignment times the factor, or the
            // height is under the base height alignment, the level is sized micro-tiled instead.
            if (width < baseAlignments.Pitch * pitchFactor || height < baseAlignments.Height)
                return SmallThick(r, baseAlignments);
        }

        return Padded(r, mode, thickness, padDims, width, height, slices);
    }

    private static Gx2LevelInfo SmallThick(in Gx2SizeRequest r, Gx2Alignments baseAlignments)
    {
        // The whole request is sized again as Micro1dThin, with MicroTiled rerunning Prepare on
        // it. The result then reports the thick base mode's pitch and height alignments in place
        // of the micro ones.
        var micro = r with { Mode = Gx2TileModes.Micro1dThin };
        var level = MicroTiled(micro);
        level.PitchAlign = baseAlignments.Pitch;
        level.HeightAlign = baseAlignments.Height;
        return level;
    }

    private static Gx2LevelInfo Padded(
        in Gx2SizeRequest r, uint mode, uint thickness, uint padDims,
        uint pitch, uint height, uint slices)
    {
        var alignments = Gx2Alignments.MacroTiled(mode, r.Bpp, r.Samples);
        // The pitch alignment is widened to the bank-swapped width, which is derived from the
        // request's unprepared Width. The wider value is used for padding and is also the one
        // returned.
        uint pitchAlign = Math.Max(alignments.Pitch,
            Gx2Alignments.BankSwappedWidth(mode, r.Bpp, r.Samples, r.Width));

        (pitch, height, slices) = Gx2Alignments.Pad(mode, padDims, r.Cube,
            pitchAlign, alignments.Height, thickness, pitch, height, slices);

        long bits = (long)height * pitch * slices * r.Bpp * r.Samples;
        uint size = (uint)((bits + 7) / 8);

        return new Gx2LevelInfo(
            pitch, height, slices,
            size, alignments.Base,
            pitchAlign, alignments.Height,
            thickness, mode, 0, 1, 0, 0);
    }

    /// <summary>
    /// Mip 0 keeps its dimensions and the caller's padDims. Later mips round width, height and
    /// slices through NextPow2, except that a cube keeps its face count. A cube's padDims becomes 0
    /// when it has more than one slice, else 2.
    /// </summary>
    private static (uint Width, uint Height, uint Slices, uint PadDims) Prepare(
        in Gx2SizeRequest r, uint padDims)
    {
        if (r.MipLevel == 0)
            return (r.Width, r.Height, r.Slices, padDims);

        uint slices = r.Cube ? r.Slices : Gx2Alignments.NextPow2(r.Slices);
        if (r.Cube)
            padDims = r.Slices > 1 ? 0u : 2u;

        return (Gx2Alignments.NextPow2(r.Width),
                Gx2Alignments.NextPow2(r.Height), slices, padDims);
    }
}
