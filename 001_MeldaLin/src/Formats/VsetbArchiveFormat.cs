/*
 * Exposes the emitters of a Byml particle file as editable text files and writes edits back into
 * it. Read and Write both parse the Byml, take the Vfx3 binary from its PtclBin entry and
 * enumerate Entries, so names and bytes are regenerated the same way each time. In Write, each
 * entry's Replace callback queues changed text with its set index. After the incoming list is
 * checked for removals and additions, the queued edits go through Vfx3Text.ApplyText in order,
 * textures listed in TextureNames.Added join the Textures array, and the new binary replaces the
 * PtclBin node.
 */
using System.Text;
using Tkvsc.Plugins;
using BymlSharp;

namespace MeldaLin.Formats;

/// <summary>
/// The emitter sets of a Vfx3 particle file, each emitter shown as a UTF-8
/// text file of its colours. Entries can be edited, but not created or
/// removed.
/// </summary>
public sealed class VsetbArchiveFormat : IArchiveFormat
{
    private const string Folder = "Esets";
    private const string Extension = ".emitter";

    /// <summary>A Vfx3 particle file: a Byml whose PtclBin is Vfx3.</summary>
    public bool Matches(ReadOnlySpan<byte> data) =>
        (data.StartsWith("BY"u8) || data.StartsWith("YB"u8))
        && data.IndexOf("BFFH"u8) >= 0 && data.IndexOf("PtclBin"u8) >= 0;

    /// <summary>
    /// Null unless the root is a map whose PtclBin is a binary node of either kind holding data
    /// that Vfx3Text.IsVfx3 accepts; Read and Write turn null into InvalidDataException.
    /// </summary>
    private static byte[]? ParticleBinary(BymlFile file) =>
        file.Root.IsMap
        && file.Root["PtclBin"] is { Type: BymlType.Binary or BymlType.BinaryV2 } particles
        && Vfx3Text.IsVfx3(particles.Binary)
            ? particles.Binary : null;

    /// <summary>The emitter sets, given the Vfx3 particle binary.</summary>
    public IReadOnlyList<ArchiveFile> Read(byte[] data, string logicalPath)
    {
        BymlFile file = BymlFile.FromBinary(data);
        byte[] binary = ParticleBinary(file)
            ?? throw new InvalidDataException("The file has no Vfx3 particle data.");
        // Read passes no edit list, so each Replace does nothing; the collection expression
        // enumerates the lazy Entries sequence once.
        IReadOnlyList<ArchiveFile> entries =
        [
            .. Entries(binary, null, Vfx3Text.TextureNames.From(file.Root["Textures"]))
                .Select(entry => new ArchiveFile(entry.Name, entry.Data)),
        ];
        return entries;
    }

    /// <summary>
    /// Replace is a closure over the set index and emitter name that appends to the edit list Write
    /// handed to Entries.
    /// </summary>
    private sealed record Entry(string Name, byte[] Data, Action<string> Replace);

