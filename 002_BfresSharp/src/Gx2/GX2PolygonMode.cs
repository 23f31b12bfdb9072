namespace BfresSharp.Gx2;

/// <summary>
/// Whether triangles are filled, drawn as lines, or drawn as points.
/// </summary>
public enum GX2PolygonMode : uint
{
    /// <summary>
    /// Render points.
    /// </summary>
    Point = 0,

    /// <summary>
    /// Render lines.
    /// </summary>
    Line = 1,

    /// <summary>
    /// Render filled triangles.
    /// </summary>
    Triangle = 2,
}
