using BfresSharp.Dictionaries;

namespace BfresSharp.Model;

/// <summary>
/// The resource dictionary — BFRES's named, ordered collections — with an index built once past <see cref="IndexThreshold"/> entries so name
/// lookups stay constant as the collection grows, while iteration keeps the stored order. An entry may carry a hash alongside its name, and
/// <see cref="Layout"/> holds the dictionary node sequence read with the names.
/// </summary>
public sealed class ResDict<T> : IReadOnlyList<KeyValuePair<string, T>>
{
    /// <summary>Builds the index once a dictionary holds more than this many entries; below it, a linear scan is used.</summary>
    private const int IndexThreshold = 8;

    /// <summary>
    /// _keys and _values are parallel and always the same length; position i of one belongs with
    /// position i of the other.
    /// </summary>
    private readonly List<string> _keys;
    private readonly List<T> _values;

    /// <summary>The per-entry name hashes, allocated only when an entry was added with a hash.</summary>
    private List<ulong?>? _hashes;

    /// <summary>The name index, built once there are more than <see cref="IndexThreshold"/> entries and kept current after.</summary>
    private Dictionary<string, int>? _index;

    /// <param name="capacity">The expected entry count.</param>
    public ResDict(int capacity = 0)
    {
        _keys = new List<string>(capacity);
        _values = new List<T>(capacity);
    }

    public int Count => _keys.Count;

    /// <summary>The entry names, in order.</summary>
    public IReadOnlyList<string> Keys => _keys;

    /// <summary>The entry values, in order.</summary>
    public IReadOnlyList<T> Values => _values;

    public KeyValuePair<string, T> this[int index] => new(_keys[index], _values[index]);

    /// <summary>The value at <paramref name="key"/>, or adds it — adding takes no hash.</summary>
    public T this[string key]
    {
        // Reading an absent name throws, while setting one adds it.
        get => _values[IndexOf(key) is var at and >= 0 ? at : throw new KeyNotFoundException($"No entry named \"{key}\"")];
        set
        {
            var at = IndexOf(key);
            if (at >= 0)
            {
                _values[at] = value;
            }
            else
            {
                // Going through Add keeps the index and any hash list aligned; a null hash is
                // appended when hashes exist.
                Add(key, value, null);
            }
        }
    }

    /// <summary>Whether any entry carries a hash.</summary>
    public bool HasHashedKeys => _hashes is not null && _hashes.Any(hash => hash.HasValue);

    /// <summary>The dictionary node sequence read alongside the names; null if none was set.</summary>
    public IReadOnlyList<DictNode>? Layout { get; set; }

    /// <summary>
    /// Whether <see cref="Layout"/> holds one node per entry after its root node, each carrying the same hash as its entry.
    /// </summary>
    public bool LayoutMatches => Layout is { } nodes &&
        nodes.Count == Count + 1 &&
        Enumerable.Range(0, Count).All(index => nodes[index + 1].Hash == HashOf(index));

    /// <summary>Adds an entry, optionally with a <paramref name="hash"/> kept alongside its name.</summary>
    public void Add(string key, T value, ulong? hash = null)
    {
        // Names are unique under ordinal comparison, and a duplicate throws before anything
        // changes.
        if (IndexOf(key) >= 0)
        {
            throw new ArgumentException($"Key \"{key}\" already exists.", nameof(key));
        }

        // This must run before _keys.Add, because the old count is the new entry's position: the
        // fourth entry gets 3.
        _index?.Add(key, _keys.Count);
        _keys.Add(key);
        _values.Add(value);

        // The first hashed entry back-fills nulls for every earlier entry, so with two entries
        // already present the list becomes [null, null, hash] and stays aligned with _keys.
        if (hash.HasValue)
        {
            (_hashes ??= new ulong?[_keys.Count - 1].ToList()).Add(hash);
        }
        else
        {
            _hashes?.Add(null);
        }

        // The index is built by the add that brings the count to IndexThreshold + 1 (the ninth
        // entry). Removals never drop it; only Clear does.
        _index ??= _keys.Count > IndexThreshold ? BuildIndex() : null;
    }

    public bool ContainsKey(string key) => IndexOf(key) >= 0;

    /// <returns>The position of the first entry named <paramref name="key"/>; -1 if there is none.</returns>
    public int IndexOf(string key)
    {
        if (_index is not null)
        {
            // The index uses the ordinal comparer, so it agrees with the linear scan below.
            return _index.TryGetValue(key, out var at) ? at : -1;
        }

        for (var i = 0; i < _keys.Count; i++)
        {
            if (string.Equals(_keys[i], key, StringComparison.Ordinal))
            {
                return i;
            }
        }

        return -1;
    }

    /// <returns>Whether there is an entry named <paramref name="key"/>.</returns>
    public bool TryGetValue(string key, out T value)
    {
        var at = IndexOf(key);
        if (at < 0)
        {
            value = default!;
            return false;
        }

        value = _values[at];
        return true;
    }

    /// <returns>The hash kept with the entry, null when it has none.</returns>
    public ulong? HashOf(int index) => _hashes?[index];

    /// <summary>Renames an entry, dropping any hash it carried.</summary>
    public void Rename(string key, string newKey)
    {
        var at = IndexOf(key);
        if (at < 0)
        {
            throw new KeyNotFoundException($"No entry named \"{key}\"");
        }

        // Renaming to the same name is allowed and only clears the hash.
        if (key != newKey && IndexOf(newKey) >= 0)
        {
            throw new ArgumentException($"Key \"{newKey}\" already exists.", nameof(newKey));
        }

        // The old name is removed before the new one is mapped, so a rename to the same name still
        // leaves it mapped.
        _index?.Remove(key);
        if (_index is not null)
        {
            _index[newKey] = at;
        }

        _keys[at] = newKey;
        if (_hashes is not null)
        {
            // The hash belonged to the old name, so it is cleared rather than carried over.
            _hashes[at] = null;
        }
    }

    /// <summary>Removes the entry named <paramref name="key"/>; reports whether there was one.</summary>
    public bool Remove(string key)
    {
        var at = IndexOf(key);
        if (at < 0)
        {
            return false;
        }

        RemoveAt(at);
        return true;
    }

    /// <summary>Removes the entry at a position.</summary>
    public void RemoveAt(int index)
    {
        // The name is read from _keys before the lists shrink.
        _index?.Remove(_keys[index]);
        _keys.RemoveAt(index);
        _values.RemoveAt(index);
        _hashes?.RemoveAt(index);

        // Every later entry moved down one place, so its index entry is rewritten: removing
        // position 2 of 10 remaps positions 2 through 8.
        if (_index is not null)
        {
            for (var i = index; i < _keys.Count; i++)
            {
                _index[_keys[i]] = i;
            }
        }
    }

    /// <summary>Removes every entry.</summary>
    public void Clear()
    {
        _keys.Clear();
        _values.Clear();
        // Clear returns to the unhashed, unindexed state; the index comes back only once the count
        // passes the threshold again.
        _hashes = null;
        _index = null;
    }

    private Dictionary<string, int> BuildIndex()
    {
        var index = new Dictionary<string, int>(_keys.Count * 2, StringComparer.Ordinal);
        for (var i = 0; i < _keys.Count; i++)
        {
            index[_keys[i]] = i;
        }

        return index;
    }

    public IEnumerator<KeyValuePair<string, T>> GetEnumerator()
    {
        for (var i = 0; i < _keys.Count; i++)
        {
            yield return new KeyValuePair<string, T>(_keys[i], _values[i]);
        }
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
