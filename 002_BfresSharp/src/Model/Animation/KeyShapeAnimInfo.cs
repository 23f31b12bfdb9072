/*
 * Holds one key shape's name together with its signed-byte curve index and sub-bind index.
 */
namespace BfresSharp.Model.Animation;

public sealed class KeyShapeAnimInfo
{
    public sbyte CurveIndex { get; set; }
    public sbyte SubBindIndex { get; set; }
    public string Name { get; set; } = "";
}
