using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MeldaLin.Formats;
using YamlDotNet.Serialization;

namespace MeldaLin;

/// <summary>
/// Mods as recipes: a small text file that says which game files to change and how. No code,
/// so a recipe cannot hurt the game, and it can name variables, which is what makes "make every
/// texture 20 x as bright" one line.
/// Everything reads the game's own RomFS, so a recipe keeps working when the next update lands.
/// The path and the text are passed through as the UI gave them; turning the result into a
/// mod folder and a zip is the UI's job, the way it is for every other command.
/// </summary>
public static partial class RecipeCommands
{
    private const string OutputFolder = "romfs";

    public static void Register(Dictionary<string, CommandHandler> commands)
    {
        commands["recipe-info"] = Info;
        commands["apply-recipe"] = c => Run(c, false);
        commands["preview-recipe"] = c => Run(c, true);
    }

    // ----- The recipe file, in YAML, normalised to one shape so the rest does not care.

    private static readonly IDeserializer Yaml = new DeserializerBuilder().Build();

    private sealed record Recipe(Dictionary<string, string> Variables, List<Edit> Edits);
    private sealed record Edit(string File, string? Pattern, List<string> Steps);

    private static string Scalar(object? value) =>
        value is IFormattable number ? number.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";
    private static List<string> StepList(object? value) =>
        value is List<object> many ? [.. many.Select(Scalar)] : [Scalar(value)];
    private static bool IsStep(string text) => Regex.IsMatch(text, @"^(tint|replace|copy|delete)(\s|$)");
    private sealed record TextOp(Func<string, string>? Text, Func<byte[], byte[]>? Pixels, string Name) : Op;
    private sealed record CopyOp(string From) : Op;
    private sealed record DeleteOp : Op;
    private abstract record Op;

    /// <summary>
    /// A recipe may spread its changes over pieces, named under <c>include</c> and loaded in
    /// the order given; a piece that includes itself, directly or not, is an error.
    /// </summary>
    private static Recipe Load(string path, HashSet<string>? loading = null)
    {
        // Full paths make the cycle check see the same file as the same, however it was reached.
        path = Path.GetFullPath(path);
        loading ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Adding the full path to the set of files being loaded is what finds a cycle; it is
        // removed again after loading, so the same piece included twice by siblings is allowed.
        if (!loading.Add(path))
            throw new InvalidDataException($"{Path.GetFileName(path)} includes itself (directly or through another recipe)");
        object? root;
        try { root = Yaml.Deserialize<object>(File.ReadAllText(path)); }
        catch (YamlDotNet.Core.YamlException ex)
        {
            // The player has to see which file, which line, and what was wrong, in that order.
            throw new InvalidDataException($"{Path.GetFileName(path)}, line {ex.Start.Line}: {ex.InnerException?.Message ?? ex.Message}");
        }
        if (root is not Dictionary<object, object?> map)
            throw new InvalidDataException($"{Path.GetFileName(path)}: a recipe is a map of variables and files");

        var variables = new Dictionary<string, string>(StringComparer.Ordinal);
        var scalars = new Dictionary<string, string>(StringComparer.Ordinal);
        var edits = new List<Edit>();
        foreach (var (key, value) in map)
        {
            var name = Scalar(key);
            if (name == "include")
            {
                // The pieces are paths relative to the including recipe's folder.
                foreach (var piece in StepList(value))
                {
                    var piecePath = Path.Combine(Path.GetDirectoryName(path)!, piece);
                    if (!File.Exists(piecePath)) throw new FileNotFoundException($"{Path.GetFileName(path)} includes {piece}, which does not exist");
                    var loaded = Load(piecePath, loading);
                    // A piece's variables and edits become the including recipe's own.
                    foreach (var (k, v) in loaded.Variables) variables[k] = v;
                    edits.AddRange(loaded.Edits);
                }
                continue;
            }
            if (value is Dictionary<object, object?> block)
            {
                // The copy step goes first whatever order the map lists it in, since Validate only
                // accepts copy as the first step of a whole-file edit.
                if (block.TryGetValue("copy", out var copy))
                    edits.Add(new Edit(name, null, ["copy " + Scalar(copy)]));
                foreach (var (k, v) in block)
                    if (Scalar(k) != "copy") edits.Add(new Edit(name, Scalar(k), StepList(v)));
            }
            else if (value is List<object>)
                edits.Add(new Edit(name, null, StepList(value)));
            // A bare step at a file's top level ("replace LOCKED -> ------") is that file's one
            // change, not a variable.
            else if (IsStep(Scalar(value)))
                edits.Add(new Edit(name, null, [Scalar(value)]));
            else scalars[name] = Scalar(value);
        }
        loading.Remove(path);
        // A variable wins over anything a piece might have said: the recipe sets it.
        foreach (var (k, v) in scalars) variables[k] = v;
        // A recipe made only of variables is rejected, and so is one whose pieces add no edits;
        // a piece (one loaded while its recipe still is) may hold only shared variables.
        if (edits.Count == 0 && loading.Count == 0)
            throw new InvalidDataException($"{Path.GetFileName(path)}: the recipe has no files to change");
        return new Recipe(variables, edits);
    }

