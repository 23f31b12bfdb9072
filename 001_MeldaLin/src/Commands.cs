using System;
using System.Collections.Generic;
using SarcSharp;
using Tkvsc.Plugins;
using System.Text.Json.Nodes;

namespace MeldaLin;

/// <summary>A command handler: returns a JSON node (a string is base64) or throws.</summary>
public delegate JsonNode CommandHandler(CommandContext context);

public static class Commands
{
    /// <summary>
    /// Command names are matched case-sensitively.
    /// </summary>
    private static readonly Dictionary<string, CommandHandler> Handlers = new(StringComparer.Ordinal);

    static Commands()
    {
        // Runs once, before the first Find or Names.
        Cmd.Register(Handlers);
    }

    public static CommandHandler? Find(string name) => Handlers.GetValueOrDefault(name);

    public static IEnumerable<string> Names => Handlers.Keys;
}

/// <summary>The other half of the command table: every command group in the build adds its commands.</summary>
public static class Cmd
{
    public static void Register(Dictionary<string, CommandHandler> commands)
    {
        HashCommands.Register(commands);
        RecipeCommands.Register(commands);
    }
}

/// <summary>
/// An opened archive in either format: SARC or a plugin archive. The
/// commands work on SARC; a plugin archive is converted to entries, edited
/// and written back in its own format.
/// </summary>
public sealed class OpenArchive
{
    public List<SarcEntry> Entries { get; }
    public SarcEntry? this[string name] => _find(name);
    public byte[] Write() => _write();

    private readonly Func<string, SarcEntry?> _find;
    private readonly Func<byte[]> _write;

    private OpenArchive(List<SarcEntry> entries, Func<string, SarcEntry?> find, Func<byte[]> write)
    {
        Entries = entries;
        _find = find;
        _write = write;
    }

    public static OpenArchive FromSarc(SarcFile sarc) => new(
        sarc.Entries,
        name => sarc[name],
        sarc.Write);

    public static OpenArchive FromPlugin(IArchiveFormat format, byte[] plain, string logicalPath)
    {
        var entries = new List<SarcEntry>();
        foreach (var file in format.Read(plain, logicalPath))
        {
            entries.Add(new SarcEntry(file.Name, file.Data, 8));
        }
        // Reads the entry list when Write is called, so entries added, removed or replaced after
        // opening are what gets written.
        byte[] Rebuild()
        {
            var files = new List<ArchiveFile>();
            foreach (var entry in entries)
            {
                files.Add(new ArchiveFile(entry.Name, entry.Data));
            }
            return format.Write(files, plain, logicalPath);
        }
        // First entry with exactly this name, or null.
        return new OpenArchive(entries, name => entries.Find(entry => entry.Name == name), Rebuild);
    }
}
