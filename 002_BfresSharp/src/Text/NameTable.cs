using System.Globalization;

namespace BfresSharp.Text;

/// The names used when writing an animation. With no table, every value keeps its own form.
internal sealed class NameTable(IReadOnlyDictionary<ulong, string>? byHash)
{
    private Dictionary<string, ulong>? _byName;
    /// <summary>
    /// Built on first use. When several hashes share one name, the first one in the table's order
    /// is used.
    /// </summary>
    private Dictionary<string, ulong> ByName => _byName ??= (byHash ?? new Dictionary<ulong, string>())
        .GroupBy(entry => entry.Value)
        .ToDictionary(group => group.Key, group => group.First().Key, StringComparer.Ordinal);

    /// The spelling used when a name is written out.
    public string? Show(string name, ulong hash)
    {
        // An empty name is shown as null, so the serialiser leaves the name field out.
        if (name.Length == 0) return null;
        // A hash of 0 is never looked up, and a hash the table does not know keeps the stored
        // name.
        return hash != 0 && byHash != null && byHash.TryGetValue(hash, out var known) ? known : name;
    }

    /// The spelling stored for a parameter name: `0x` and the sixteen hex digits of its hash when the name is known,
    /// otherwise the name itself.
    public string Store(string? name)
    {
        if (name != null && ByName.TryGetValue(name, out var hash))
            return $"0x{hash:X16}";
        return name ?? "";
    }

    /// The stored form of a parameter name, back to the hash it names. 0 when `name` is null; otherwise `name` is looked
    /// up by its text ("the same name" means the same string) and, if that fails and `name` is written as `0x` plus
    /// exactly sixteen hex digits, that number is taken literally (how an unknown value is written). 0 for anything else.
    public ulong HashOf(string? name)
    {
        if (name == null) return 0;
        if (ByName.TryGetValue(name, out var hash)) return hash;
        // The length of 18 is `0x` plus sixteen digits. A shorter hex string gives 0 rather than
        // its value.
        return name is { Length: 18 } && name.StartsWith("0x", StringComparison.Ordinal)
               && ulong.TryParse(name.AsSpan(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out hash)
               ? hash : 0;
    }
}
