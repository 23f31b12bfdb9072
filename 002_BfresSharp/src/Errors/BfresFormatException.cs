using System;

namespace BfresSharp.Errors;

/// <summary>An exception about the structure of a BFRES file.</summary>
public class BfresFormatException : Exception
{
    /// <summary>Initializes a new instance of the <see cref="BfresFormatException"/> class.</summary>
    /// <param name="message">What is wrong with the file.</param>
    /// <param name="offset">Where in the file the problem was found, when the caller knows it.</param>
    public BfresFormatException(string? message, long? offset = null) : base(message) => Offset = offset;

    /// <summary>Gets the byte offset in the file the problem was found at, if known.</summary>
    public long? Offset { get; }
}
