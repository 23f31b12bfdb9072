// A small working replacement for the outside library BymlSharp, which no registry serves,
// written from its callers: BYML trees as YAML text, and back.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace BymlSharp;

public sealed partial class Byml
{
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Reads a YAML document whose root is a map or a list, with the tags <see cref="ToYaml"/>
    /// writes: <c>!u</c> (UInt, decimal or 0x), <c>!l</c> (Int64), <c>!ul</c> (UInt64), <c>!f64</c>
    /// (Double), <c>!!binary</c> and <c>!!binary/N</c> (base64; BinaryV2 aligned to N). Untagged
    /// whole numbers are Int (Int64 or UInt64 when too big), other numbers Float.
    /// </summary>
    /// <exception cref="InvalidDataException">The text is not YAML this reads.</exception>
    public static Byml FromYaml(string yaml) => new YamlReader(yaml).Document();

    /// <summary>
    /// The tree as YAML that <see cref="FromYaml"/> reads back as the very same tree: block maps
    /// and lists with 2-space indents, lists of values only as flow lists <c>[1, 2]</c>.
    /// </summary>
    public string ToYaml()
    {
        var text = new StringBuilder();
        if (IsBlock(this)) Block(this, 0, text, false);
        else text.Append(Inline(this, false)).Append('\n');
        return text.ToString();
    }

    /// <summary>Whether a node needs lines of its own: a filled map, or a list holding containers.</summary>
    static bool IsBlock(Byml node) =>
        node.Count > 0 && (node.IsMap || node.AsArray.Any(item => item.IsMap || item.IsArray));

    /// <summary>Writes a block node; after a list's dash, its first line is not indented again.</summary>
    static void Block(Byml node, int indent, StringBuilder text, bool afterDash)
    {
        foreach ((string head, Byml value) in node.AsMap?.Select(e => (YamlScalar.Write(e.Key) + ":", e.Value))
            ?? node.AsArray.Select(item => ("-", item)))
        {
            text.Append(' ', afterDash ? 0 : indent).Append(head);
            afterDash = false;
            if (!IsBlock(value)) text.Append(' ').Append(Inline(value, false)).Append('\n');
            else if (head == "-") Block(value, indent + 2, text.Append(' '), true);
            else Block(value, indent + 2, text.Append('\n'), false);
        }
    }

    /// <summary>A value, empty container or flow list on one line.</summary>
    static string Inline(Byml node, bool flow) => node.Type switch
    {
        BymlType.Map => "{}",
        BymlType.Array => "[" + string.Join(", ", node.AsArray.Select(item => Inline(item, true))) + "]",
        BymlType.String => YamlScalar.Write(node.AsString()!, flow),
        BymlType.Bool => node._bits != 0 ? "true" : "false",
        BymlType.Int => ((int)node._bits).ToString(Invariant),
        BymlType.UInt => "!u 0x" + ((uint)node._bits).ToString("X8", Invariant),
        BymlType.Int64 => "!l " + ((long)node._bits).ToString(Invariant),
        BymlType.UInt64 => "!ul " + node._bits.ToString(Invariant),
        BymlType.Float => YamlScalar.Float(BitConverter.UInt32BitsToSingle((uint)node._bits)),
        BymlType.Double => "!f64 " + YamlScalar.Double(BitConverter.UInt64BitsToDouble(node._bits)),
        // Trimmed, so empty data leaves no space at the line's end.
        BymlType.Binary or BymlType.BinaryV2 => ("!!binary"
            + (node.Type == BymlType.BinaryV2 ? "/" + node.BinaryAlignment.ToString(Invariant) : "")
            + " " + Convert.ToBase64String(node.Binary)).TrimEnd(),
        _ => "null",
    };

    /// <summary>
    /// Reads the block YAML that <see cref="ToYaml"/> and the program write, line by line: a list
    /// may sit at its key's indent (PyYAML style), and flow collections stay on one line.
    /// </summary>
    sealed partial class YamlReader
    {
        // Lines that hold more than a comment, with their indent and 1-based number.
        readonly List<(int Indent, string Text, int Number)> _lines = [];
        int _at, _line;     // the next line to read, and the line being read (for errors)
        string _s = "";     // the text being scanned, and the position in it
        int _p;

        public YamlReader(string yaml)
        {
            string[] lines = yaml.Split('\n');
            for (int n = 0; n < lines.Length; n++)
            {
                string line = lines[n].TrimEnd(' ', '\t');
                string text = line.TrimStart(' ');
                if (text.Length > 0 && text[0] != '#') _lines.Add((line.Length - text.Length, text, n + 1));
            }
        }

        public Byml Document()
        {
            if (_lines.Count == 0) return new Byml(BymlType.Null);
            Byml root = Node(_lines[0].Indent);
            _line = _at;
            if (_at < _lines.Count) throw Error("is not indented to fit what comes before it");
            return root;
        }

        static bool IsDash(string text) => text == "-" || text.StartsWith("- ", StringComparison.Ordinal);

