namespace BfresSharp.Model.Animation;

/// <summary>
/// The rotation mode a skeletal animation records.
/// </summary>
public enum SkeletalAnimFlagsRotate : uint
{
    /// <summary>
    /// Four quaternion components, x, y, z, and w.
    /// </summary>
    Quaternion = 0,

    /// <summary>
    /// Three Euler angles, x, y, and z.
    /// </summary>
    EulerXYZ = 1 << 12,
}