    /// <summary>Rebuilds the particle binary with the edited sets and records each edit.</summary>
    public byte[] Write(IReadOnlyList<ArchiveFile> files, byte[] original, string logicalPath)
    {
        BymlFile file = BymlFile.FromBinary(original);
        byte[] binary = ParticleBinary(file)
            ?? throw new InvalidDataException("The file has no Vfx3 particle data.");
        // ToDictionary throws ArgumentException if two incoming files share a name; before below
        // does the same if one set has two emitters with the same name.
        Dictionary<string, byte[]> incoming = files.ToDictionary(
            f => f.Name, f => f.Data, StringComparer.Ordinal);
        List<(int Set, string Emitter, string Text)> edits = [];
        Vfx3Text.TextureNames textures = Vfx3Text.TextureNames.From(file.Root["Textures"]);
        Dictionary<string, Entry> before =
            Entries(binary, edits, textures).ToDictionary(entry => entry.Name, StringComparer.Ordinal);
        // Entries can only be edited: removing or adding one is rejected.
        foreach (Entry entry in before.Values)
        {
            if (!incoming.TryGetValue(entry.Name, out byte[]? after))
            {
                throw new InvalidOperationException(entry.Name
                    + " cannot be removed: effect sets and emitters in a particle file cannot be deleted here.");
            }
            // Byte-for-byte equality, so a line-ending-only save still applies.
            if (!after.AsSpan().SequenceEqual(entry.Data))
            {
                // Replace only queues the text, so a removal or addition rejected here throws
                // before any edit is applied.
                entry.Replace(Encoding.UTF8.GetString(after));
            }
        }
        // This check runs after the loop, so a missing entry is reported before an added one.
        if (incoming.Keys.FirstOrDefault(name => !before.ContainsKey(name)) is { } added)
        {
            throw new InvalidOperationException(added
                + " cannot be added: effect sets and emitters in a particle file cannot be created here.");
        }
        // With no changed entry, the original bytes come back as they were, not re-serialised.
        if (edits.Count == 0)
        {
            return original;
        }
        byte[] updated = binary;
        // Edits apply one after another, each to the previous result, in the order the entries
        // were enumerated.
        foreach ((int set, _, string text) in edits)
        {
            updated = Vfx3Text.ApplyText(updated, text, set, textures);
        }
        // New texture names are stored only when Textures is an array; each one becomes a map of
        // guid and name.
        if (textures.Added.Count > 0
            && file.Root["Textures"] is { IsArray: true } textureList)
        {
            foreach ((ulong texture, string name) in textures.Added)
            {
                // The index counts the leading entries whose name sorts ordinally before the new
                // one, which keeps a name-sorted list sorted: with a and c present, a new b goes
                // at index 1.
                textureList.AsArray.Insert(textureList.AsArray.TakeWhile(t =>
                    string.CompareOrdinal(t["name"]?.AsString(), name) < 0).Count(),
                    Byml.Map(new Dictionary<string, Byml>
                    {
                        ["guid"] = Byml.From(texture),
                        ["name"] = Byml.From(name),
                    }));
            }
        }
        // A binary node keeps its own kind, and a BinaryV2 node its alignment.
        BymlType kind = file.Root["PtclBin"]!.Type;
        file.Root.AsMap!["PtclBin"] = kind == BymlType.BinaryV2
            ? Byml.From(updated, file.Root["PtclBin"]!.BinaryAlignment)
            : Byml.From(updated);
        // The whole Byml is serialised again with the replaced node.
        return file.Write();
    }

    private static IEnumerable<Entry> Entries(
        byte[] binary, List<(int Set, string Emitter, string Text)>? edits,
        Vfx3Text.TextureNames textures)
    {
        IReadOnlyList<(string SetName, IReadOnlyList<string> Emitters)> sets =
            Vfx3Text.Esets(binary);
        for (int index = 0; index < sets.Count; index++)
        {
            // The Replace lambdas run only after enumeration ends, so capturing index itself would
            // give every lambda its final value, sets.Count; this per-iteration copy keeps each
            // set's own index.
            int set = index;
            foreach (string emitter in sets[set].Emitters)
            {
                string text = Vfx3Text.ToText(binary, set, emitter, textures);
                // The header is part of the entry bytes, so Write compares it too, and editing
                // only this line still counts as a change.
                string comment = $"# Colours of the emitter \"{emitter}\" in the effect "
                    + $"set \"{sets[set].SetName}\". Edit the numbers; each renderer lists "
                    + "its colour channels.\n";
                // For a set Fire and an emitter Spark, the path is Esets/Fire/Spark.emitter.
                yield return new Entry(
                    $"{Folder}/{sets[set].SetName}/{emitter}{Extension}",
                    Encoding.UTF8.GetBytes(comment + text),
                    changed => edits?.Add((set, emitter, changed)));
            }
        }
    }
}
