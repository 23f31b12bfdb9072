using System.Text;
using BymlSharp;
using Tkvsc.Plugins;

namespace MeldaLin.Formats;

/// <summary>
/// The kind of a file or archive entry that can be edited as text, looking through its
/// compression: a BYML document, or UTF-8 text (the entries the BFRES and Vfx3 formats expose).
/// </summary>
public sealed class FileKinds
{
    public const string Byml = "byml", Text = "text";

    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    private readonly Containers _containers;

    public FileKinds(Env env, Containers containers, IReadOnlyList<IArchiveFormat> plugins) => _containers = containers;

    /// <summary>The kind, or null for anything that cannot be edited as text.</summary>
    public string? KindOf(string nameOrPath, byte[] data)
    {
        var plain = _containers.Decompress(data);
        // Binary data has zero bytes (text has none), or byte runs that are no UTF-8.
        if (plain.AsSpan().IndexOf((byte)0) >= 0)
            return plain.AsSpan().StartsWith("BY"u8) || plain.AsSpan().StartsWith("YB"u8) ? Byml : null;
        try
        {
            StrictUtf8.GetString(plain);
            return Text;
        }
        catch (DecoderFallbackException)
        {
            return null;
        }
    }
}

/// <summary>
/// Turns a file or entry into the text the recipe steps edit, and edited text back into the
/// file's own format and compression. The same text gives back the same bytes.
/// </summary>
public sealed class FormatHandlers
{
    private readonly Env _env;
    private readonly Containers _containers;
    private readonly FileKinds _kinds;

    public FormatHandlers(Env env, Containers containers, FileKinds kinds, IReadOnlyList<IArchiveFormat> plugins) =>
        (_env, _containers, _kinds) = (env, containers, kinds);

    /// <summary>A BYML as YAML, its user-data hashes named from the hash-name table; text as it is.</summary>
    public string ReadContent(byte[] data, string nameOrPath)
    {
        var plain = _containers.Decompress(data);
        return _kinds.KindOf(nameOrPath, plain) == FileKinds.Byml
            ? HashNames.Load(_env).Annotate(BymlFile.FromBinary(plain).Root.ToYaml())
            : Encoding.UTF8.GetString(plain);
    }

    public byte[] WriteContent(string kind, byte[] original, string text, string nameOrPath)
    {
        byte[] plain;
        if (kind == FileKinds.Byml)
        {
            // The original gives the version and byte order the document is written in.
            var file = BymlFile.FromBinary(_containers.Decompress(original));
            file.Root = Byml.FromYaml(text);
            plain = file.Write();
        }
        else plain = Encoding.UTF8.GetBytes(text);
        return _containers.CompressLike(plain, original, nameOrPath);
    }
}
