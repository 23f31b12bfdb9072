namespace BfresSharp.Model;

/// <summary>
/// The type of a user data entry's value, which decides how its bytes are
/// read.
/// </summary>
public enum UserDataType : byte
{
    /// <summary>
    /// Values stored as 32-bit signed integers.
    /// </summary>
    Int32 = 0,

    /// <summary>
    /// Values stored as 32-bit floats.
    /// </summary>
    Single = 1,

    /// <summary>
    /// String values.
    /// </summary>
    String = 2,

    /// <summary>
    /// Wide string values.
    /// </summary>
    WString = 3,

    /// <summary>
    /// Values stored as bytes.
    /// </summary>
    Byte = 4,
}
