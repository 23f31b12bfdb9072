using System;

namespace BfresSharp.Model.Geometry;

/// <summary>
/// A cluster-data blob attached to a <see cref="Shape"/>, kept as raw bytes
/// with a fixed-size header and per-level offsets and sizes.
/// </summary>
public sealed class ClusterMesh
{
	public const int HeaderLength = 32;

	public const int CountIndex = 21;

	/// <summary>
	/// Starts as HeaderLength (32) zero bytes. CountIndex (21) must stay inside whatever array
	/// replaces it.
	/// </summary>
	public byte[] Header { get; set; } = new byte[HeaderLength];

	/// <summary>Concatenated cluster data.</summary>
	public byte[] Data { get; set; } = Array.Empty<byte>();

	/// <summary>Offset of each level's cluster data.</summary>
	public uint[] Offsets { get; set; } = Array.Empty<uint>();

	/// <summary>Size of each level's cluster data.</summary>
	public uint[] Sizes { get; set; } = Array.Empty<uint>();

	/// <summary>GPU buffer-info flags.</summary>
	public uint BufferFlags { get; set; }
}
