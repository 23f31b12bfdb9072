namespace BfresSharp.Model;

/// <summary>
/// One user data entry — a named array of integers, floats, strings, or bytes.
/// </summary>
public sealed class UserData
{
    public string Name { get; set; } = "";

    /// <summary>The kind of values <see cref="Value"/> holds.</summary>
    public UserDataType Type { get; private set; }

    /// <summary>The values, as an array of the kind <see cref="Type"/> names.</summary>
    public Array Value { get; private set; } = Array.Empty<int>();

    public byte[] Reserved { get; set; } = new byte[43];

    public void SetInts(int[] values) => Set(UserDataType.Int32, values);

    public void SetFloats(float[] values) => Set(UserDataType.Single, values);

    /// <summary>
    /// Both string kinds store a string array; only Type records which one it is.
    /// </summary>
    public void SetStrings(string[] values, bool wide = false) => Set(wide ? UserDataType.WString : UserDataType.String, values);

    public void SetBytes(sbyte[] values) => Set(UserDataType.Byte, values);

    /// <summary>
    /// Each getter casts Value directly and throws InvalidCastException when Type is another kind.
    /// A new entry holds an empty int array.
    /// </summary>
    public int[] GetInts() => (int[])Value;

    public float[] GetFloats() => (float[])Value;

    public string[] GetStrings() => (string[])Value;

    public sbyte[] GetBytes() => (sbyte[])Value;

    private void Set(UserDataType type, Array value)
    {
        Type = type;
        // The caller's array is stored, not copied, so later edits to it change this entry.
        Value = value;
    }
}
