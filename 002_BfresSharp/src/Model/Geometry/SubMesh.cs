/*
 * Pairs an offset with a count as one immutable value.
 */
namespace BfresSharp.Model.Geometry;

public readonly record struct SubMesh(uint Offset, uint Count);
