/*
 * Tests particle files (.vsetb.zs) as Archives presents them. Each emitter appears as a text entry
 * under Esets, and edits to that text are written back into the binary held as PtclBin in the
 * file's BYML. The helpers read every entry, apply one string replacement to the Flame emitter,
 * and load the saved BYML root to check bytes and the texture list directly.
 */
using System.Text;
using BymlSharp;
using MeldaLin;
using MeldaLin.Formats;
using Tkvsc.Plugins;

namespace Tests;

/// <summary>Particle files opened as archives, the way <see cref="Archives"/> reaches them.</summary>
public class VsetbTests
{
    /// <summary>
    /// Built with Program.ArchiveFormats so that particle files open as archives.
    /// </summary>
    private static readonly Archives Archives = new(new Containers("", Program.ArchiveFormats));
    private const string FlameEntry = "Esets/Fire/Flame.emitter";

    private static string ParticleFile() => Fixture.Put(Fixture.Folder(), "Effect/Fire.vsetb.zs", Fixture.Zstd(Vfx3Fixture.File()));

    /// <summary>Every entry's text, read through EditEntries with no edit.</summary>
    private static Dictionary<string, string> Read(string path)
    {
        var texts = new Dictionary<string, string>();
        Archives.EditEntries(path, (name, data) => { texts[name] = Encoding.UTF8.GetString(data); return null; });
        return texts;
    }

    /// <summary>
    /// Returns the value from EditEntries, which the tests expect to be 1 when only Flame changes.
    /// </summary>
    private static int Edit(string path, string from, string to) =>
        Archives.EditEntries(path, (name, data) =>
            name == FlameEntry ? Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(data).Replace(from, to)) : null);

    /// <summary>
    /// Decompresses the saved file and parses its BYML directly, without the archive view.
    /// </summary>
    private static Byml Root(string path) => BymlFile.FromBinary(new Containers("", []).Decompress(File.ReadAllBytes(path))).Root;

    [Fact]
    public void ReadListsEmittersWithColoursAndTextures()
    {
        var path = ParticleFile();
        // A second Flame emitter is told apart by a #2 suffix, and the list is not in alphabetical
        // order.
        Assert.Equal(["Esets/Fire/Flame.emitter", "Esets/Fire/Smoke.emitter", "Esets/Fire/Flame#2.emitter"], Archives.ListArchiveFiles(path, ""));
        var flame = Read(path)[FlameEntry];
        Assert.Contains("ParticleColor0/ParticleColor: [1, 0.5, 0.25]", flame);
        Assert.Contains("ParticleColor0/ParticleAlpha: 0.5", flame);
        Assert.Contains("Albedo: Fire_Alb", flame);
    }

    [Fact]
    public void WriteChangesOnlyTheEditedColour()
    {
        var path = ParticleFile();
        Assert.Equal(1, Edit(path, "[1, 0.5, 0.25]", "[1, 0.3, 0.25]"));
        Assert.Contains("ParticleColor0/ParticleColor: [1, 0.3, 0.25]", Read(path)[FlameEntry]);
        var before = Vfx3Fixture.Binary();
        var after = Root(path)["PtclBin"]!.Binary;
        Assert.Equal(before.Length, after.Length);
        // Changing one channel from 0.5 to 0.3 alters exactly four bytes of PtclBin, the width of
        // one float, and leaves its length unchanged.
        Assert.Equal(4, before.Zip(after).Count(pair => pair.First != pair.Second));

        // The table channel holds only the game's common numbers.
        var error = Assert.Throws<InvalidDataException>(() => Edit(path, "ParticleAlpha: 0.5", "ParticleAlpha: 0.123"));
        Assert.Contains("has no room for 0.123", error.Message);

        // Entries given back unchanged leave the file's bytes as they were.
        var bytes = File.ReadAllBytes(path);
        Archives.EditEntries(path, (_, data) => data);
        Assert.Equal(bytes, File.ReadAllBytes(path));
    }

    [Fact]
    public void NewTextureNameIsAddedToTheList()
    {
        var path = ParticleFile();
        // The new name Gas_New is added to Textures, and the old names stay in the list.
        Edit(path, "Albedo: Fire_Alb", "Albedo: Gas_New");
        Assert.Equal(["Fire_Alb", "Gas_New", "Smoke_Alb"], Root(path)["Textures"]!.AsArray.Select(t => t["name"]!.AsString()));
        Assert.Contains("Albedo: Gas_New", Read(path)[FlameEntry]);
    }

    [Fact]
    public void EntriesCannotBeRemovedOrAdded()
    {
        var path = ParticleFile();
        // The set of entries is fixed, so both deleting through Archives and writing with an extra
        // entry throw InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => Archives.DeleteArchiveEntry(path, "Esets/Fire/Smoke.emitter"));
        var format = new VsetbArchiveFormat();
        var file = Vfx3Fixture.File();
        // Reads the raw file's entries and appends one empty emitter before writing.
        var files = format.Read(file, "").Append(new ArchiveFile("Esets/Fire/New.emitter", [])).ToList();
        Assert.Throws<InvalidOperationException>(() => format.Write(files, file, ""));
    }
}
