namespace BfresSharp.Gx2;

/// <summary>
/// Which channel of a four-component vector maps to each channel of a texture
/// view. Values 4 and 5 give the constant 0 and 1 channels instead.
/// </summary>
public enum GX2CompSel : byte
{
    /// <summary>
    /// Red.
    /// </summary>
    ChannelR = 0,

    /// <summary>
    /// Green.
    /// </summary>
    ChannelG = 1,

    /// <summary>
    /// Blue.
    /// </summary>
    ChannelB = 2,

    /// <summary>
    /// Alpha.
    /// </summary>
    ChannelA = 3,

    /// <summary>
    /// The constant zero channel.
    /// </summary>
    Always0 = 4,

    /// <summary>
    /// The constant one channel.
    /// </summary>
    Always1 = 5,
}
