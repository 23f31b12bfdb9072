namespace BfresSharp.Model.Animation;

/// <summary>
/// How an animation frame outside the last frame behaves.
/// </summary>
public enum WrapMode
{
    /// <summary>
    /// Holds the last frame of the animation.
    /// </summary>
    Clamp = 0,

    /// <summary>
    /// Starts again from the first frame of the animation.
    /// </summary>
    Repeat = 1,

    /// <summary>
    /// Starts to play the animation backwards from the last frame.
    /// </summary>
    Mirror = 2,
}
