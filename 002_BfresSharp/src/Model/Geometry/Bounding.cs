using System.Numerics;

namespace BfresSharp.Model.Geometry;

/// <summary>
/// An axis-aligned bounding box stored as a centre + extent pair.
/// </summary>
public readonly record struct Bounding(Vector3 Center, Vector3 Extent);