        bool At(int indent, bool dash) =>
            _at < _lines.Count && _lines[_at].Indent == indent && IsDash(_lines[_at].Text) == dash;

        /// <summary>The node starting at the next line, which has <paramref name="indent"/>.</summary>
        Byml Node(int indent)
        {
            string text = _lines[_at].Text;
            if (IsDash(text)) return List(indent);
            if (Key(text, out _, out _)) return Map(indent);
            _at++;
            return Inline(text);
        }

        /// <summary>
        /// The value of a key or dash with nothing after it: the deeper lines that follow (after a
        /// key, also a list at its own indent), else null.
        /// </summary>
        Byml Below(int indent, bool listToo) =>
            _at < _lines.Count && (_lines[_at].Indent > indent || listToo && At(indent, true))
                ? Node(_lines[_at].Indent) : new Byml(BymlType.Null);

        Byml Map(int indent)
        {
            var map = new SortedDictionary<string, Byml>(KeyOrder);
            while (At(indent, false) && Key(_lines[_at].Text, out string key, out string rest))
            {
                _at++;
                map[key] = rest.Length > 0 && rest[0] != '#' ? Inline(rest) : Below(indent, true);
            }
            return new Byml(BymlType.Map, 0, map);
        }

        Byml List(int indent)
        {
            var list = new List<Byml>();
            while (At(indent, true))
            {
                (_, string text, int number) = _lines[_at];
                string content = text[1..].TrimStart(' ');
                if (content.Length == 0 || content[0] == '#')
                {
                    _at++;
                    list.Add(Below(indent, false));
                    continue;
                }
                // What follows the dash is read as a line of its own at its column, so a map
                // item's further keys line up with its first.
                int column = indent + text.Length - content.Length;
                _lines[_at] = (column, content, number);
                list.Add(Node(column));
            }
            return new Byml(BymlType.Array, 0, list);
        }

        /// <summary>Whether a line is <c>key: ...</c>; <paramref name="rest"/> follows the colon.</summary>
        bool Key(string text, out string key, out string rest)
        {
            (_line, _s, _p) = (_at, text, 0);
            key = rest = "";
            if (text[0] is '\'' or '"')
            {
                key = Quoted();
                Spaces();
            }
            // Only a colon before a space or the end counts, so http://x stays one scalar.
            else if (text[0] is not ('[' or '{'))
                key = Scan(i => text[i] != ':' && !(text[i] == '#' && i > 0 && text[i - 1] == ' ')
                    || text[i] == ':' && i + 1 < text.Length && text[i + 1] != ' ').TrimEnd();
            if (Peek != ':' || _p + 1 < text.Length && text[_p + 1] != ' ') return false;
            rest = text[(_p + 1)..].TrimStart(' ');
            return true;
        }

        /// <summary>A value that fills the rest of a line, up to a comment.</summary>
        Byml Inline(string text)
        {
            (_s, _p) = (text, 0);
            Byml node = Value(false);
            Spaces();
            if (_p < _s.Length && Peek != '#') throw Error($"has '{_s[_p..]}' after its value");
            return node;
        }

        char Peek => _p < _s.Length ? _s[_p] : '\0';

        void Spaces()
        {
            while (Peek == ' ') _p++;
        }

        /// <summary>Moves on while <paramref name="more"/> holds at the position; returns what it passed.</summary>
        string Scan(Func<int, bool> more)
        {
            int from = _p;
            while (_p < _s.Length && more(_p)) _p++;
            return _s[from.._p];
        }

        /// <summary>
        /// A flow list, flow map, or quoted or plain scalar, maybe tagged. A plain scalar ends at a
        /// <c> #</c> comment, and in a flow collection at <c>,]}</c>.
        /// </summary>
        Byml Value(bool flow)
        {
            Spaces();
            string? tag = null;
            if (Peek == '!')
            {
                tag = Scan(i => _s[i] != ' ' && !(flow && _s[i] is ',' or ']' or '}'));
                Spaces();
            }
            if (Peek is '[' or '{')
            {
                char close = _s[_p++] == '[' ? ']' : '}';
                var items = new List<Byml>();
                var map = new SortedDictionary<string, Byml>(KeyOrder);
                Spaces();
                while (Peek != close)
                {
                    if (close == ']') items.Add(Value(true));
                    else
                    {
                        Spaces();
                        string key = Peek is '\'' or '"' ? Quoted() : Scan(i => _s[i] is not (',' or '}')
                            && !(_s[i] == ':' && (i + 1 == _s.Length || _s[i + 1] is ' ' or ',' or '}'))).Trim();
                        Spaces();
                        map[key] = Peek == ':' && ++_p > 0 ? Value(true) : new Byml(BymlType.Null);
                    }
                    Spaces();
                    if (Peek == ',') _p++;
                    else if (Peek != close) throw Error($"has a flow collection without its '{close}'");
                }
                _p++;
                return close == ']' ? new Byml(BymlType.Array, 0, items) : new Byml(BymlType.Map, 0, map);
            }
            bool quoted = Peek is '\'' or '"';
            string text = quoted ? Quoted() : Scan(i => !(flow && _s[i] is ',' or ']' or '}')
                && !(_s[i] == '#' && i > 0 && _s[i - 1] == ' ')).Trim();
            return tag is not null ? Tagged(tag, text) : quoted ? From(text) : Plain(text);
        }

