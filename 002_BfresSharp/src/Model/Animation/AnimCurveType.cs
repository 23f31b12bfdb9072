namespace BfresSharp.Model.Animation;

/// <summary>
/// The curve kind, stored from bit 4 of the curve flags.
/// </summary>
public enum AnimCurveType : ushort
{
    /// <summary>
    /// Evaluated with cubic polynomials between keys.
    /// </summary>
    Cubic = 0,

    /// <summary>
    /// Straight lines between keys.
    /// </summary>
    Linear = 1 << 4,

    /// <summary>
    /// One float per frame.
    /// </summary>
    BakedFloat = 2 << 4,

    /// <summary>
    /// One float held until the next key.
    /// </summary>
    StepFloat = 3 << 4,

    /// <summary>
    /// One integer held until the next key.
    /// </summary>
    StepInt = 4 << 4,

    /// <summary>
    /// One integer per frame.
    /// </summary>
    BakedInt = 5 << 4,

    /// <summary>
    /// One flag held until the next key.
    /// </summary>
    StepBool = 6 << 4,

    /// <summary>
    /// One flag per frame.
    /// </summary>
    BakedBool = 7 << 4,
}
