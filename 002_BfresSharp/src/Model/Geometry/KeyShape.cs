namespace BfresSharp.Model.Geometry;

/// <summary>
/// A blendshape (morph target) of a <see cref="Shape"/>.
/// </summary>
public sealed class KeyShape
{
	/// <summary>Number of entries in <see cref="TargetAttribIndices"/>.</summary>
	public const int IndexCount = 20;

	/// <summary>Number of entries in <see cref="TargetAttribIndexOffsets"/>.</summary>
	public const int OffsetCount = 4;

	/// <summary>Per-slot indices into the shape's target-attrib list.</summary>
	public byte[] TargetAttribIndices { get; set; } = new byte[IndexCount];

	/// <summary>Offsets of each target group inside <see cref="TargetAttribIndices"/>.</summary>
	public byte[] TargetAttribIndexOffsets { get; set; } = new byte[OffsetCount];
}
