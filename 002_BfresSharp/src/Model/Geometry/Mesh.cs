using BfresSharp.Gx2;

using System;
using System.Collections.Generic;

namespace BfresSharp.Model.Geometry;

/// <summary>
/// An index buffer that draws part of a shape, with its primitive type,
/// index format and sub-mesh draw ranges.
/// </summary>
public sealed class Mesh
{
	/// <summary>Vertex index into the shape's vertex buffer that this mesh's first index refers to.</summary>
	public uint FirstVertex { get; set; }

	/// <summary>Stride in bytes of this mesh's index buffer.</summary>
	public ushort IndexStride { get; set; }

	/// <summary>GPU buffer-info flags.</summary>
	public uint BufferFlags { get; set; }

	/// <summary>GX2 primitive topology the indices encode (one face per 3 indices for triangles, etc).</summary>
	public GX2PrimitiveType PrimitiveType { get; set; } = GX2PrimitiveType.Triangles;

	/// <summary>How the bytes of <see cref="IndexData"/> encode each index value.</summary>
	public IndexFormat IndexFormat { get; set; } = IndexFormat.UInt16;

	/// <summary>GX2-level index format.</summary>
	public GX2IndexFormat Gx2IndexFormat { get; set; } = GX2IndexFormat.UInt16;

	/// <summary>Number of indices in <see cref="IndexData"/>.</summary>
	public int IndexCount => IndexData.Length / IndexSize;

	/// <summary>Byte size of one index for the current <see cref="IndexFormat"/>.</summary>
	public int IndexSize => IndexFormat switch
	{
		IndexFormat.Byte => 1,
		IndexFormat.UInt16 => 2,
		_ => 4,
	};

	/// <summary>The mesh's index-buffer bytes; <see cref="IndexFormat"/> gives the per-index element size.</summary>
	public ReadOnlyMemory<byte> IndexData { get; set; }

	/// <summary>Per-sub-mesh draw ranges into <see cref="IndexData"/>.</summary>
	public List<SubMesh> SubMeshes { get; set; } = new List<SubMesh>();

	/// <summary>Number of index buffers.</summary>
	public ushort IndexBufferCount { get; set; } = 1;
}
