namespace BfresSharp.Model.Material;

/// <summary>
/// The type of a render information entry's values.
/// </summary>
public enum RenderInfoType : byte
{
    /// <summary>
    /// A 32-bit signed integer.
    /// </summary>
    Int32 = 0,

    /// <summary>
    /// A 32-bit float.
    /// </summary>
    Single = 1,

    /// <summary>
    /// A string.
    /// </summary>
    String = 2,
}
