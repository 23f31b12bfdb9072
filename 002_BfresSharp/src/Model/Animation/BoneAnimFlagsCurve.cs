using System;

namespace BfresSharp.Model.Animation;

/// <summary>
/// The keyed channels a bone animation drives, one bit apiece.
/// </summary>
[Flags]
public enum BoneAnimFlagsCurve : uint
{
    /// <summary>
    /// The scale X curve.
    /// </summary>
    ScaleX = 1u << 6,

    /// <summary>
    /// The scale Y curve.
    /// </summary>
    ScaleY = 1u << 7,

    /// <summary>
    /// The scale Z curve.
    /// </summary>
    ScaleZ = 1u << 8,

    /// <summary>
    /// The rotate X curve.
    /// </summary>
    RotateX = 1u << 9,

    /// <summary>
    /// The rotate Y curve.
    /// </summary>
    RotateY = 1u << 10,

    /// <summary>
    /// The rotate Z curve.
    /// </summary>
    RotateZ = 1u << 11,

    /// <summary>
    /// The rotate W curve.
    /// </summary>
    RotateW = 1u << 12,

    /// <summary>
    /// The translate X curve.
    /// </summary>
    TranslateX = 1u << 13,

    /// <summary>
    /// The translate Y curve.
    /// </summary>
    TranslateY = 1u << 14,

    /// <summary>
    /// The translate Z curve.
    /// </summary>
    TranslateZ = 1u << 15,
}
