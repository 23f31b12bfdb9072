/*
 * Holds one named, typed user-data entry whose values are kept as strings.
 */
namespace BfresSharp.Text;

public sealed class UserDataDocument
{
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public string? Reserved { get; set; }
    public List<string> Values { get; set; } = new();
}