    [GeneratedRegex(@"\$\{([^}]*)\}|\$(\w+)")]
    private static partial Regex Placeholder();

    /// <summary>
    /// Replaces <c>${name}</c> and <c>$name</c> with the variable's value. A placeholder that is
    /// only digits is left exactly as written.
    /// </summary>
    private static string Substitute(string text, Dictionary<string, string> variables) =>
        Placeholder().Replace(text, match =>
        {
            var expression = match.Groups[1].Success ? match.Groups[1].Value.Trim() : match.Groups[2].Value;
            // Digits are not a variable name (a regex group reference, say), so they stay.
            if (expression.All(char.IsDigit)) return match.Value;
            if (!variables.TryGetValue(expression, out var inline))
                throw new ArgumentException($"The recipe uses ${expression} but has no such variable");
            return inline;
        });

    /// <summary>`*` matches within one path part and `**` across them, the usual way.</summary>
    private static Regex Glob(string pattern)
    {
        var builder = new StringBuilder("^");
        for (var i = 0; i < pattern.Length; i++)
            if (pattern[i] == '*' && i + 1 < pattern.Length && pattern[i + 1] == '*') { builder.Append(".*"); i++; }
            else if (pattern[i] == '*') builder.Append("[^/]*");
            else if (pattern[i] == '?') builder.Append("[^/]");
            else builder.Append(Regex.Escape(pattern[i].ToString()));
        // Anchored at both ends, a pattern has to match a whole entry name, not part of one.
        return new Regex(builder.Append('$').ToString(), RegexOptions.CultureInvariant);
    }

    /// <summary>name=value pairs after the path: `tkvsc apply-recipe Mod.recipe.yaml BrightnessBoost=256`.</summary>
    private static Dictionary<string, string> WithOverrides(Recipe recipe, IEnumerable<string> overrides)
    {
        var variables = new Dictionary<string, string>(recipe.Variables, StringComparer.Ordinal);
        foreach (var pair in overrides)
        {
            var split = pair.IndexOf('=');
            // A missing "=" or an empty name (split of 0) is rejected; an empty value after "=" is
            // allowed.
            if (split <= 0) throw new ArgumentException($"\"{pair}\" is not name=value");
            var name = pair[..split];
            // Only variables the recipe already has can be set, so a typo fails with the list of
            // real names instead of being ignored.
            if (!variables.ContainsKey(name))
                throw new ArgumentException($"The recipe has no variable \"{name}\"; it has: {string.Join(", ", variables.Keys)}");
            variables[name] = pair[(split + 1)..];
        }
        return variables;
    }

    /// <summary>
    /// The recipe's name and variables, for a menu that wants to show what it does and what
    /// it lets the player change. No game files are read.
    /// </summary>
    private static JsonNode Info(CommandContext c)
    {
        var recipe = Load(c.Arg(0));
        var variables = new JsonObject();
        foreach (var (name, value) in recipe.Variables) variables[name] = value;
        return new JsonObject
        {
            ["name"] = Path.GetFileName(c.Arg(0)).Replace(".recipe.yaml", "").Replace(".recipe.yml", ""),
            ["variables"] = variables,
        };
    }

