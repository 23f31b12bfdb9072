/*
 * Maps a BFRES binary onto a flat list of named virtual files and back again. Read parses the
 * bytes, builds the entry list through Entries, and returns each entry's name and data. Write
 * reparses the original bytes and rebuilds the same entries, whose callbacks close over that
 * parsed file. It then compares the incoming files with those entries by name: a missing name
 * calls the entry's Remove, different bytes call its Replace, and an unknown name goes to Add. The
 * file is re-serialized only if one of those paths ran; otherwise the original array comes back
 * unchanged.
 */
using System.Linq;
using System.Text;
using BfresSharp;
using BfresSharp.Model;
using Tkvsc.Plugins;

namespace MeldaLin.Formats;

/// <summary>
/// Exposes a BFRES (.bfres) file's editable resources and embedded files as virtual archive
/// entries.
///
/// Material animations and materials are edited as YAML, embedded files as raw bytes.
/// Other model content (shapes, skeleton, textures, other animations)
/// is read-only and surfaced as text summaries.
/// </summary>
public sealed class BfresArchiveFormat(Func<IReadOnlyDictionary<ulong, string>>? shaderNames = null) : IArchiveFormat
{
    private readonly Func<IReadOnlyDictionary<ulong, string>>? _shaderNames = shaderNames;

    /// <summary>
    /// The callback runs again on every access, so Write can query it once for the entry list and
    /// once more per added file; with no callback the names are null.
    /// </summary>
    private IReadOnlyDictionary<ulong, string>? Names => _shaderNames?.Invoke();

    private const string ExternalFolder = "ExternalFiles";

    private const string ModelsFolder = "Models";

    /// <summary>
    /// Each folder pairs a path prefix, a file extension and an accessor for the matching
    /// dictionary; Entries uses them to list animations and Add uses them to route a new file by
    /// its first path segment.
    /// </summary>
    private static readonly MaterialAnimFolder[] MaterialFolders =
    [
        new("MaterialAnims", "fmaa", file => file.MaterialAnims),
        new("ShaderParamAnims", "fshu", file => file.ShaderParamAnims),
        new("ColorAnims", "fcla", file => file.ColorAnims),
        new("TexSrtAnims", "ftsh", file => file.TexSrtAnims),
        new("TexPatternAnims", "ftxp", file => file.TexPatternAnims),
    ];

    /// <summary>
    /// Only the four-byte magic at the start is checked; the rest of the data is not validated
    /// here.
    /// </summary>
    public bool Matches(ReadOnlySpan<byte> data) => data.StartsWith("FRES"u8);

    public IReadOnlyList<ArchiveFile> Read(byte[] data, string logicalPath)
    {
        var list = new List<ArchiveFile>();
        var file = BfresFile.Read(data);
        // Only name and bytes are exposed; the edit callbacks on each entry are dropped because
        // Read never writes back.
        list.AddRange(Entries(file, Names).Select(entry => new ArchiveFile(entry.Name, entry.Data)));
        return list;
    }

    public byte[] Write(IReadOnlyList<ArchiveFile> files, byte[] original, string logicalPath)
    {
        var file = BfresFile.Read(original);
        // ToDictionary throws if two incoming files share a name, so duplicates are rejected
        // before any change is made.
        var incoming = files.ToDictionary(f => f.Name, f => f.Data, StringComparer.Ordinal);
        // Entries are built from the freshly parsed file, so every Replace or Remove callback
        // edits this object, which is the one serialized at the end.
        var before = Entries(file, Names).ToDictionary(e => e.Name, StringComparer.Ordinal);
        var changed = false;
        foreach (var entry in before.Values)
        {
            // A name that is no longer present means a deletion; entries with a null Remove, such
            // as materials and summaries, throw instead.
            if (!incoming.TryGetValue(entry.Name, out var data))
            {
                (entry.Remove ?? throw ReadOnly(entry.Name, "removed"))();
                changed = true;
            }
            else if (!data.AsSpan().SequenceEqual(entry.Data))
            {
                (entry.Replace ?? throw ReadOnly(entry.Name, "changed"))(data);
                changed = true;
            }
        }
        // Any name that was not among the existing entries is treated as a new file.
        foreach (var (name, data) in incoming.Where(pair => !before.ContainsKey(pair.Key)))
        {
            Add(file, name, data, Names);
            changed = true;
        }
        // Returning the original array avoids a re-serialization that might not be byte-identical
        // when nothing was edited.
        return changed ? BfresFile.Write(file) : original;
    }

