using Tkvsc.Plugins;

namespace MeldaLin;

/// <summary>
/// What a command is run with: its arguments, its standard input, the settings, and the services
/// built from them.
/// </summary>
public sealed class CommandContext
{
    private readonly Lazy<string> _stdin;

    /// <param name="args">The arguments after the command name.</param>
    /// <param name="stdin">Read only when a command asks for it, so a command that takes no request never waits on it.</param>
    /// <param name="plugins">The program's archive formats.</param>
    public CommandContext(IReadOnlyList<string> args, Env env, TextReader stdin, IReadOnlyList<IArchiveFormat> plugins)
    {
        Args = args;
        Env = env;
        Plugins = plugins;
        _stdin = new Lazy<string>(stdin.ReadToEnd);
        Containers = new Containers(env.Romfs, plugins);
    }

    public IReadOnlyList<string> Args { get; }

    public string Arg(int index) =>
        index < Args.Count ? Args[index] : throw new ArgumentException($"The command needs argument {index + 1}.");

    /// <summary>All of standard input, as text: the JSON request of the commands that take one.</summary>
    public string StdinText => _stdin.Value;

    public Env Env { get; }

    /// <summary>The game's RomFS folder, or "" when it is not set.</summary>
    public string Romfs => Env.Romfs;

    public Containers Containers { get; }

    public IReadOnlyList<IArchiveFormat> Plugins { get; }
}

/// <summary>
/// The settings, taken from the environment: <c>MELDALIN_ROMFS</c>, the game's RomFS folder, and
/// <c>MELDALIN_HASH_NAMES</c>, the path of the hash-name table.
/// </summary>
public sealed class Env
{
    public string Romfs { get; init; } = "";

    /// <summary>The <c>;</c>-separated table of user-data hash names; "" for none.</summary>
    public string HashNamesPath { get; init; } = "";

    public static Env FromEnvironment() => new()
    {
        Romfs = Environment.GetEnvironmentVariable("MELDALIN_ROMFS") ?? "",
        HashNamesPath = Environment.GetEnvironmentVariable("MELDALIN_HASH_NAMES") ?? "",
    };

    /// <summary>Whether the game stores a file of this name zstd-compressed.</summary>
    public bool IsCompressedName(string path) => path.EndsWith(".zs", StringComparison.OrdinalIgnoreCase);
}
