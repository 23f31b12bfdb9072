namespace BfresSharp.Errors;

/// <summary>A valid BFRES construct that this library does not convert.</summary>
public sealed class BfresUnsupportedException : BfresFormatException
{
    /// <summary>Initializes a new instance of the <see cref="BfresUnsupportedException"/> class.</summary>
    public BfresUnsupportedException(string message, long? offset = null) : base(message, offset)
    {
    }
}
