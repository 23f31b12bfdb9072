/*
 * Computes the GX2 surface alignment rules for base address, pitch, height and macro tile size in
 * linear, micro-tiled and macro-tiled modes, and pads pitch, height and slice counts to those
 * rules. Each mode has its own factory that returns a record. BankSwappedWidth gives an extra
 * width for bank-swapped modes, and Pad applies alignments through AlignPow2 and NextPow2. Tile
 * thickness, aspect and macro size come from Gx2TileModes, and no state is shared.
 */
namespace BfresSharp.Gx2.Addressing;

/// <summary>Alignment results computed by a GX2 addressing lane.</summary>
internal readonly record struct Gx2Alignments(uint Base, uint Pitch, uint Height, uint MacroWidth, uint MacroHeight)
{
	/// <summary>Linear alignment rules for a mode/bpp pair.</summary>
	public static Gx2Alignments Linear(uint mode, uint bpp)
	{
		if (mode == Gx2TileModes.LinearGeneral)
		{
			return new(1, bpp == 1 ? 8u : 1u, 1, 0, 0);
		}
		else
		{
			// For example, bpp 32 gives 2048/32 = 64, and bpp 128 gives 16, which Math.Max raises
			// to 64.
			return new(256, Math.Max(64, 2048 / bpp), 1, 0, 0);
		}
	}

	/// <summary>Micro-tiled alignment rules.</summary>
	public static Gx2Alignments MicroTiled(uint mode, uint bpp, uint samples)
	{
		// Three-channel sizes are cut to one channel, so 96 becomes 32; then with 32 bpp, 1 sample
		// and thickness 1 the pitch alignment is 256/32 = 8.
		if (bpp is 24 or 48 or 96) bpp /= 3;
		uint pitchAlign = Math.Max(8, 256 / bpp / samples / Gx2TileModes.Thickness(mode));
		return new(256, pitchAlign, 8, 0, 0);
	}

	/// <summary>Macro-tiled alignment rules.</summary>
	public static Gx2Alignments MacroTiled(uint mode, uint bpp, uint samples)
	{
		uint thickness = Gx2TileModes.Thickness(mode);
		if (bpp is 24 or 48 or 96)
			bpp /= 3;
		else if (bpp == 3)
			bpp = 1; 

		var (macroWidth, macroHeight) = Gx2TileModes.MacroTileSize(mode);
		// With bpp 8, thickness 1 and 1 sample the factor is 256/8/8 = 4, giving four macro
		// widths; a factor that falls to 0 leaves macroWidth.
		var macroWidthTarget = Math.Max(macroWidth, macroWidth * (256 / bpp / (8 * thickness) / samples));

		uint macroTileBytes = samples * ((bpp * macroHeight * macroWidth + 7) >> 3);
		// Here + binds before >>, so each bound is (bits + 7) >> 3, bits rounded up to bytes.
		uint tileBound = thickness == 1
			? Math.Max(macroTileBytes, samples * macroHeight * bpp * macroWidthTarget + 7 >> 3)
			: Math.Max(256, 4 * macroHeight * bpp * macroWidthTarget + 7 >> 3);

		uint tileBytes = thickness * samples * (bpp << 6) + 7 >> 3;
		// A tile of 4096 bytes gives a factor of 2, halving the base alignment.
		uint splitFactor = tileBytes < 2048 ? 1 : tileBytes / 2048;
		uint baseAlign = tileBound / splitFactor;

		return new(
			Base: baseAlign,
			Pitch: macroWidthTarget,
			Height: macroHeight,
			MacroWidth: macroWidth,
			MacroHeight: macroHeight);
	}

	/// <summary>Bank-swapped width alignment.</summary>
	public static uint BankSwappedWidth(uint mode, uint bpp, uint samples, uint pitch)
	{
		if (!Gx2TileModes.IsBankSwapped(mode))
			return 0;

		uint bytesPerSample = 8 * bpp;
		uint numSampleSplits = bytesPerSample != 0 ? Math.Max(1, samples / (2048 / bytesPerSample)) : 1;

		if (Gx2TileModes.IsThickMacroTiled(mode))
			samples = 4;

		uint tileBytesPerSlice = samples * bytesPerSample / numSampleSplits;
		uint preferredSwapWidth = Math.Max(1, 128 / bpp) * 32;

		uint bytesPerRow = samples * Gx2TileModes.AspectRatio(mode) * bpp * 2 / numSampleSplits;
		uint maxSwapWidth = 16384 / bytesPerRow;
		uint minSwapWidth = 256 / tileBytesPerSlice;

		uint swapWidth = Math.Min(maxSwapWidth, Math.Max(minSwapWidth, preferredSwapWidth));
		while (swapWidth >= 2 * pitch) swapWidth >>= 1;

		// The loop halves the width until it is below twice the pitch; for example, 256 with pitch
		// 64 ends at 64.
		return swapWidth;
	}

	/// <summary>Tile-dimension padding.</summary>
	public static (uint Pitch, uint Height, uint Slices) Pad(
		uint mode, uint padDims, bool cube,
		uint pitchAlign, uint heightAlign, uint sliceAlign,
		uint pitch, uint height, uint slices)
	{
		uint thickness = Gx2TileModes.Thickness(mode);
		if (padDims == 0) padDims = 3;

		// Alignments that are not powers of two round up by division, so pitch 100 with alignment
		// 48 becomes 144.
		pitch = (pitchAlign & pitchAlign - 1) == 0 ? AlignPow2(pitch, pitchAlign) : (pitch + pitchAlign - 1) / pitchAlign * pitchAlign;

		if (padDims > 1) height = AlignPow2(height, heightAlign);
		if (padDims > 2 || thickness > 1)
		{
			if (cube) slices = NextPow2(slices);
			if (thickness > 1) slices = AlignPow2(slices, sliceAlign);
		}

		return (pitch, height, slices);
	}

	/// <summary>
	/// The alignment must be a power of two; for example, AlignPow2(100, 64) gives 128.
	/// </summary>
	public static uint AlignPow2(uint value, uint alignment) => ~(alignment - 1) & value + alignment - 1;

	public static uint NextPow2(uint value)
	{
		// Above this value, doubling n would pass 2^31, so the result is fixed at 2^31.
		if (value >= 0x7FFF_FFFF) return 0x8000_0000;
		uint n = 1;
		while (n < value) n <<= 1;
		return n;
	}
}
