using System;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using Tkvsc.Plugins;
using MeldaLin.Plugins;
using BymlSharp;
using Yaz0Sharp;
using ZsDicSharp;
using ZstdSharp;

namespace MeldaLin;

public static class Program
{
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
