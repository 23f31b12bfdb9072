using System.Collections.Generic;

namespace BfresSharp.Text;

/// <summary>
/// The YAML document for a BFRES animation.
/// </summary>
public sealed class AnimDocument
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    /// <summary>
    /// An empty array stands for an animation with no bind table.
    /// </summary>
    public ushort[] BindIndices { get; set; } = System.Array.Empty<ushort>();

    public List<string> Textures { get; set; } = new();

    public List<MaterialDocument> Materials { get; set; } = new();

    public int Frames { get; set; }
    public bool Loop { get; set; }

    public bool Baked { get; set; }

    /// <summary>
    /// Null means the field was not set, so it is left out of the text and the default applies.
    /// </summary>
    public ushort? OtherFlags { get; set; }

    /// <summary>The padding in a material animation's flags word.</summary>
    public ushort? Pad { get; set; }

    public uint? BakedSize { get; set; }

    /// <summary>
    /// Signed 64-bit values leave room for indices outside the 16-bit range.
    /// </summary>
    public long[]? TextureBinds { get; set; }

    public List<UserDataDocument>? UserData { get; set; }
}
