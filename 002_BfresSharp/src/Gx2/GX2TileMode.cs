namespace BfresSharp.Gx2;

/// <summary>
/// How a surface is interleaved in memory.
/// </summary>
public enum GX2TileMode : uint
{
    /// <summary>
    /// The default mode.
    /// </summary>
    Default = 0,

    /// <summary>
    /// Linear, aligned layout.
    /// </summary>
    LinearAligned = 1,

    /// <summary>
    /// One-dimensional tiling, one slice thick.
    /// </summary>
    Mode1dTiledThin1 = 2,

    /// <summary>
    /// One-dimensional tiling with many slices per tile.
    /// </summary>
    Mode1dTiledThick = 3,

    /// <summary>
    /// Two-dimensional tiling, one slice thick.
    /// </summary>
    Mode2dTiledThin1 = 4,

    /// <summary>
    /// Two-dimensional tiling, two slices thick.
    /// </summary>
    Mode2dTiledThin2 = 5,

    /// <summary>
    /// Two-dimensional tiling, four slices thick.
    /// </summary>
    Mode2dTiledThin4 = 6,

    /// <summary>
    /// Two-dimensional tiling with many slices per tile.
    /// </summary>
    Mode2dTiledThick = 7,

    /// <summary>
    /// Two-dimensional two-bank tiling, one slice thick.
    /// </summary>
    Mode2bTiledThin1 = 8,

    /// <summary>
    /// Two-bank tiling, two slices thick.
    /// </summary>
    Mode2bTiledThin2 = 9,

    /// <summary>
    /// Two-bank tiling, four slices thick.
    /// </summary>
    Mode2bTiledThin4 = 10,

    /// <summary>
    /// Two-bank tiling with many slices per tile.
    /// </summary>
    Mode2bTiledThick = 11,

    /// <summary>
    /// Three-dimensional tiling, one slice thick.
    /// </summary>
    Mode3dTiledThin1 = 12,

    /// <summary>
    /// Three-dimensional tiling with many slices per tile.
    /// </summary>
    Mode3dTiledThick = 13,

    /// <summary>
    /// Three-dimensional two-bank tiling, one slice thick.
    /// </summary>
    Mode3bTiledThin1 = 14,

    /// <summary>
    /// Three-dimensional two-bank tiling with many slices per tile.
    /// </summary>
    Mode3bTiledThick = 15,

    /// <summary>
    /// Special linear tiling.
    /// </summary>
    LinearSpecial = 16,
}
