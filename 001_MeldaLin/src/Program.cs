using System;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using Tkvsc.Plugins;

namespace MeldaLin;

public static class Program
{
    /// <summary>The archive formats the program opens besides SARC, created once at its start.</summary>
    public static readonly IReadOnlyList<IArchiveFormat> ArchiveFormats = [new Formats.BfresArchiveFormat(), new Formats.VsetbArchiveFormat()];

    /// <summary>
    /// <c>MeldaLin &lt;command&gt; [args…]</c>: runs one command and prints its JSON result, or a
    /// JSON object with an <c>error</c> and a non-zero exit code.
    /// </summary>
    public static int Main(string[] args)
    {
        var handler = args.Length > 0 ? Commands.Find(args[0]) : null;
        if (handler is null)
        {
            WriteJson(new JsonObject { ["error"] = (args.Length == 0 ? "No command given" : $"Unknown command \"{args[0]}\"") + $"; the commands are: {string.Join(", ", Commands.Names)}" });
            return 2;
        }
        try
        {
            WriteJson(handler(new CommandContext(args[1..], Env.FromEnvironment(), Console.In, ArchiveFormats)));
            return 0;
        }
        catch (Exception ex)
        {
            WriteJson(new JsonObject { ["error"] = ex.Message });
            return 1;
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        // Non-ASCII text is written as is instead of being escaped to \uXXXX.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private static void WriteJson(JsonNode node)
    {
        // One JSON document per call, written as UTF-8 and ended by a newline so readers can split
        // output by line.
        var data = Encoding.UTF8.GetBytes(node.ToJsonString(JsonOptions));
        using var output = Console.OpenStandardOutput();
        output.Write(data);
        output.Write("\n"u8);
    }
}