    /// <summary>
    /// A single message covers removal, change and addition of entries that have no matching
    /// callback.
    /// </summary>
    private static InvalidOperationException ReadOnly(string name, string verb) => new(
        $"{name} cannot be {verb}: only material animations and embedded files in a BFRES can be edited.");

    private sealed record MaterialAnimFolder(
        string Folder,
        string Extension,
        Func<ResFile, ResDict<BfresSharp.Model.Animation.MaterialAnim>> Dict);

    /// <summary>
    /// All virtual entries: the file's material animations, embedded files, materials
    /// and read-only summaries
    /// </summary>
    private static IEnumerable<Entry> Entries(
        ResFile file,
        IReadOnlyDictionary<ulong, string>? names)
    {
        // Enumerate over a snapshot so Replace/Remove can mutate the dictionary mid-walk.
        foreach (var folder in MaterialFolders)
        {
            var dict = folder.Dict(file);
            foreach (var key in dict.Keys.ToList())
            {
                yield return new Entry(
                    $"{folder.Folder}/{key}.{folder.Extension}",
                    Encoding.UTF8.GetBytes(BfresSharp.Text.MaterialAnimYaml.ToYaml(dict[key], names)),
                    text =>
                    {
                        // The current animation is passed to FromYaml together with the edited
                        // text, and the result replaces it under the same key.
                        dict[key] = BfresSharp.Text.MaterialAnimYaml.FromYaml(Encoding.UTF8.GetString(text), dict[key], names);
                    },
                    () => dict.Remove(key));
            }
        }

        // Embedded files are editable as raw bytes.
        foreach (var key in file.ExternalFiles.Keys.ToList())
        {
            var external = file.ExternalFiles[key];
            // Replace assigns the new bytes to whichever entry holds the key at call time, not to
            // the object captured for reading.
            yield return new Entry(
                $"{ExternalFolder}/{key}",
                external.Data.ToArray(),
                bytes => file.ExternalFiles[key].Data = bytes,
                () => file.ExternalFiles.Remove(key));
        }

        // Models: each material editable as yaml, shapes and skeleton as read-only summaries
        bool bigEndian = file.Platform == BfresSharp.Container.BfresPlatform.WiiU;
        foreach (var modelName in file.Models.Keys.ToList())
        {
            var model = file.Models[modelName];
            var root = $"{ModelsFolder}/{modelName}";
            foreach (var material in model.Materials.Keys.ToList())
            {
                // Each material gets its own YAML text, but Replace applies it to the whole model
                // through Apply; Remove is null, so deleting a material throws.
                yield return new Entry(
                    $"{root}/Materials/{material}.fmat",
                    Encoding.UTF8.GetBytes(BfresSharp.Text.ModelParamsYaml.ToYaml(model, names, bigEndian, material)),
                    text => BfresSharp.Text.ModelParamsYaml.Apply(model, Encoding.UTF8.GetString(text), names, bigEndian), null);
            }
            foreach (var (shapeName, shape) in model.Shapes)
            {
                // An index past the material count gives "?" instead of throwing.
                string mat = shape.MaterialIndex < model.Materials.Count
                    ? model.Materials.Keys.ElementAt(shape.MaterialIndex) : "?";
                yield return Summary($"{root}/Shapes", shapeName, "fshp", "Shape",
                    $"Material: {mat}\nMeshes: {shape.Meshes.Count}\nSkinBoneCount: {shape.VertexSkinCount}");
            }
            // The skeleton summary lists one bone per line; for bones A and B the details are
            // "Bones: 2\n- A\n- B\n".
            yield return Summary($"{root}/Skeleton", "Bones", "fskl", "Skeleton",
                $"Bones: {model.Skeleton.Bones.Count}\n" + string.Concat(model.Skeleton.Bones.Keys.Select(bone => "- " + bone + "\n")));
        }
        foreach (var entry in Summaries(file))
        {
            yield return entry;
        }
    }

