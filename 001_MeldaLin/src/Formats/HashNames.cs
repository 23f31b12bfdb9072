using System.Globalization;
using System.Text.RegularExpressions;

namespace MeldaLin.Formats;

/// <summary>
/// Human names for user-data superhashes, read from a <c>;</c>-delimited
/// name table. The first field of a row holds the hash as 8 hex digits; the
/// third field holds the name. Names are used only as opaque human labels
/// for hashed fields.
/// </summary>
public sealed partial class HashNames
{
    private readonly Dictionary<uint, string> _names;

    private HashNames(Dictionary<uint, string> names)
    {
        _names = names;
    }

    public int Count => _names.Count;

    public bool TryGet(uint hash, out string name) => _names.TryGetValue(hash, out name!);

    private static string? _loadedFrom;
    private static HashNames? _loaded;
    private static readonly object Gate = new();

    /// <summary>Empty table.</summary>
    public static readonly HashNames Empty = new(new Dictionary<uint, string>());

    /// <summary>
    /// Load (and cache per path) the superhash name table. An empty path or a
    /// missing file yields <see cref="Empty"/>. Placeholder names and
    /// <c>*</c>/space wildcard aliases are rejected in <see cref="Parse"/>.
    /// </summary>
    public static HashNames Load(Env env)
    {
        var path = env.HashNamesPath;
        lock (Gate)
        {
            // A hit needs the same path as the last load. A different path reloads and replaces
            // the single cached table, and edits to a file at the same path are not picked up.
            if (_loaded is not null && _loadedFrom == path)
                return _loaded;

            _loadedFrom = path;
            var parsed = path.Length > 0 && File.Exists(path)
                ? Parse(File.ReadAllLines(path, System.Text.Encoding.UTF8))
                : Empty;
            _loaded = parsed;
            return parsed;
        }
    }

    /// <summary>
    /// Parse table lines: skip comments/blanks, split on <c>;</c>, require an
    /// exactly 8-hex hash in the first field and a non-empty name in the third.
    /// First row wins on a hash collision.
    /// </summary>
    public static HashNames Parse(IEnumerable<string> lines)
    {
        var names = new Dictionary<uint, string>();
        foreach (var raw in lines)
        {
            if (raw.Length == 0 || raw[0] == '#')
                continue;
            var parts = raw.Split(';');
            if (parts.Length < 3)
                continue;
            // Eight characters bound the value to a uint, so TryParse cannot overflow.
            if (parts[0].Length != 8)
                continue;
            if (!uint.TryParse(parts[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var h))
                continue;
            var name = parts[2].Trim();
            // Reject placeholders and wildcard aliases.
            if (name.Length == 0 || name == "Unknown" || name.Contains('*') || name.Contains(' '))
                continue;
            // TryAdd keeps the first row for a hash, and later duplicates are ignored.
            names.TryAdd(h, name);
        }

        return new HashNames(names);
    }

    /// <summary>Matches a user-data hash line, e.g.
    /// <c>   -   Hash: !u 0x55000000</c> (with or without a list dash).</summary>
    [GeneratedRegex("^(?<head>[ \\t]*(?:-[ \\t]+)?Hash:[ \\t]*!u[ \\t]+0x(?<hex>[0-9a-fA-F]{8}))[ \\t]*$", RegexOptions.Multiline)]
    private static partial Regex HashLine();

    /// <summary>
    /// Append <c>  # Name</c> to every known user-data hash line. Lines that
    /// already carry a comment do not match and are left alone.
    /// Lines without a known name pass through byte-identical.
    /// </summary>
    public string Annotate(string yaml)
    {
        // With no names, or no "Hash:" anywhere, the input is returned as is without running the
        // regex.
        if (_names.Count == 0)
            return yaml;
        if (!yaml.Contains("Hash:", StringComparison.Ordinal))
            return yaml;

        return HashLine().Replace(yaml, m =>
        {
            var hex = m.Groups["hex"].Value;
            // This cannot fail: the group is exactly 8 hex digits, and the largest, FFFFFFFF,
            // still fits in a uint.
            var h = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            if (!_names.TryGetValue(h, out var name))
                return m.Value;
            // Only the head is kept, so trailing spaces or tabs on an annotated line are dropped
            // before the comment.
            return m.Groups["head"].Value + "  # " + name;
        });
    }
}
