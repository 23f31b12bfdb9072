// A small working replacement for the outside library BymlSharp, which no registry serves,
// written from its callers: how single YAML scalars are written, PyYAML style.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace BymlSharp;

/// <summary>Writes strings and floats as YAML scalars that read back as the same value.</summary>
public static partial class YamlScalar
{
    /// <summary>
    /// Plain scalars that YAML 1.1 reads as something other than a string: null, bools (with
    /// yes/no/on/off), ints (with 0b, 0o, 0x and 1:30 forms), floats, merge and value keys, dates.
    /// </summary>
    [GeneratedRegex(@"^(?:~|null|Null|NULL|[yYnN]|yes|Yes|YES|no|No|NO|true|True|TRUE|false|False|FALSE"
        + @"|on|On|ON|off|Off|OFF|<<|="
        + @"|[-+]?(?:0b[01_]+|0o?[0-7_]+|0x[0-9a-fA-F_]+|[0-9][0-9_]*(?::[0-5]?[0-9])*)"
        + @"|[-+]?(?:[0-9][0-9_]*(?::[0-5]?[0-9])*\.[0-9_]*|\.[0-9][0-9_]*)(?:[eE][-+]?[0-9]+)?"
        + @"|[-+]?[0-9][0-9_]*[eE][-+]?[0-9]+|[-+]?\.(?:inf|Inf|INF)|\.(?:nan|NaN|NAN)"
        + @"|[0-9]{4}-[0-9]{1,2}-[0-9]{1,2}(?:[Tt ].*)?)$")]
    private static partial Regex NotAString();

    /// <summary>
    /// <paramref name="value"/> as a block-context scalar: plain where that reads back as the same
    /// string, else single-quoted, or double-quoted when it holds control characters or line breaks.
    /// </summary>
    public static string Write(string value) => Write(value, flow: false);

    /// <summary>As <see cref="Write(string)"/>; inside a flow list, <c>,[]{}</c> need quotes too.</summary>
    internal static string Write(string value, bool flow)
    {
        // Control characters and line breaks can only be written escaped, in double quotes.
        static bool Special(char c) => c < ' ' || c is '\x7F' or '\x85' or '\u2028' or '\u2029' or '\uFEFF';
        if (value.Any(Special))
        {
            var quoted = new StringBuilder("\"");
            foreach (char c in value)
                quoted.Append(c is '"' or '\\' ? $"\\{c}" : Special(c) ? $"\\u{(int)c:X4}" : $"{c}");
            return quoted.Append('"').ToString();
        }
        bool plain = value.Length > 0
            && !char.IsWhiteSpace(value[0]) && !char.IsWhiteSpace(value[^1])
            && !"-?:,[]{}#&*!|>'\"%@`".Contains(value[0])
            && !value.Contains(": ") && !value.Contains(" #") && !value.EndsWith(':')
            && !(flow && value.AsSpan().IndexOfAny(",[]{}") >= 0)
            && !NotAString().IsMatch(value);
        return plain ? value : "'" + value.Replace("'", "''") + "'";
    }

    /// <summary>
    /// The shortest text that reads back as the same 32-bit float, the way Python prints it:
    /// <c>1.0</c>, <c>0.5</c>, <c>1e-05</c>, <c>1e+16</c>, <c>.inf</c>, <c>-.inf</c>, <c>.nan</c>.
    /// </summary>
    public static string Float(double value)
    {
        float f = (float)value;
        return float.IsFinite(f) ? Repr(f.ToString("R", CultureInfo.InvariantCulture)) : Special(f);
    }

    /// <summary>As <see cref="Float"/>, for a 64-bit double.</summary>
    internal static string Double(double value) =>
        double.IsFinite(value) ? Repr(value.ToString("R", CultureInfo.InvariantCulture)) : Special(value);

    static string Special(double value) => double.IsNaN(value) ? ".nan" : value > 0 ? ".inf" : "-.inf";

    /// <summary>
    /// Rewrites .NET's shortest round-trip text (<c>1E-05</c>, <c>100</c>) in Python's repr form:
    /// positional for exponents -4 to 15 with at least one digit after the point, else
    /// <c>d.ddde±XX</c>.
    /// </summary>
    static string Repr(string text)
    {
        string sign = text.StartsWith('-') ? "-" : "";
        text = text.TrimStart('-');
        int exponent = 0;
        if (text.IndexOf('E') is var e and >= 0)
        {
            exponent = int.Parse(text[(e + 1)..], CultureInfo.InvariantCulture);
            text = text[..e];
        }
        int dot = text.IndexOf('.');
        string digits = dot < 0 ? text : text.Remove(dot, 1);
        // Where the point goes, counted in digits from the left.
        int point = (dot < 0 ? text.Length : dot) + exponent;
        string trimmed = digits.TrimStart('0');
        point -= digits.Length - trimmed.Length;
        digits = trimmed.TrimEnd('0');
        if (digits.Length == 0) return sign + "0.0";
        int scientific = point - 1;
        if (scientific is < -4 or >= 16)
        {
            string mantissa = digits.Length > 1 ? digits[0] + "." + digits[1..] : digits;
            return $"{sign}{mantissa}e{(scientific < 0 ? '-' : '+')}{Math.Abs(scientific):00}";
        }
        if (point <= 0) return sign + "0." + new string('0', -point) + digits;
        if (point >= digits.Length) return sign + digits + new string('0', point - digits.Length) + ".0";
        return sign + digits[..point] + "." + digits[point..];
    }
}
