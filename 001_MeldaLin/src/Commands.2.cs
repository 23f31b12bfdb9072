using System.Text.Json.Nodes;

namespace MeldaLin;

/// <summary>A command handler: returns a JSON node (a string is base64) or throws.</summary>
public delegate JsonNode CommandHandler(CommandContext context);
