namespace BfresSharp.Gx2;

/// <summary>
/// A surface's dimensionality.
/// </summary>
public enum GX2SurfaceDim : uint
{
    /// <summary>
    /// One-dimensional.
    /// </summary>
    Dim1D = 0,

    /// <summary>
    /// Two-dimensional.
    /// </summary>
    Dim2D = 1,

    /// <summary>
    /// Three-dimensional.
    /// </summary>
    Dim3D = 2,

    /// <summary>
    /// A cube map with six faces across depth.
    /// </summary>
    DimCube = 3,

    /// <summary>
    /// A one-dimensional array across depth.
    /// </summary>
    Dim1DArray = 4,

    /// <summary>
    /// A two-dimensional array across depth.
    /// </summary>
    Dim2DArray = 5,

    /// <summary>
    /// A two-dimensional multisample texture.
    /// </summary>
    Dim2DMsaa = 6,

    /// <summary>
    /// A two-dimensional multisample array.
    /// </summary>
    Dim2DMsaaArray = 7,
}

/// <summary>
/// How a surface is bound, as combinable flags.
/// </summary>
[System.Flags]
public enum GX2SurfaceUse : uint
{
    /// <summary>
    /// Sampled as a texture.
    /// </summary>
    Texture = 1 << 0,

    /// <summary>
    /// Written as a color buffer.
    /// </summary>
    ColorBuffer = 1 << 1,

    /// <summary>
    /// Written as a depth buffer.
    /// </summary>
    DepthBuffer = 1 << 2,

    /// <summary>
    /// Written as a scan buffer.
    /// </summary>
    ScanBuffer = 1 << 3,

    /// <summary>
    /// Displayed as a TV buffer.
    /// </summary>
    FinalTV = 1u << 31,

    /// <summary>
    /// Sampled and written as a color buffer.
    /// </summary>
    ColorBufferTexture = Texture | ColorBuffer,

    /// <summary>
    /// Sampled and written as a depth buffer.
    /// </summary>
    DepthBufferTexture = Texture | DepthBuffer,

    /// <summary>
    /// Written as a color buffer and displayed as a TV buffer.
    /// </summary>
    ColorBufferFinalTV = ColorBuffer | FinalTV,

    /// <summary>
    /// Sampled and written as a color buffer, displayed as a TV buffer.
    /// </summary>
    ColorBufferTextureFinalTV = Texture | ColorBuffer | FinalTV,
}
