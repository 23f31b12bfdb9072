using System;

namespace BfresSharp.Model.Animation;

/// <summary>
/// The shortcut values a bone animation's transform flags resolve to.
/// </summary>
[Flags]
public enum BoneAnimFlagsTransform : uint
{
    /// <summary>
    /// Segment scale compensation is applied.
    /// </summary>
    SegmentScaleCompensate = 1u << 23,

    /// <summary>
    /// Scale is uniform across the axes.
    /// </summary>
    ScaleUniform = 1u << 24,

    /// <summary>
    /// The scale volume is one.
    /// </summary>
    ScaleVolumeOne = 1u << 25,

    /// <summary>
    /// Rotation is zero.
    /// </summary>
    RotateZero = 1u << 26,

    /// <summary>
    /// Translation is zero.
    /// </summary>
    TranslateZero = 1u << 27,

    /// <summary>
    /// Scale is one.
    /// </summary>
    ScaleOne = ScaleUniform | ScaleVolumeOne,

    /// <summary>
    /// Rotation and translation are both zero.
    /// </summary>
    RotateTranslateZero = RotateZero | TranslateZero,

    /// <summary>
    /// No transform at all.
    /// </summary>
    Identity = ScaleOne | RotateTranslateZero,
}
