using System.Collections.Generic;
using System.Numerics;

namespace BfresSharp.Model.Geometry;

/// <summary>
/// One draw unit of a <see cref="ResModel"/>: references to a material, bone and
/// vertex buffer, one or more index-buffer primitives (<see cref="Mesh"/>),
/// key shapes, sub-mesh bounds and an optional cluster blob.
/// </summary>
public sealed class Shape
{
	/// <summary>Shape flags.</summary>
	public uint Flags { get; set; }

	/// <summary>Name of the shape.</summary>
	public string Name { get; set; } = "";

	/// <summary>Index of the material this shape uses.</summary>
	public ushort MaterialIndex { get; set; }

	/// <summary>Index of the bone this shape is attached to.</summary>
	public ushort BoneIndex { get; set; }

	/// <summary>Index into the model's vertex-buffer list for this shape's vertex data.</summary>
	public ushort VertexBufferIndex { get; set; }

	/// <summary>Number of skinning influences per vertex.</summary>
	public byte VertexSkinCount { get; set; }

	/// <summary>Number of target attributes this shape provides.</summary>
	public byte TargetAttribCount { get; set; }

	/// <summary>Reserved field (captured for passthrough).</summary>
	public ushort Reserved { get; set; }

	/// <summary>Bounding radii.</summary>
	public List<float> Radii { get; set; } = new List<float>();

	/// <summary>Bounding spheres (xyz = centre, w = radius). Captured for passthrough.</summary>
	public List<Vector4> BoundingRadii { get; set; } = new List<Vector4>();

	/// <summary>The index buffers that draw this shape.</summary>
	public List<Mesh> Meshes { get; set; } = new List<Mesh>();

	/// <summary>Bone indices the vertex skinning refers to.</summary>
	public List<ushort> SkinBoneIndices { get; set; } = new List<ushort>();

	/// <summary>Blendshape (morph target) deformations applied to this shape's vertex attributes.</summary>
	public ResDict<KeyShape> KeyShapes { get; set; } = new ResDict<KeyShape>(0);

	/// <summary>Per-sub-mesh AABB.</summary>
	public List<Bounding> SubMeshBoundings { get; set; } = new List<Bounding>();

	/// <summary>Bounding-volume hierarchy nodes for this shape's sub-meshes.</summary>
	public List<BoundingNode> SubMeshBoundingNodes { get; set; } = new List<BoundingNode>();

	/// <summary>Indices ordering the <see cref="SubMeshBoundings"/> / <see cref="SubMeshBoundingNodes"/> entries.</summary>
	public List<ushort> SubMeshBoundingIndices { get; set; } = new List<ushort>();

	/// <summary>Optional cluster data attached to this shape.</summary>
	public ClusterMesh? Cluster { get; set; }
}
