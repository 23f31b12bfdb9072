namespace BfresSharp.Gx2;

/// <summary>
/// The format of a vertex attribute. Every member keeps the hardware code of
/// the value it names.
/// </summary>
public enum GX2AttribFormat : uint
{
    /// <summary>
    /// Eight-bit unsigned normalized.
    /// </summary>
    Format_8_UNorm = 0 | (0 << 8),

    /// <summary>
    /// Eight-bit unsigned integer.
    /// </summary>
    Format_8_UInt = 0 | (1 << 8),

    /// <summary>
    /// Eight-bit signed normalized.
    /// </summary>
    Format_8_SNorm = 0 | (2 << 8),

    /// <summary>
    /// Eight-bit signed integer.
    /// </summary>
    Format_8_SInt = 0 | (3 << 8),

    /// <summary>
    /// Eight-bit unsigned integer converted to a single-precision float.
    /// </summary>
    Format_8_UIntToSingle = 0 | (8 << 8),

    /// <summary>
    /// Eight-bit signed integer converted to a single-precision float.
    /// </summary>
    Format_8_SIntToSingle = 0 | (10 << 8),

    /// <summary>
    /// Four bits per channel unsigned normalized.
    /// </summary>
    Format_4_4_UNorm = 1 | (0 << 8),

    /// <summary>
    /// Sixteen-bit unsigned normalized.
    /// </summary>
    Format_16_UNorm = 2 | (0 << 8),

    /// <summary>
    /// Sixteen-bit unsigned integer.
    /// </summary>
    Format_16_UInt = 2 | (1 << 8),

    /// <summary>
    /// Sixteen-bit signed normalized.
    /// </summary>
    Format_16_SNorm = 2 | (2 << 8),

    /// <summary>
    /// Sixteen-bit signed integer.
    /// </summary>
    Format_16_SInt = 2 | (3 << 8),

    /// <summary>
    /// Sixteen-bit float.
    /// </summary>
    Format_16_Single = 3 | (8 << 8),

    /// <summary>
    /// Sixteen-bit unsigned integer converted to a single-precision float.
    /// </summary>
    Format_16_UIntToSingle = 2 | (8 << 8),

    /// <summary>
    /// Sixteen-bit signed integer converted to a single-precision float.
    /// </summary>
    Format_16_SIntToSingle = 2 | (10 << 8),

    /// <summary>
    /// Eight bits per channel unsigned normalized.
    /// </summary>
    Format_8_8_UNorm = 4 | (0 << 8),

    /// <summary>
    /// Eight bits per channel unsigned integer.
    /// </summary>
    Format_8_8_UInt = 4 | (1 << 8),

    /// <summary>
    /// Eight bits per channel signed normalized.
    /// </summary>
    Format_8_8_SNorm = 4 | (2 << 8),

    /// <summary>
    /// Eight bits per channel signed integer.
    /// </summary>
    Format_8_8_SInt = 4 | (3 << 8),

    /// <summary>
    /// Eight bits per channel unsigned integer converted to single floats.
    /// </summary>
    Format_8_8_UIntToSingle = 4 | (8 << 8),

    /// <summary>
    /// Eight bits per channel signed integer converted to single floats.
    /// </summary>
    Format_8_8_SIntToSingle = 4 | (10 << 8),

    /// <summary>
    /// Thirty-two-bit unsigned integer.
    /// </summary>
    Format_32_UInt = 5 | (1 << 8),

    /// <summary>
    /// Thirty-two-bit signed integer.
    /// </summary>
    Format_32_SInt = 5 | (3 << 8),

    /// <summary>
    /// Thirty-two-bit float.
    /// </summary>
    Format_32_Single = 6 | (8 << 8),

    /// <summary>
    /// Sixteen bits per channel unsigned normalized.
    /// </summary>
    Format_16_16_UNorm = 7 | (0 << 8),

    /// <summary>
    /// Sixteen bits per channel unsigned integer.
    /// </summary>
    Format_16_16_UInt = 7 | (1 << 8),

    /// <summary>
    /// Sixteen bits per channel signed normalized.
    /// </summary>
    Format_16_16_SNorm = 7 | (2 << 8),

    /// <summary>
    /// Sixteen bits per channel signed integer.
    /// </summary>
    Format_16_16_SInt = 7 | (3 << 8),

    /// <summary>
    /// Sixteen bits per channel float.
    /// </summary>
    Format_16_16_Single = 8 | (8 << 8),

    /// <summary>
    /// Sixteen bits per channel unsigned integer converted to single floats.
    /// </summary>
    Format_16_16_UIntToSingle = 7 | (8 << 8),