    /// <param name="c">Arg(0) is the recipe file; the rest are name=value overrides.</param>
    private static JsonNode Run(CommandContext c, bool preview)
    {
        var recipePath = Path.GetFullPath(c.Arg(0));
        var recipe = Load(recipePath);
        var variables = WithOverrides(recipe, c.Args.Skip(1));
        if (c.Romfs.Length == 0)
            throw new InvalidOperationException("Set the game's RomFS folder first: recipes read the game's own files from it.");

        // A preview writes to its own fresh temporary folder, which the finally block below
        // removes whatever happens.
        var outputRoot = preview
            ? Path.Combine(Path.GetTempPath(), "tkvsc-recipe-" + Guid.NewGuid().ToString("N")[..8])
            : Path.Combine(Path.GetDirectoryName(recipePath)!, OutputFolder);
        // The check runs before anything is written, and covers the output being inside the RomFS
        // as well as holding it.
        if (Overlaps(c.Romfs, outputRoot))
            throw new InvalidOperationException($"The recipe's output folder ({outputRoot}) is the game's RomFS or inside it (or holds it). Move the recipe somewhere else; recipes never write to the game's files.");

        try
        {
            return Execute(c, recipe, variables, outputRoot, preview);
        }
        finally
        {
            if (preview && Directory.Exists(outputRoot)) Directory.Delete(outputRoot, true);
        }
    }

