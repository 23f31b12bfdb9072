/*
 * Runs the recipe commands end to end. Romfs builds a game folder holding a BYML, loose texts, a
 * SARC pack, a BFRES, a particle file, a BNTX and a hash-name table. Recipe writes a recipe that
 * includes a second YAML piece, and both files sit beside each other. The tests check what
 * recipe-info reports about names and variables. They check that apply-recipe writes every edited
 * file into a romfs folder beside the recipe and reports change counts, edits and warnings. They
 * check that preview-recipe describes the changes without writing them, and that bad recipes are
 * refused before any output folder exists.
 */
using System.Text;
using System.Text.Json.Nodes;
using BfresSharp;
using BfresSharp.Container;
using BfresSharp.Model;
using BfresSharp.Model.Material;
using BntxSharp.NX;
using BymlSharp;
using MeldaLin;

namespace Tests;

/// <summary>Recipes run through the commands, against a RomFS made for the test.</summary>
public class RecipeTests
{
    /// <summary>
    /// Has no RomFS and no archive formats, and is used only to decompress output files for
    /// checking.
    /// </summary>
    private static readonly Containers Plain = new("", []);

    /// <summary>A grey 8×8 image, fully opaque.</summary>
    private static byte[] Grey() => [.. Enumerable.Range(0, 64).SelectMany(_ => new byte[] { 128, 128, 128, 255 })];

    private static byte[] Bfres()
    {
        var file = new ResFile { Name = "Test", Version = new BfresVersion(BfresPlatform.Switch, 0x00090000), Alignment = 12, DataAlignment = 8192 };
        var model = new ResModel { Name = "Body" };
        // The base colour starts at mid grey, 0.5 per channel with alpha 1, stored as the bytes of
        // four floats.
        var material = new Material { Name = "Skin", ShaderParamData = [.. new[] { 0.5f, 0.5f, 0.5f, 1f }.SelectMany(BitConverter.GetBytes)] };
        material.ShaderParams.Add("base_color", new ShaderParam { Name = "base_color", Type = ShaderParamType.Float4 });
        model.Materials.Add("Skin", material);
        file.Models.Add("Body", model);
        return BfresFile.Write(file);
    }

    /// <summary>A RomFS with one file of each kind a recipe edits, and the hash-name table.</summary>
    private static Env Romfs()
    {
        var romfs = Fixture.Folder();
        // The hash is tagged !u so that it stays an unsigned integer, which the replace below must
        // keep.
        var byml = Byml.FromYaml("State: LOCKED\nUserData:\n- Hash: !u 0x55000000\n  Value: 1\n");
        Fixture.Put(romfs, "Data/Test.byml.zs", Fixture.Zstd(new BymlFile(byml).Write()));
        Fixture.Put(romfs, "Data/Loose.txt", Fixture.Text("copy of loose"));
        Fixture.Put(romfs, "Data/Old.txt", Fixture.Text("old"));
        Fixture.Put(romfs, "Pack/Text.pack.zs", Fixture.Zstd(Fixture.Sarc(
            ("Text/hello.txt", Fixture.Text("hello world")), ("Text/Sub/hello.txt", Fixture.Text("hello there")), ("Old/gone.txt", Fixture.Text("bye")))));
        // Unlike the other files, the BFRES is stored uncompressed, so the output is read back
        // without decompressing.
        Fixture.Put(romfs, "Model/Test.bfres", Bfres());
        Fixture.Put(romfs, "Effect/Fire.vsetb.zs", Fixture.Zstd(Vfx3Fixture.File()));
        // One texture is uncompressed RGBA and the other is BC1, both mid grey, so the "*" tint
        // must handle block-compressed data as well.
        Fixture.Put(romfs, "Tex/Test.bntx.zs", Fixture.Zstd(BntxFixture.Build(
            ("Albedo", SurfaceFormat.R8G8B8A8_UNORM, 8, 8, Grey()), ("Mask", SurfaceFormat.BC1_UNORM, 8, 8, Grey()))));
        // The table gives the hash 55000000 the name DoorKey, the name the recipe writes after the
        // hash in its second replace.
        var names = Fixture.Put(Fixture.Folder(), "names.csv", Fixture.Text("55000000;x;DoorKey\n"));
        return new Env { Romfs = romfs, HashNamesPath = names };
    }

