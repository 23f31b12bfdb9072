/*
 * A plain holder for one bone's scale, its rotation as a four-component vector, and its
 * translation.
 */
using System.Numerics;

namespace BfresSharp.Model.Animation;

public sealed class BoneAnimData
{
    public Vector3 Scale     { get; set; }
    public Vector4 Rotate    { get; set; }
    public Vector3 Translate { get; set; }
}
