namespace BfresSharp.Gx2;

/// <summary>
/// The shape of the primitives a draw assembles, in hardware order.
/// </summary>
public enum GX2PrimitiveType : uint
{
    /// <summary>
    /// Independent points.
    /// </summary>
    Points = 1,

    /// <summary>
    /// Pairs of vertices, each pair forming one line.
    /// </summary>
    Lines = 2,

    /// <summary>
    /// A connected chain of line segments.
    /// </summary>
    LineStrip = 3,

    /// <summary>
    /// Independent triangles.
    /// </summary>
    Triangles = 4,

    /// <summary>
    /// Triangles sharing their first vertex.
    /// </summary>
    TriangleFan = 5,

    /// <summary>
    /// A connected row of triangles.
    /// </summary>
    TriangleStrip = 6,

    /// <summary>
    /// Independent lines with adjacency vertices on either end.
    /// </summary>
    LinesAdjacency = 10,

    /// <summary>
    /// A line strip with adjacency vertices.
    /// </summary>
    LineStripAdjacency = 11,

    /// <summary>
    /// Independent triangles with adjacency vertices.
    /// </summary>
    TrianglesAdjacency = 12,

    /// <summary>
    /// A triangle strip with adjacency vertices.
    /// </summary>
    TriangleStripAdjacency = 13,

    /// <summary>
    /// Axis-aligned rectangles from three corner vertices.
    /// </summary>
    Rects = 17,

    /// <summary>
    /// A closed chain of line segments.
    /// </summary>
    LineLoop = 18,

    /// <summary>
    /// Independent quadrilaterals.
    /// </summary>
    Quads = 19,

    /// <summary>
    /// A connected row of quadrilaterals.
    /// </summary>
    QuadStrip = 20,

    /// <summary>
    /// Independent lines subdivided by the tessellator.
    /// </summary>
    TessellateLines = 130,

    /// <summary>
    /// A line strip subdivided by the tessellator.
    /// </summary>
    TessellateLineStrip = 131,

    /// <summary>
    /// Independent triangles subdivided by the tessellator.
    /// </summary>
    TessellateTriangles = 132,

    /// <summary>
    /// A triangle strip subdivided by the tessellator.
    /// </summary>
    TessellateTriangleStrip = 134,

    /// <summary>
    /// Independent quadrilaterals subdivided by the tessellator.
    /// </summary>
    TessellateQuads = 147,

    /// <summary>
    /// A quadrilateral strip subdivided by the tessellator.
    /// </summary>
    TessellateQuadStrip = 148,
}