    /// <summary>The recipe and its included piece, in a folder of their own; returns the recipe's path.</summary>
    private static string Recipe(string folder)
    {
        // The piece declares Brightness 5 and adds a tint for one emitter and a tint for every
        // texture in the BNTX.
        Fixture.Put(folder, "Colours.yaml", Fixture.Text("""
            Brightness: 5
            Effect/Fire.vsetb.zs:
              "Esets/Fire/Smoke.emitter": "tint #00FF00"
            Tex/Test.bntx.zs:
              "*": "tint #0000FF"
            """));
        return Fixture.Put(folder, "Mod.recipe.yaml", Fixture.Text("""
            Brightness: 1
            include: Colours.yaml
            Data/Test.byml.zs: [replace LOCKED -> OPEN, "replace 0x55000000  # DoorKey -> 0x66000000"]
            Data/New.txt: [copy Data/Loose.txt, "replace (l)oose -> ${1}ost"]
            Data/Old.txt: delete
            Data/Loose.txt: replace loose -> tight
            Pack/Text.pack.zs:
              "Text/*.txt": replace hello -> bye
              "Old/**": delete
              "Nope/*": replace a -> b
            Model/Test.bfres:
              "Models/**/*.fmat": "tint #FF0000 x ${Brightness}"
            """));
    }

    [Fact]
    public void RecipeInfoNamesTheRecipeAndItsVariables()
    {
        // recipe-info needs no RomFS, so an empty Env is enough.
        var result = Fixture.Run("recipe-info", new Env(), "", Recipe(Fixture.Folder()));
        Assert.Equal("Mod", result["name"]!.GetValue<string>());
        // The recipe's own value wins over its piece's.
        Assert.Equal("1", result["variables"]!["Brightness"]!.GetValue<string>());
    }

    [Fact]
    public void ApplyRecipeWritesEachChangeBesideTheRecipe()
    {
        var env = Romfs();
        var recipe = Recipe(Fixture.Folder());
        // The argument Brightness=2 overrides the recipe's own 1 for this run, so the BFRES tint
        // is scaled by 2.
        var result = Fixture.Run("apply-recipe", env, "", recipe, "Brightness=2");
        var output = Path.Combine(Path.GetDirectoryName(recipe)!, "romfs");
        Assert.Equal(output, result["output"]!.GetValue<string>());

        // The byml output must still decompress and parse after text-level replaces.
        var byml = BymlFile.FromBinary(Plain.Decompress(File.ReadAllBytes(Path.Combine(output, "Data/Test.byml.zs")))).Root;
        Assert.Equal("OPEN", byml["State"]!.AsString());
        // The hash-name table named the hash in the text, which is what the second replace matched.
        Assert.Equal(BymlType.UInt, byml["UserData"]![0]["Hash"]!.Type);
        // The hash changed from 0x55000000 to 0x66000000 and kept its UInt type.
        Assert.Equal(0x66000000, byml["UserData"]![0]["Hash"]!.AsNumber());
        // The copy is edited by the steps after it; "${1}" is a group of the regex, not a variable.
        Assert.Equal("copy of lost", File.ReadAllText(Path.Combine(output, "Data/New.txt")));
        Assert.False(File.Exists(Path.Combine(output, "Data/Old.txt")));

        var pack = SarcSharp.SarcFile.FromBinary(Plain.Decompress(File.ReadAllBytes(Path.Combine(output, "Pack/Text.pack.zs"))));
        Assert.Equal(["Text/hello.txt", "Text/Sub/hello.txt"], pack.Entries.Select(e => e.Name).Order());
        // `*` stays within one part of the name, so the entry in Sub is left alone.
        Assert.Equal("bye world", Encoding.UTF8.GetString(pack["Text/hello.txt"]!.Data));
        Assert.Equal("hello there", Encoding.UTF8.GetString(pack["Text/Sub/hello.txt"]!.Data));

        // Worked example: base_color 0.5, 0.5, 0.5 tinted #FF0000 and scaled by Brightness 2 gives
        // 1, 0, 0, and alpha stays at 1.
        var material = BfresFile.Read(File.ReadAllBytes(Path.Combine(output, "Model/Test.bfres"))).Models["Body"].Materials["Skin"];
        Assert.Equal([1f, 0, 0, 1], ShaderParamValues.ReadFloats(material, material.ShaderParams["base_color"], false));

        // Reads every emitter's text without changing anything, because the callback returns null.
        var emitters = new Dictionary<string, string>();
        new Archives(new Containers("", Program.ArchiveFormats)).EditEntries(Path.Combine(output, "Effect/Fire.vsetb.zs"), (name, data) =>
        {
            emitters[name] = Encoding.UTF8.GetString(data);
            return null;
        });
        // Smoke's 0.25 grey tinted #00FF00 becomes 0, 0.25, 0, while Flame had no tint step and
        // keeps its colour.
        Assert.Contains("ParticleColor0/ParticleColor: [0, 0.25, 0]", emitters["Esets/Fire/Smoke.emitter"]);
        Assert.Contains("ParticleColor0/ParticleColor: [1, 0.5, 0.25]", emitters["Esets/Fire/Flame.emitter"]);

        // Both textures were tinted #0000FF: 128 grey keeps blue near 128 and drops red to near 0,
        // and the ranges allow for BC1 rounding.
        var bntx = Plain.Decompress(File.ReadAllBytes(Path.Combine(output, "Tex/Test.bntx.zs")));
        foreach (var texture in new[] { "Albedo", "Mask" })
        {
            byte[] pixels = [];
            // The callback captures the decoded RGBA bytes of one texture so they can be
            // inspected.
            Textures.EditBntxPixels(bntx, texture, rgba => pixels = rgba);
            for (var i = 0; i < pixels.Length; i += 4)
            {
                Assert.InRange(pixels[i], 0, 8);
                Assert.InRange(pixels[i + 2], 120, 136);
            }
        }

        // The included piece's edits come first, where the include stands.
        Assert.Equal(
            ["Effect/Fire.vsetb.zs:1", "Tex/Test.bntx.zs:2", "Data/Test.byml.zs:1", "Data/New.txt:2", "Data/Old.txt:0", "Data/Loose.txt:1", "Pack/Text.pack.zs:2", "Model/Test.bfres:1"],
            result["files"]!.AsArray().Select(f => $"{f!["file"]}:{f["changed"]}"));
        // A pattern that matches nothing is reported as a warning rather than an error, and it is
        // the only warning.
        Assert.Equal("Pack/Text.pack.zs: nothing inside it matched Nope/*", result["warnings"]!.AsArray().Single()!.GetValue<string>());
        // The single "*" tint counts both textures as matched and as changed.
        var tint = result["edits"]!.AsArray().Single(e => e!["file"]!.GetValue<string>() == "Tex/Test.bntx.zs")!;
        Assert.Equal((2, 2), (tint["matched"]!.GetValue<int>(), tint["changed"]!.GetValue<int>()));

        // Applied again, the copy still starts from the game's file, not from the edited one the
        // first run left in the output.
        Fixture.Run("apply-recipe", env, "", recipe, "Brightness=2");
        Assert.Equal("copy of lost", File.ReadAllText(Path.Combine(output, "Data/New.txt")));
    }

