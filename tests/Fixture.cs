using System.Text;
using System.Text.Json.Nodes;
using MeldaLin;
using SarcSharp;

namespace Tests;

/// <summary>Test data made in code, and commands run the way the program's Main runs them.</summary>
internal static class Fixture
{
    /// <summary>A new empty folder under the temporary folder.</summary>
    public static string Folder()
    {
        var path = Path.Combine(Path.GetTempPath(), "meldalin-test-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(path);
        return path;
    }

    public static string Put(string root, string rel, byte[] data)
    {
        var path = Path.Combine(root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
        return path;
    }

    public static byte[] Text(string text) => Encoding.UTF8.GetBytes(text);

    public static byte[] Zstd(byte[] data)
    {
        using var compressor = new ZstdSharp.Compressor();
        return compressor.Wrap(data).ToArray();
    }

    public static byte[] Sarc(params (string Name, byte[] Data)[] entries)
    {
        var sarc = new SarcFile();
        foreach (var (name, data) in entries) sarc.Entries.Add(new SarcEntry(name, data, 8));
        return sarc.Write();
    }

    /// <summary>Runs a command as Main does: found by name, given its arguments, settings and standard input.</summary>
    public static JsonNode Run(string command, Env env, string stdin = "", params string[] args) =>
        Commands.Find(command)!(new CommandContext(args, env, new StringReader(stdin), Program.ArchiveFormats));
}
