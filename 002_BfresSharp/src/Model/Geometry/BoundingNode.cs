namespace BfresSharp.Model.Geometry;

/// <summary>
/// A node in a shape's bounding-volume hierarchy. Leaf nodes reference a
/// sub-mesh range; interior nodes point at child indices.
/// </summary>
public sealed class BoundingNode
{
	/// <summary>Index of the left child node.</summary>
	public ushort LeftChildIndex { get; set; }

	/// <summary>Index of the right child node.</summary>
	public ushort RightChildIndex { get; set; }

	/// <summary>Unknown field (captured for passthrough).</summary>
	public ushort Unknown { get; set; }

	/// <summary>Index of the next sibling node.</summary>
	public ushort NextSibling { get; set; }

	/// <summary>First sub-mesh index covered by a leaf.</summary>
	public ushort SubMeshIndex { get; set; }

	/// <summary>Sub-mesh count covered by a leaf.</summary>
	public ushort SubMeshCount { get; set; }
}
