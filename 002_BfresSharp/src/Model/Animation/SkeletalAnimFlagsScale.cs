namespace BfresSharp.Model.Animation;

/// <summary>
/// The scaling mode a skeletal animation records.
/// </summary>
public enum SkeletalAnimFlagsScale : uint
{
    /// <summary>
    /// No scaling mode.
    /// </summary>
    None = 0,

    /// <summary>
    /// Standard scaling.
    /// </summary>
    Standard = 1 << 8,

    /// <summary>
    /// Maya-style scaling.
    /// </summary>
    Maya = 2 << 8,

    /// <summary>
    /// Softimage-style scaling.
    /// </summary>
    Softimage = 3 << 8,
}
