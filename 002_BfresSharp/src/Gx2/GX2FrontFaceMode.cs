namespace BfresSharp.Gx2;

/// <summary>
/// Which winding marks a triangle as facing the viewer.
/// </summary>
public enum GX2FrontFaceMode : uint
{
    /// <summary>
    /// Triangles wound counterclockwise face the viewer.
    /// </summary>
    CounterClockwise = 0,

    /// <summary>
    /// Triangles wound clockwise face the viewer.
    /// </summary>
    Clockwise = 1,
}