    [Fact]
    public void PreviewRecipeShowsTheChangesAndLeavesNothingBehind()
    {
        var env = Romfs();
        var recipe = Recipe(Fixture.Folder());
        // No Brightness override is passed here, so the recipe's own values apply.
        var result = Fixture.Run("preview-recipe", env, "", recipe);
        Assert.True(result["preview"]!.GetValue<bool>());
        // Preview reports an output path, but neither that folder nor the romfs folder beside the
        // recipe is created.
        Assert.False(Directory.Exists(result["output"]!.GetValue<string>()));
        Assert.False(Directory.Exists(Path.Combine(Path.GetDirectoryName(recipe)!, "romfs")));
        // details is keyed by file, and each file holds a list of edits whose lines carry from and
        // to text.
        var details = result["details"]!;
        Assert.Equal(new JsonObject { ["from"] = "State: LOCKED", ["to"] = "State: OPEN" }.ToJsonString(),
            details["Data/Test.byml.zs"]![0]!["lines"]![0]!.ToJsonString());
        // Textures are described by their average colour: #808080 tinted #0000FF keeps only the
        // blue 0x80, giving #000080.
        Assert.Equal("average colour #808080", details["Tex/Test.bntx.zs"]![0]!["lines"]![0]!["from"]!.GetValue<string>());
        Assert.Equal("average colour #000080", details["Tex/Test.bntx.zs"]![0]!["lines"]![0]!["to"]!.GetValue<string>());
    }

    [Theory]
    [InlineData("override", "The recipe has no variable \"Nope\"")]
    [InlineData("step", "Unknown step \"paint #FFFFFF\"")]
    [InlineData("cycle", "Mod.recipe.yaml includes itself")]
    [InlineData("inside", "is the game's RomFS or inside it")]
    [InlineData("romfs", "Set the game's RomFS folder first")]
    public void BadRecipesAreRefusedWithNothingWritten(string fault, string message)
    {
        var env = Romfs();
        // For the inside case the recipe is placed in a folder under the RomFS itself, so its
        // romfs output would fall inside the game's folder.
        var folder = fault == "inside" ? Path.Combine(env.Romfs, "Mods") : Fixture.Folder();
        // Only step and cycle need bad content; the other cases use a valid one-step recipe and
        // fail through the environment or the arguments.
        var recipe = Fixture.Put(folder, "Mod.recipe.yaml", Fixture.Text(fault switch
        {
            "step" => "Data/Loose.txt: [\"paint #FFFFFF\"]\n",
            "cycle" => "include: Mod.recipe.yaml\nData/Loose.txt: replace a -> b\n",
            _ => "Data/Loose.txt: replace a -> b\n",
        }));
        // The romfs case runs with an empty Env, and the override case passes Nope=1, a variable
        // the recipe does not declare.
        var error = Assert.ThrowsAny<Exception>(() =>
            Fixture.Run("apply-recipe", fault == "romfs" ? new Env() : env, "", [recipe, .. fault == "override" ? ["Nope=1"] : Array.Empty<string>()]));
        Assert.Contains(message, error.Message);
        // Each failure must come before the output folder beside the recipe is created.
        Assert.False(Directory.Exists(Path.Combine(folder, "romfs")));
    }
}
