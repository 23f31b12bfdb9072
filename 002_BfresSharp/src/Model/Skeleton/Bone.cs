using System.Numerics;

namespace BfresSharp.Model.Skeleton;

/// <summary>
/// One bone of a <see cref="Skeleton"/>: its place in the hierarchy and matrix tables, and its
/// rest transform. Its own index is not stored: the writers take it from its position in
/// <see cref="Skeleton.Bones"/>.
/// </summary>
public sealed class Bone
{
    public string Name { get; set; } = "";

    public ResDict<UserData> UserData { get; set; } = new();

    /// <summary>
    /// The four indices are stored as u16, so -1 (none) is written as 0xFFFF and read back as -1.
    /// </summary>
    public short ParentIndex { get; set; }

    public short SmoothMatrixIndex { get; set; }

    public short RigidMatrixIndex { get; set; }

    public short BillboardIndex { get; set; }

    /// <summary>The raw flag word, kept whole so it round-trips.</summary>
    public uint RawFlags { get; set; }

    public Vector3 Scale { get; set; }

    /// <summary>
    /// Four components, which hold a quaternion or Euler angles as the skeleton's rotation mode says.
    /// </summary>
    public Vector4 Rotation { get; set; }

    public Vector3 Position { get; set; }
}