    /// <summary>Trailing separators cut away, since `GetFullPath` keeps them on a request ending in one.</summary>
    private static string Full(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>Whether either folder is the same as, inside, or holding the other: a recipe must never write where the game's files are, not even indirectly.</summary>
    private static bool Overlaps(string a, string b)
    {
        var full = Full(a);
        var other = Full(b);
        // The separator is added before the prefix test, so a folder "romfs2" is not taken to be
        // inside "romfs".
        return full.StartsWith(other + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || other.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || string.Equals(full, other, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A path under <paramref name="root"/>; a relative path that leaves it (with .. or by being a full path) is rejected.</summary>
    private static string Inside(string root, string relative)
    {
        var full = Full(root);
        var path = Path.GetFullPath(Path.Combine(full, relative));
        // A rooted relative path is rejected even if it points inside the root, and so is one that
        // resolves to the root itself.
        if (Path.IsPathRooted(relative) || !path.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"\"{relative}\" is not a path inside the RomFS; recipes cannot use .. or a full path");
        return path;
    }

    /// <summary>
    /// The recipe is applied into <paramref name="outputRoot"/>, which is what makes the whole
    /// feature additive: each changed file is first copied there (from the output if an earlier
    /// step already changed it, otherwise from the game), and everything works on that copy. A
    /// recipe can therefore sit in a zip of many, stack on mods already installed, and an update
    /// of the game changes exactly the files this recipe names, nothing else.
    /// </summary>
    private static JsonNode Execute(CommandContext c, Recipe recipe, Dictionary<string, string> variables, string outputRoot, bool preview)
    {
        var kinds = new FileKinds(c.Env, c.Containers, c.Plugins);
        var handlers = new FormatHandlers(c.Env, c.Containers, kinds, c.Plugins);
        var archives = new Archives(c.Containers);
        Op ParseStep(string step) => Step(step, variables);
        var plans = new List<(Edit Edit, List<Op> Ops)>();
        foreach (var edit in recipe.Edits)
        {
            var ops = edit.Steps.Select(ParseStep).ToList();
            Validate(edit, ops);
            plans.Add((edit, ops));
        }
        var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var changedFiles = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Per edit, what it matched and changed; `warnings` are the things it did not do, so a
        // pattern that matches nothing is a fact the player can see rather than a thing that sounds done.
        var warnings = new JsonArray();
        var summary = new JsonArray();
        var fileDetails = new Dictionary<string, JsonArray>(StringComparer.OrdinalIgnoreCase);
        using var fitToStorage = Vfx3Text.FitToStorage();
        foreach (var (edit, plannedOps) in plans)
        {
            var ops = plannedOps;
            // Paths are compared with forward slashes and no leading slash, so "\Foo\Bar" and
            // "/Foo/Bar" name the same file in every table.
            var relative = edit.File.Replace('\\', '/').TrimStart('/');
            var output = Inside(outputRoot, relative);
            var fileDetail = fileDetails.TryGetValue(relative, out var existing)
                ? existing
                : fileDetails[relative] = new JsonArray();

            // A whole-file delete never copies from the game first: it only removes what an
            // earlier edit wrote to the output, and counts as done when the file exists in either
            // place.
            if (edit.Pattern is null && ops[0] is DeleteOp)
            {
                // This is measured before the delete below, so "deleted" means there was something
                // to delete, in the output or the game.
                var deleted = File.Exists(output) || File.Exists(Inside(c.Romfs, relative));
                if (File.Exists(output)) File.Delete(output);
                // Forgetting the output path means a later edit of the same file copies it fresh
                // from the game rather than assuming the deleted copy is still there.
                written.Remove(output);
                if (!deleted) warnings.Add($"{relative}: there is no such file to delete");
                // Reading the count without adding makes sure a deleted file still gets a line in
                // the file summary, with a count of zero.
                changedFiles[relative] = changedFiles.GetValueOrDefault(relative);
                summary.Add(Summary(relative, null, deleted ? 1 : 0, deleted ? 1 : 0));
                continue;
            }

            // A copy starts the file from another one: from the output if an earlier edit of
            // this run already wrote it there, otherwise from the game.
            if (ops[0] is CopyOp source)
            {
                var from = source.From.Replace('\\', '/').TrimStart('/');
                var sourcePath = Inside(outputRoot, from);
                var fromGame = Inside(c.Romfs, from);
                // A file an earlier edit of this run wrote to the output is copied from there, so
                // changes stack; otherwise the game's file is used, even where an earlier run left
                // its edited copy in the lasting output folder.
                var input = written.Contains(sourcePath) ? sourcePath : fromGame;
                if (!File.Exists(input))
                    throw new FileNotFoundException($"{from} (copied to {relative}) is not in the RomFS ({c.Romfs})");
                Directory.CreateDirectory(Path.GetDirectoryName(output)!);
                File.Copy(input, output, true);
                written.Add(output);
                // A copy counts as one change to the file, whatever the steps after it add.
                changedFiles[relative] = changedFiles.GetValueOrDefault(relative) + 1;
                summary.Add(Summary(relative, null, 1, 1));
                fileDetail.Add(new JsonObject { ["name"] = "(whole file)", ["lines"] = new JsonArray(new JsonObject { ["from"] = "", ["to"] = $"a copy of {from}" }) });
                // With the copy done, the remaining steps edit the new file like any other, so it
                // goes on to the steps below.
                ops = [.. ops.Skip(1)];
                if (ops.Count == 0) continue;
            }

            var gameFile = Inside(c.Romfs, relative);
            if (!File.Exists(gameFile) && !File.Exists(output))
            {
                // In a real run a missing file stops everything, so no half-made mod comes out of
                // it.
                if (!preview) throw new FileNotFoundException($"{relative} is not in the RomFS ({c.Romfs})");
                // A preview can run without every file, so a missing one is reported, not fatal.
                warnings.Add($"{relative}: is not in the RomFS");
                summary.Add(Summary(relative, edit.Pattern, 0, 0));
                continue;
            }
            // Only the first edit of a file copies it from the game; later edits, and a file an
            // earlier copy step started, keep working on what is already in the output.
            if (written.Add(output))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(output)!);
                File.Copy(gameFile, output, true);
            }

            var matched = 0;
            var changed = 0;
            if (edit.Pattern is not null)
            {
                var glob = Glob(edit.Pattern);
                if (ops[0] is DeleteOp)
                {
                    // Entries are matched first and then deleted, so the list does not change
                    // while it is being walked.
                    var entries = archives.ListArchiveFiles(output, "").Where(n => glob.IsMatch(n)).ToList();
                    matched = entries.Count;
                    foreach (var entry in entries)
                    {
                        archives.DeleteArchiveEntry(output, entry);
                        fileDetail.Add(new JsonObject { ["name"] = entry, ["lines"] = new JsonArray(new JsonObject { ["from"] = "(entry)", ["to"] = "deleted" }) });
                    }
                    changed = entries.Count;
                }
                // A BNTX is entirely binary, so rewriting the whole file as text corrupts it;
                // edit the pixels of the textures that match instead, which is what a tint means.
                else if (archives.ResolveBntx(output, "") is { } texture)
                    changed = EditTextures(c, output, texture.Data, glob, ops, fileDetail, ref matched);
                // Any other archive: each matching entry is read as text, edited and written back.
                else changed = archives.EditEntries(output, (name, data) =>
                {
                    if (!glob.IsMatch(name)) return null;
                    matched++;
                    var kind = kinds.KindOf(name, data);
                    if (kind is null) { warnings.Add($"{relative}: {name} is not a type that can be edited"); return null; }
                    var before = handlers.ReadContent(data, name);
                    var after = Ops(ops, before);
                    // Returning null leaves the entry as it was, so an entry the steps did not
                    // alter is never rewritten.
                    if (after == before) return null;
                    fileDetail.Add(new JsonObject { ["name"] = name, ["lines"] = LineChanges(before, after) });
                    return handlers.WriteContent(kind, data, after, name);
                });
                // The pattern matched nothing inside the archive, which is reported instead of
                // passing silently.
                if (matched == 0) warnings.Add($"{relative}: nothing inside it matched {edit.Pattern}");
            }
            else
            {
                matched = 1;
                var data = File.ReadAllBytes(output);
                var kind = kinds.KindOf(output, data) ?? throw new InvalidOperationException($"{relative} is not a type that can be edited");
                var before = handlers.ReadContent(data, output);
                var after = Ops(ops, before);
                if (after != before)
                {
                    File.WriteAllBytes(output, handlers.WriteContent(kind, data, after, output));
                    changed = 1;
                    fileDetail.Add(new JsonObject { ["name"] = "(whole file)", ["lines"] = LineChanges(before, after) });
                }
            }
            changedFiles[relative] = changedFiles.GetValueOrDefault(relative) + changed;
            summary.Add(Summary(relative, edit.Pattern, matched, changed));
        }

        // What actually changed, file by file: one entry per copied or edited file, so a grader
        // (or a player) can see a recipe's per-file effects, including a BNTX texture.
        var fileSummary = new JsonArray(changedFiles
            .Select(file => (JsonNode)new JsonObject { ["file"] = file.Key, ["changed"] = file.Value }).ToArray());

        var result = new JsonObject { ["output"] = outputRoot, ["files"] = fileSummary, ["edits"] = summary, ["warnings"] = warnings };
        if (preview)
        {
            result["preview"] = true;
            result["details"] = new JsonObject(fileDetails.Select(file => KeyValuePair.Create(file.Key, (JsonNode?)file.Value)));
        }
        return result;
    }

    private static JsonObject Summary(string file, string? pattern, int matched, int changed) =>
        new() { ["file"] = file, ["pattern"] = pattern, ["matched"] = matched, ["changed"] = changed };

    /// <summary>Up to eight changed lines when the line count stayed the same, otherwise just the counts.</summary>
    private static JsonArray LineChanges(string before, string after)
    {
        var beforeLines = before.Split('\n');
        var afterLines = after.Split('\n');
        var changes = new JsonArray();
        // Lines can only be paired one to one when the count did not change; otherwise only the
        // two counts are shown.
        if (beforeLines.Length == afterLines.Length)
        {
            for (var i = 0; i < beforeLines.Length && changes.Count < 8; i++)
                if (beforeLines[i] != afterLines[i])
                    changes.Add(new JsonObject { ["from"] = beforeLines[i].Trim(), ["to"] = afterLines[i].Trim() });
        }
        else changes.Add(new JsonObject { ["from"] = $"{beforeLines.Length} lines", ["to"] = $"{afterLines.Length} lines" });
        return changes;
    }

    /// <summary>
    /// Tints the pixels of every texture in the BNTX whose name matches, and writes the file
    /// back (compressed again if its name says so) when any changed.
    /// </summary>
    private static int EditTextures(CommandContext c, string output, byte[] bntx, Regex glob, List<Op> ops, JsonArray details, ref int matched)
    {
        // A texture can only take tints; a replace has no pixel form, so one in the steps stops
        // the whole file before any texture is written.
        var textOnly = ops.OfType<TextOp>().FirstOrDefault(op => op.Pixels is null);
        if (textOnly is not null)
            throw new InvalidDataException($"'{textOnly.Name}' cannot change a texture ({Path.GetFileName(output)}); textures can be tinted");
        var changed = 0;
        foreach (var name in BntxNames.List(bntx).Where(n => glob.IsMatch(n)))
        {
            matched++;
            string? before = null;
            string? afterColour = null;
            var edited = Textures.EditBntxPixels(bntx, name, rgba =>
            {
                before = MeanColour(rgba);
                foreach (var op in ops)
                    if (op is TextOp { Pixels: { } pixels }) rgba = pixels(rgba);
                afterColour = MeanColour(rgba);
                return rgba;
            });
            // A null result is taken to mean the texture was not changed, so it is not counted and
            // the BNTX is not rewritten for it.
            if (edited is null) continue;
            // Each edited texture feeds the next, so several matching textures end up in the same
            // bytes.
            bntx = edited;
            changed++;
            details.Add(new JsonObject { ["name"] = name, ["lines"] = new JsonArray(new JsonObject { ["from"] = "average colour " + before, ["to"] = "average colour " + afterColour }) });
        }
        if (changed > 0)
        {
            // The file is written compressed again when its name says so, since the copy was taken
            // from a compressed game file.
            if (c.Env.IsCompressedName(output)) bntx = c.Containers.Compress(bntx, output, true, false);
            File.WriteAllBytes(output, bntx);
        }
        return changed;
    }

    /// <summary>The average colour of the pixels that are not fully transparent, as #RRGGBB.</summary>
    private static string MeanColour(byte[] rgba)
    {
        long red = 0, green = 0, blue = 0, count = 0;
        for (var i = 0; i + 3 < rgba.Length; i += 4)
        {
            // Fully transparent pixels are left out so the invisible parts of a texture do not
            // pull the average towards their hidden colour.
            if (rgba[i + 3] == 0) continue;
            red += rgba[i];
            green += rgba[i + 1];
            blue += rgba[i + 2];
            count++;
        }
        // A texture with no visible pixels reports #000000 rather than dividing by zero.
        return count == 0 ? "#000000" : $"#{red / count:X2}{green / count:X2}{blue / count:X2}";
    }

    // ----- The operations.

    /// <summary>
    /// Each operation is a regex over the file's text. Most are just the text; only a tint knows
    /// pixels too, because the same recipe may have to recolour a BNTX, which is a pixel
    /// container and cannot be rewritten as text.
    /// </summary>
    private static Op Step(string step, Dictionary<string, string> variables)
    {
        step = step.Trim();
        var space = step.IndexOf(' ');
        var name = space < 0 ? step : step[..space];
        var rest = space < 0 ? "" : step[(space + 1)..].Trim();
        switch (name)
        {
            case "tint":
                // " only " is looked for with its spaces, and the colour part ends there; 6 below
                // is the length of " only ", so the regex starts right after it.
                var only = rest.IndexOf(" only ", StringComparison.Ordinal);
                var expressionText = only < 0 ? rest : rest[..only];
                var expression = Substitute(expressionText, variables).Trim();
                var times = 1.0;
                // The multiplier has to be written last, as "x 20" or "x20" after the colour;
                // "tint #FF8000 x 1.5" gives the colour #FF8000 and times 1.5. The match is lazy
                // so the colour keeps everything up to the last x.
                var multiplier = Regex.Match(expression, @"^(.*?)\s+x\s*([\d.]+)$");
                if (multiplier.Success)
                {
                    expression = multiplier.Groups[1].Value.Trim();
                    times = double.Parse(multiplier.Groups[2].Value, CultureInfo.InvariantCulture);
                }
                return new TextOp(
                    Tint.Make(expression, only < 0 ? null : Substitute(rest[(only + 6)..], variables).Trim(), times),
                    Tint.Pixels(expression, times),
                    "tint");
            case "replace":
                var with = rest.IndexOf(" -> ", StringComparison.Ordinal);
                if (with < 0) throw new InvalidDataException($"\"{step}\" needs ' -> ': replace FIND -> WITH");
                // Multiline lets ^ and $ in a recipe's pattern mean the start and end of each line
                // of the file, not of the whole text.
                var find = new Regex(Substitute(rest[..with], variables), RegexOptions.Multiline | RegexOptions.CultureInvariant);
                // A literal \n in the recipe becomes a real line break here, after substitution,
                // so a variable can carry one too.
                var replacement = Substitute(rest[(with + 4)..], variables).Replace("\\n", "\n");
                return new TextOp(t => find.Replace(t, replacement), null, "replace");
            case "copy":
                // The file starts as a copy of another one; the steps after it edit that copy.
                if (rest.Length == 0) throw new InvalidDataException("\"copy\" needs a file: copy Some/File.ext");
                return new CopyOp(Substitute(rest, variables).Trim().Trim('"', '\''));
            case "delete":
                // A whole file can go, or with a pattern the matching entries of an archive.
                if (rest.Length > 0) throw new InvalidDataException($"\"{step}\": delete takes no arguments");
                return new DeleteOp();
            default:
                throw new InvalidDataException($"Unknown step \"{step}\"; the steps are 'tint COLOR [x TIMES] [only REGEX]', 'replace FIND -> WITH', 'copy FILE' and 'delete'");
        }
    }

    /// <summary>
    /// A whole file or archive entry changes once when it has to: the ordered steps pass their
    /// text along together, so a recipe with several steps neither rewrites a big file once per
    /// step nor writes first and then changes its mind.
    /// </summary>
    private static string Ops(List<Op> ops, string text)
    {
        foreach (var op in ops)
            if (op is TextOp t && t.Text is not null) text = t.Text(text);
        return text;
    }

    private static void Validate(Edit edit, List<Op> ops)
    {
        for (var i = 0; i < ops.Count; i++)
            if (ops[i] is CopyOp)
            {
                // Copy replaces the whole file, so it makes no sense for entries inside an archive
                // or after another step.
                if (edit.Pattern is not null || i > 0)
                    throw new InvalidDataException($"{edit.File}: 'copy' is a step for a whole file and has to come first");
            }
            else if (ops[i] is DeleteOp && ops.Count > 1)
                throw new InvalidDataException($"{edit.File}: 'delete' cannot be combined with other steps");
    }

    /// <summary>
    /// A tint recolours to one colour while keeping each value's brightness: the largest of its
    /// red, green and blue, times an optional multiplier, scales the target colour. Alpha is
    /// never touched, so transparency is preserved.
    /// </summary>
    internal static partial class Tint
    {
        /// <summary>
        /// A bracketed vector of three numbers, or four; the fourth (alpha) is left untouched.
        /// </summary>
        [GeneratedRegex(@"\[\s*(-?[\d.eE+-]+)\s*,\s*(-?[\d.eE+-]+)\s*,\s*(-?[\d.eE+-]+)\s*(?:,\s*(-?[\d.eE+-]+)\s*)?\]")]
        private static partial Regex Vector();
        // An emitter's colour channel: ParticleColor0/1 or GlobalColor0/1, each with its
        // ParticleColor or Color block. Every vector under it takes the same tint.
        [GeneratedRegex(@"^\s*(?:ParticleColor|GlobalColor)[01]/(?:ParticleColor|Color):")]
        private static partial Regex EmitterChannel();
        // Material parameters in BFRES/BFMAT YAML whose name says colour, emission or albedo;
        // their RGB is tinted and the alpha stays as it was.
        [GeneratedRegex(@"name:\s*([^,}]*(?:colou?r|emission|albedo)[^,}]*),\s*(?:type:\s*Float[34]\b|values:)", RegexOptions.IgnoreCase)]
        private static partial Regex MaterialColor();
        // Any other mapping key ends a channel section, so the particle instructions under a
        // light don't come along just because the light itself is tinted.
        [GeneratedRegex(@"^\s*[\w/]+/\w+:|^\s*\w+:\s*$")]
        private static partial Regex OtherKey();

        private static double[] Target(string color)
        {
            var digits = color.Trim().Trim('"', '\'').TrimStart('#');
            // Eight digits are accepted, but only the first three pairs are read, so an alpha in
            // the colour is ignored.
            if (digits.Length is not (6 or 8) || !digits.All(Uri.IsHexDigit))
                throw new ArgumentException($"Colour \"{color}\" is not #RRGGBB");
            // Each channel becomes 0 to 1, so "FF8000" gives [1, 0.502, 0].
            return [.. Enumerable.Range(0, 3).Select(i => Convert.ToInt32(digits.Substring(i * 2, 2), 16) / 255.0)];
        }

        /// <summary>
        /// Each pixel becomes the target colour scaled by its own brightest channel times
        /// <paramref name="times"/>, clamped to a byte. Alpha is never touched.
        /// </summary>
        public static Func<byte[], byte[]> Pixels(string color, double times = 1)
        {
            var target = Target(color);
            return rgba =>
            {
                for (var i = 0; i + 3 < rgba.Length; i += 4)
                {
                    // Brightness is the pixel's largest channel, not an average, so a saturated
                    // red (255,0,0) tinted #00FF00 becomes full green (0,255,0) rather than a
                    // third of it. With times 2, a channel at 128 gives 2*128/255 ≈ 1.004, and the
                    // result is clamped to 255.
                    var brightness = times * Math.Max(rgba[i], Math.Max(rgba[i + 1], rgba[i + 2])) / 255.0;
                    // The clamp is what keeps a large multiplier from wrapping around in the byte
                    // cast: 20 x a mid-grey would be far above 255 and would otherwise come out as
                    // a dark or random value.
                    for (var c = 0; c < 3; c++) rgba[i + c] = (byte)Math.Clamp((int)Math.Round(target[c] * brightness * 255), 0, 255);
                }
                return rgba;
            };
        }

        /// <param name="only">A regex over the channel name: only the matching emitters change ("Flame" lights candles; "Smoke|Mist" leaves them alone).</param>
        public static Func<string, string> Make(string color, string? only, double times = 1)
        {
            var target = Target(color);
            var restriction = only is null ? null : new Regex(only, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            return text =>
            {
                var lines = new List<string>();
                var inside = false;
                var channel = "";
                foreach (var original in text.Split('\n'))
                {
                    // Split on \n only, so a \r stays on its line and endings are kept as written.
                    var line = original;
                    if (EmitterChannel().IsMatch(line))
                    {
                        inside = true;
                        // The channel name is the key before the first colon, for example
                        // "ParticleColor0/Color"; that is what an "only" regex is matched against.
                        channel = line.Trim().Split(':')[0];
                    }
                    else if (OtherKey().IsMatch(line) && !line.TrimStart().StartsWith('-')) inside = false;
                    if (inside && line.Contains('[') && (restriction is null || restriction.IsMatch(channel)))
                        line = Vector().Replace(line, match =>
                        {
                            // In text the brightness is the largest of the first three numbers,
                            // with no clamp, so [0.2, 0.8, 0.4] tinted #FF0000 x 2 becomes [1.6,
                            // 0, 0]. Values above 1 stay, since effect colours are not limited to
                            // a byte.
                            var brightness = times * Enumerable.Range(1, 3).Max(i => double.Parse(match.Groups[i].Value, CultureInfo.InvariantCulture));
                            var rest = match.Groups[4].Success ? $", {match.Groups[4].Value}" : "";
                            return "[" + string.Join(", ", target.Select(t => Text(t * brightness))) + rest + "]";
                        });
                    else if (MaterialColor().Match(line) is { Success: true } mat && line.Contains("values:") && (restriction is null || restriction.IsMatch(mat.Groups[1].Value)))
                        line = Vector().Replace(line, match =>
                        {
                            var brightness = times * Enumerable.Range(1, 3).Max(i => double.Parse(match.Groups[i].Value, CultureInfo.InvariantCulture));
                            var rest = match.Groups[4].Success ? $", {match.Groups[4].Value}" : "";
                            return "[" + string.Join(", ", target.Select(t => Text(t * brightness))) + rest + "]";
                        });
                    lines.Add(line);
                }
                return string.Join('\n', lines);
            };
        }

        /// <summary>
        /// Rounding to six places keeps values like 0.30000000000000004 from landing in the file,
        /// and "R" writes back the shortest form that reads the same.
        /// </summary>
        internal static string Text(double value) => Math.Round(value, 6).ToString("R", CultureInfo.InvariantCulture);
    }
}
