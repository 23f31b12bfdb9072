using BymlSharp;

namespace MeldaLin.Formats;

/// <summary>
/// YAML scalars written the way the game's YAML tools write them, so that
/// <see cref="Byml.FromYaml"/> reads each back to the same string or the same 32-bit float.
/// </summary>
public static class PyYamlScalar
{
    /// <summary>The string, quoted only where plain YAML would read it back as something else.</summary>
    public static string Write(string value) => YamlScalar.Write(value);

    /// <summary>The shortest text that reads back to the same 32-bit float: <c>1</c>, <c>0.5</c>, <c>1e-05</c>, <c>.inf</c>.</summary>
    public static string Float(double value)
    {
        var text = YamlScalar.Float(value);
        // A whole number needs no ".0" here: the text's readers take any number. Negative zero
        // keeps it, since "-0" would read back as the whole number 0 and lose the sign.
        return text.EndsWith(".0", StringComparison.Ordinal) && text != "-0.0" ? text[..^2] : text;
    }
}
