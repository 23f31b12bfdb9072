using System;

namespace BfresSharp.Errors;

/// <summary>An exception about the structure of a BFRES file.</summary>
public class BfresFormatException : Exception
{
    /// <summary>Gets the byte offset in the file the problem was found at, if known.</summary>
    public long? Offset { get; }
}
