using System;

namespace BfresSharp.Model.Animation;

/// <summary>
/// The channel groups a bone animation drives, one bit apiece.
/// </summary>
[Flags]
public enum BoneAnimFlagsBase : uint
{
    /// <summary>
    /// The scale channel.
    /// </summary>
    Scale = 1u << 3,

    /// <summary>
    /// The rotation channel.
    /// </summary>
    Rotate = 1u << 4,

    /// <summary>
    /// The translation channel.
    /// </summary>
    Translate = 1u << 5,
}
