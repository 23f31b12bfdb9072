using BfresSharp.Model.Geometry;
using BfresSharp.Model.Skeleton;

namespace BfresSharp.Model;

/// <summary>
/// One renderable model — skeleton, vertex buffers and the shapes built from them, and their materials.
/// </summary>
public sealed class ResModel
{
    public string Name { get; set; } = "";

    public string Path { get; set; } = "";

    public uint Flags { get; set; }

    /// <summary>
    /// The type is qualified because inside BfresSharp.Model the bare name Skeleton resolves to the
    /// namespace, not the type; Material.Material below is qualified for the same reason.
    /// </summary>
    public Skeleton.Skeleton Skeleton { get; set; } = new();

    public List<VertexBuffer> VertexBuffers { get; set; } = new();

    public ResDict<Shape> Shapes { get; set; } = new();

    public ResDict<Material.Material> Materials { get; set; } = new();

    public ResDict<UserData> UserData { get; set; } = new();

    /// <summary>The declared vertex total across the shapes.</summary>
    public uint TotalVertexCount { get; set; }
}
