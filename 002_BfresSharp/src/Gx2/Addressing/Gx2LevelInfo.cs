namespace BfresSharp.Gx2.Addressing;

/// <summary>Geometry result for one mip level or array slice.</summary>
public record struct Gx2LevelInfo(uint Pitch, uint Height, uint Depth, uint Size, uint BaseAlign,
	uint PitchAlign, uint HeightAlign, uint DepthAlign, uint TileMode, uint BitsPerElement, uint Samples = 1,
	uint ElementsWide = 0, uint ElementsHigh = 0);