    /// <summary>
    /// Adds a new member of the corresponding dict.
    /// </summary>
    private static void Add(ResFile file, string name, byte[] data, IReadOnlyDictionary<ulong, string>? names)
    {
        // Splitting into at most two parts keeps nested paths whole, so "ExternalFiles/a/b.bin"
        // gets the key "a/b.bin".
        var parts = name.Split('/', 2);
        if (parts.Length == 2 && parts[0] == ExternalFolder)
        {
            file.ExternalFiles.Add(parts[1], new ExternalFile { Data = data });
            return;
        }
        // When there is no slash the folder is null, and the check below short-circuits before it
        // reads parts[1].
        var folder = parts.Length == 2 ? MaterialFolders.FirstOrDefault(f => f.Folder == parts[0]) : null;
        var extension = folder == null ? "" : "." + folder.Extension;
        if (folder == null || !parts[1].EndsWith(extension, StringComparison.Ordinal))
        {
            throw ReadOnly(name, "added");
        }
        // For "ColorAnims/Foo.fcla" the folder is ColorAnims, the extension is ".fcla" and the key
        // is "Foo"; any other folder, such as Models or Textures, throws.
        var material = parts[1][..^extension.Length];
        // A null base means the animation is built from the YAML alone, and its name is then set
        // from the path.
        var anim = BfresSharp.Text.MaterialAnimYaml.FromYaml(Encoding.UTF8.GetString(data), null, names);
        anim.Name = material;
        folder.Dict(file).Add(material, anim);
    }

    /// <summary>
    /// Read-only one-file summaries of skeletal, visibility, material visibility and shape
    /// animations and of textures.
    /// </summary>
    private static IEnumerable<Entry> Summaries(ResFile file)
    {
        foreach (var (name, anim) in file.SkeletalAnims)
        {
            yield return Summary("SkeletalAnims", name, "fska", "Skeletal animation",
                $"FrameCount: {anim.FrameCount}\nBoneAnims: {anim.BoneAnims.Count}\nLoop: {anim.Loop.ToString().ToLowerInvariant()}");
        }
        foreach (var (name, anim) in file.VisibilityAnims)
        {
            yield return Summary("VisibilityAnims", name, "fvis", "Visibility animation", $"FrameCount: {anim.FrameCount}\nCurves: {anim.Curves.Count}");
        }
        foreach (var (name, anim) in file.MatVisibilityAnims)
        {
            yield return Summary("MatVisibilityAnims", name, "fvis", "Material visibility animation", $"FrameCount: {anim.FrameCount}\nCurves: {anim.Curves.Count}");
        }
        foreach (var (name, _) in file.ShapeAnims)
        {
            yield return Summary("ShapeAnims", name, "fsha", "Shape animation", "");
        }
        foreach (var (name, _) in file.Textures)
        {
            yield return Summary("Textures", name, "ftex", "Texture", "");
        }
    }

    /// <summary>
    /// With empty details, TrimEnd removes the trailing newline and one is added back, so a texture
    /// T gives a header line followed by "Name: T" and a final newline.
    /// </summary>
    private static Entry Summary(string folder, string key, string extension, string what, string details) =>
        new(
            $"{folder}/{key}.{extension}",
            Encoding.UTF8.GetBytes($"# {what} \"{key}\" (read-only summary).\nName: {key}\n{details}".TrimEnd() + "\n"),
            null,
            null);

    /// <summary>
    /// A null Replace or Remove marks the entry as read-only for that operation, and Write throws
    /// if an edit needs it.
    /// </summary>
    private sealed record Entry(string Name, byte[] Data, Action<byte[]>? Replace = null, Action? Remove = null);
}