        /// <summary>An untagged plain scalar: null, bool, Int (Int64, UInt64 when too big), Float or string.</summary>
        static Byml Plain(string text)
        {
            switch (text)
            {
                case "" or "~" or "null" or "Null" or "NULL": return new(BymlType.Null);
                case "true" or "True" or "TRUE": return new(BymlType.Bool, 1);
                case "false" or "False" or "FALSE": return new(BymlType.Bool, 0);
            }
            if (Integer().IsMatch(text))
            {
                if (int.TryParse(text, Invariant, out int i)) return new(BymlType.Int, (uint)i);
                if (long.TryParse(text, Invariant, out long l)) return new(BymlType.Int64, (ulong)l);
                if (ulong.TryParse(text, Invariant, out ulong u)) return new(BymlType.UInt64, u);
            }
            // float.Parse rounds the text itself: through a double it could round twice.
            return NumberText(text) is { } number
                ? new(BymlType.Float, BitConverter.SingleToUInt32Bits(float.Parse(number, Invariant)))
                : From(text);
        }

        [GeneratedRegex(@"^[-+]?[0-9]+$")]
        private static partial Regex Integer();

        [GeneratedRegex(@"^[-+]?(?:[0-9]+\.?[0-9]*|\.[0-9]+)(?:[eE][-+]?[0-9]+)?$")]
        private static partial Regex Decimal();

        /// <summary>
        /// A YAML float in the form .NET parses (<c>.inf</c> becomes <c>Infinity</c>), or null
        /// when the text is no number: .NET alone would also take words like <c>NaN</c>.
        /// </summary>
        static string? NumberText(string text) => text switch
        {
            ".inf" or ".Inf" or ".INF" or "+.inf" or "+.Inf" or "+.INF" => "Infinity",
            "-.inf" or "-.Inf" or "-.INF" => "-Infinity",
            ".nan" or ".NaN" or ".NAN" => "NaN",
            _ => Decimal().IsMatch(text) ? text : null,
        };

        /// <summary>A scalar with one of the tags ToYaml writes.</summary>
        Byml Tagged(string tag, string text)
        {
            try
            {
                return tag switch
                {
                    "!u" => new(BymlType.UInt, checked((uint)Unsigned(text))),
                    "!l" => new(BymlType.Int64, (ulong)long.Parse(text, NumberStyles.AllowLeadingSign, Invariant)),
                    "!ul" => new(BymlType.UInt64, Unsigned(text)),
                    "!f64" => new(BymlType.Double, BitConverter.DoubleToUInt64Bits(
                        double.Parse(NumberText(text) ?? "?", NumberStyles.Float, Invariant))),
                    "!!binary" => From(Convert.FromBase64String(text)),
                    _ when tag.StartsWith("!!binary/") => From(Convert.FromBase64String(text), int.Parse(tag[9..], Invariant)),
                    _ => throw Error($"has the unknown tag {tag}"),
                };
            }
            catch (Exception e) when (e is FormatException or OverflowException)
            {
                throw Error($"has '{text}', no value for the tag {tag}");
            }
        }

        static ulong Unsigned(string text) =>
            text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? ulong.Parse(text[2..], NumberStyles.AllowHexSpecifier, Invariant)
                : ulong.Parse(text, NumberStyles.None, Invariant);

        /// <summary>A single- or double-quoted scalar on one line, starting at its quote.</summary>
        string Quoted()
        {
            char quote = _s[_p++];
            var text = new StringBuilder();
            while (_p < _s.Length)
            {
                char c = _s[_p++];
                // In single quotes, '' stands for one quote.
                if (c == quote && (quote == '"' || Peek != '\'')) return text.ToString();
                if (c == '\'' && quote == '\'') _p++;
                if (c != '\\' || quote == '\'')
                {
                    text.Append(c);
                    continue;
                }
                // The escapes YamlScalar.Write makes: \" and \\, and \uXXXX for a control character.
                char escape = Peek;
                _p += escape == 'u' ? 5 : 1;
                if (escape == 'u' && _p <= _s.Length
                    && ushort.TryParse(_s.AsSpan(_p - 4, 4), NumberStyles.AllowHexSpecifier, Invariant, out ushort code))
                    text.Append((char)code);
                else if (escape is '"' or '\\') text.Append(escape);
                else throw Error($"has a bad escape \\{escape}");
            }
            throw Error("has a quoted scalar without its closing quote");
        }

        /// <summary>An error that names the line being read.</summary>
        InvalidDataException Error(string what) =>
            new($"YAML line {_lines[_line].Number} ({_lines[_line].Text.Trim()}) {what}.");
    }
}