    /// <summary>
    /// Sixteen bits per channel signed integer converted to single floats.
    /// </summary>
    Format_16_16_SIntToSingle = 7 | (10 << 8),

    /// <summary>
    /// Three floats packed into ten, eleven, and eleven bits.
    /// </summary>
    Format_10_11_11_Single = 9 | (8 << 8),

    /// <summary>
    /// Eight bits per component unsigned normalized.
    /// </summary>
    Format_8_8_8_8_UNorm = 10 | (0 << 8),

    /// <summary>
    /// Eight bits per component unsigned integer.
    /// </summary>
    Format_8_8_8_8_UInt = 10 | (1 << 8),

    /// <summary>
    /// Eight bits per component signed normalized.
    /// </summary>
    Format_8_8_8_8_SNorm = 10 | (2 << 8),

    /// <summary>
    /// Eight bits per component signed integer.
    /// </summary>
    Format_8_8_8_8_SInt = 10 | (3 << 8),

    /// <summary>
    /// Eight bits per component unsigned integer converted to single floats.
    /// </summary>
    Format_8_8_8_8_UIntToSingle = 10 | (8 << 8),

    /// <summary>
    /// Eight bits per component signed integer converted to single floats.
    /// </summary>
    Format_8_8_8_8_SIntToSingle = 10 | (10 << 8),

    /// <summary>
    /// Ten, ten, ten, and two bits per component unsigned normalized.
    /// </summary>
    Format_10_10_10_2_UNorm = 11 | (0 << 8),

    /// <summary>
    /// Ten, ten, ten, and two bits per component unsigned integer.
    /// </summary>
    Format_10_10_10_2_UInt = 11 | (1 << 8),

    /// <summary>
    /// Ten, ten, ten, and two bits per component signed normalized.
    /// </summary>
    Format_10_10_10_2_SNorm = 11 | (2 << 8),

    /// <summary>
    /// Ten, ten, ten, and two bits per component signed integer.
    /// </summary>
    Format_10_10_10_2_SInt = 11 | (3 << 8),

    /// <summary>
    /// Thirty-two bits per component unsigned integer.
    /// </summary>
    Format_32_32_UInt = 12 | (1 << 8),

    /// <summary>
    /// Thirty-two bits per component signed integer.
    /// </summary>
    Format_32_32_SInt = 12 | (3 << 8),

    /// <summary>
    /// Thirty-two bits per component float.
    /// </summary>
    Format_32_32_Single = 13 | (8 << 8),

    /// <summary>
    /// Sixteen bits per component unsigned normalized.
    /// </summary>
    Format_16_16_16_16_UNorm = 14 | (0 << 8),

    /// <summary>
    /// Sixteen bits per component unsigned integer.
    /// </summary>
    Format_16_16_16_16_UInt = 14 | (1 << 8),

    /// <summary>
    /// Sixteen bits per component signed normalized.
    /// </summary>
    Format_16_16_16_16_SNorm = 14 | (2 << 8),

    /// <summary>
    /// Sixteen bits per component signed integer.
    /// </summary>
    Format_16_16_16_16_SInt = 14 | (3 << 8),

    /// <summary>
    /// Sixteen-bit float per component.
    /// </summary>
    Format_16_16_16_16_Single = 15 | (8 << 8),

    /// <summary>
    /// Sixteen bits per component unsigned integer converted to single
    /// floats.
    /// </summary>
    Format_16_16_16_16_UIntToSingle = 14 | (8 << 8),

    /// <summary>
    /// Sixteen bits per component signed integer converted to single
    /// floats.
    /// </summary>
    Format_16_16_16_16_SIntToSingle = 14 | (10 << 8),

    /// <summary>
    /// Thirty-two-bit unsigned integer per component.
    /// </summary>
    Format_32_32_32_UInt = 16 | (1 << 8),

    /// <summary>
    /// Thirty-two-bit signed integer per component.
    /// </summary>
    Format_32_32_32_SInt = 16 | (3 << 8),

    /// <summary>
    /// Thirty-two-bit float per component.
    /// </summary>
    Format_32_32_32_Single = 17 | (8 << 8),

    /// <summary>
    /// Thirty-two-bit unsigned integer per component.
    /// </summary>
    Format_32_32_32_32_UInt = 18 | (1 << 8),

    /// <summary>
    /// Thirty-two-bit signed integer per component.
    /// </summary>
    Format_32_32_32_32_SInt = 18 | (3 << 8),

    /// <summary>
    /// Thirty-two-bit float per component.
    /// </summary>
    Format_32_32_32_32_Single = 19 | (8 << 8),
}
