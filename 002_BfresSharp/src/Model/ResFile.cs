using BfresSharp.Container;
using BfresSharp.Model.Animation;
using BfresSharp.Model.Texture;

namespace BfresSharp.Model;

/// <summary>
/// One BFRES — the shared container of models, textures, and animations — with its contents directly editable.
/// </summary>
public sealed class ResFile
{
    /// <summary>The <see cref="Flag"/> bit for external strings.</summary>
    public const byte ExternalStringsFlag = 0x04;

    /// <summary>The format revision.</summary>
    public BfresVersion Version { get; set; }

    public string Name { get; set; } = "";

    /// <summary>
    /// New files default to the Switch platform.
    /// </summary>
    public BfresPlatform Platform { get; set; } = BfresPlatform.Switch;

    /// <summary>The data buffer's required alignment.</summary>
    public byte Alignment { get; set; }

    /// <summary>The alignment of the data buffers within it.</summary>
    public uint DataAlignment { get; set; }

    public byte TargetAddressSize { get; set; }

    /// <summary>The file flags, among them <see cref="ExternalStringsFlag"/>.</summary>
    public ushort Flag { get; set; }

    public byte ExternalFlags { get; set; }

    public byte SavedFlags { get; set; }

    /// <summary>
    /// Defaults to 32 zero bytes.
    /// </summary>
    public byte[] Reserved { get; set; } = new byte[32];

    /// <summary>The kind word of the buffer region.</summary>
    public uint BufferInfoKind { get; set; } = 34;

    /// <summary>The names in the string table, in order.</summary>
    public List<string> StringOrder { get; set; } = new();

    public ResDict<ResModel> Models { get; set; } = new();

    public ResDict<ExternalFile> ExternalFiles { get; set; } = new();

    /// <summary>Known names and their hashes, keyed by name.</summary>
    public ResDict<ulong> ExternalStringHashes { get; set; } = new();

    public ResDict<SkeletalAnim> SkeletalAnims { get; set; } = new();

    public ResDict<MaterialAnim> MaterialAnims { get; set; } = new();

    public ResDict<VisibilityAnim> VisibilityAnims { get; set; } = new();

    public ResDict<ShapeAnim> ShapeAnims { get; set; } = new();

    public ResDict<Texture.Texture> Textures { get; set; } = new();

    /// <summary>
    /// These four dictionaries hold MaterialAnim values like MaterialAnims, but they are kept apart
    /// from it and from each other.
    /// </summary>
    public ResDict<MaterialAnim> ShaderParamAnims { get; set; } = new();

    public ResDict<MaterialAnim> ColorAnims { get; set; } = new();

    public ResDict<MaterialAnim> TexSrtAnims { get; set; } = new();

    public ResDict<MaterialAnim> TexPatternAnims { get; set; } = new();

    public ResDict<VisibilityAnim> MatVisibilityAnims { get; set; } = new();

    /// <returns>Each name in <see cref="ExternalStringHashes"/>, keyed by its hash.</returns>
    public Dictionary<ulong, string> NamesByHash()
    {
        // Sized for one name per entry. If two names share a hash, the later one in stored order
        // replaces the earlier without an error.
        var names = new Dictionary<ulong, string>(ExternalStringHashes.Count);
        foreach (var entry in ExternalStringHashes)
        {
            names[entry.Value] = entry.Key;
        }

        return names;
    }
}
