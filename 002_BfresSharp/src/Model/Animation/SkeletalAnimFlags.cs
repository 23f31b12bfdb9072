using System;

namespace BfresSharp.Model.Animation;

/// <summary>
/// Flags on a skeletal animation that shape how it is evaluated.
/// </summary>
[Flags]
public enum SkeletalAnimFlags : uint
{
    /// <summary>
    /// The curves are baked.
    /// </summary>
    BakedCurve = 1u << 0,

    /// <summary>
    /// The animation loops.
    /// </summary>
    Looping = 1u << 2,
}
