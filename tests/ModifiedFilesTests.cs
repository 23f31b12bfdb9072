/*
 * Tests the modified-files command and the hash cache behind it, against RomFS and mod folders
 * built in fresh temporary folders. The main test gives each folder its own copy of some files:
 * loose text files, a Zstandard SARC pack holding a nested SARC, a compressed BFRES with an
 * external file, and a particle file. It edits the mod's particle file through
 * Archives.EditEntries. It then runs the command twice against one database, so the second run has
 * to answer from the stamps the first stored. The other tests check three things: Zstandard frames
 * need the dictionary from the RomFS pack, a Yaz0 archive is walked into its entries, and a cache
 * opened under a different root gives fresh hashes.
 */
using System.Text;
using System.Text.Json.Nodes;
using BfresSharp;
using BfresSharp.Model;
using MeldaLin;
using Microsoft.Data.Sqlite;
using Yaz0Sharp;

namespace Tests;

public class ModifiedFilesTests
{
    /// <summary>
    /// Builds a minimal BFRES whose only content is note.txt in ExternalFiles, so two builds differ
    /// only inside that branch.
    /// </summary>
    private static byte[] Bfres(string external)
    {
        var file = new ResFile { Name = "Test", Version = new BfresSharp.Container.BfresVersion(BfresSharp.Container.BfresPlatform.Switch, 0x00090000) };
        file.ExternalFiles.Add("note.txt", new ExternalFile { Data = Fixture.Text(external) });
        return BfresFile.Write(file);
    }

    /// <summary>
    /// Both arguments land at different depths of the tree: entry goes into Text/a.txt, and nested
    /// goes into b.txt inside Inner/Nested.sarc.
    /// </summary>
    private static byte[] Pack(string entry, string nested) =>
        Fixture.Zstd(Fixture.Sarc(("Text/a.txt", Fixture.Text(entry)), ("Inner/Nested.sarc", Fixture.Sarc(("b.txt", Fixture.Text(nested))))));

    [Fact]
    public void ModifiedFilesListsChangedFilesAndEntriesAndAnswersFromTheCache()
    {
        var romfs = Fixture.Folder();
        var mod = Fixture.Folder();
        Fixture.Put(romfs, "Pack/Test.pack.zs", Pack("a", "b"));
        Fixture.Put(romfs, "Model/Test.bfres.zs", Fixture.Zstd(Bfres("one")));
        Fixture.Put(romfs, "Text/Loose.txt", Fixture.Text("loose"));
        Fixture.Put(romfs, "Text/Same.txt", Fixture.Text("same"));
        // Loose.txt differs between the two folders while Same.txt is identical, so only Loose.txt
        // should be reported.
        var loose = Fixture.Put(mod, "Text/Loose.txt", Fixture.Text("changed"));
        var same = Fixture.Put(mod, "Text/Same.txt", Fixture.Text("same"));
        var pack = Fixture.Put(mod, "Pack/Test.pack.zs", Pack("A", "B"));
        var bfres = Fixture.Put(mod, "Model/Test.bfres.zs", Fixture.Zstd(Bfres("two")));
        // Both folders start from the same particle file, and the mod copy is then edited in place
        // so that exactly one emitter differs.
        Fixture.Put(romfs, "Effect/Fire.vsetb.zs", Fixture.Zstd(Vfx3Fixture.File()));
        var particles = Fixture.Put(mod, "Effect/Fire.vsetb.zs", Fixture.Zstd(Vfx3Fixture.File()));
        // The callback returns new bytes only for Smoke.emitter, raising each channel of its
        // colour from 0.25 to 0.5 by a text replacement, and returns null for every other entry.
        new Archives(new Containers("", Program.ArchiveFormats)).EditEntries(particles, (name, data) =>
            name == "Esets/Fire/Smoke.emitter" ? Fixture.Text(Encoding.UTF8.GetString(data).Replace("0.25, 0.25, 0.25", "0.5, 0.5, 0.5")) : null);
        // The database sits in its own new folder, so the first run starts with an empty cache.
        var db = Path.Combine(Fixture.Folder(), "hashes.db");
        // Each item pairs the mod file's absolute path with the relative path under which the
        // RomFS copy was written.
        var request = new JsonObject
        {
            ["db"] = db,
            ["files"] = new JsonArray(Item(loose, "Text/Loose.txt"), Item(same, "Text/Same.txt")),
            ["archives"] = new JsonArray(Item(pack, "Pack/Test.pack.zs"), Item(bfres, "Model/Test.bfres.zs"), Item(particles, "Effect/Fire.vsetb.zs")),
        }.ToJsonString();
        var env = new Env { Romfs = romfs };

        // Both runs must give identical answers: the first fills the cache in db, and the second
        // reads from it.
        foreach (var run in new[] { 1, 2 })
        {
            var result = Fixture.Run("modified-files", env, request);
            Assert.Equal([loose], result["files"]!.AsArray().Select(n => n!.GetValue<string>()));
            // Archive results are keyed by the mod path and list each changed entry together with
            // every folder and nested archive above it, so both changed texts bring their parents
            // along; ordinal sorting makes the check independent of output order.
            Assert.Equal(
                ["Inner", "Inner/Nested.sarc", "Inner/Nested.sarc/b.txt", "Text", "Text/a.txt"],
                result["archives"]![pack]!.AsArray().Select(n => n!.GetValue<string>()).Order(StringComparer.Ordinal));
            // Only the external file's text changed, so the BFRES lists just the ExternalFiles
            // branch.
            Assert.Equal(
                ["ExternalFiles", "ExternalFiles/note.txt"],
                result["archives"]![bfres]!.AsArray().Select(n => n!.GetValue<string>()).Order(StringComparer.Ordinal));
            // Only Smoke.emitter was edited, so the other emitters are absent.
            Assert.Equal(
                ["Esets", "Esets/Fire", "Esets/Fire/Smoke.emitter"],
                result["archives"]![particles]!.AsArray().Select(n => n!.GetValue<string>()).Order(StringComparer.Ordinal));
        }
        // The second run's answers came from the stamps the first stored.
        Assert.Equal(["Effect/Fire.vsetb.zs", "Model/Test.bfres.zs", "Pack/Test.pack.zs", "Text/Loose.txt", "Text/Same.txt"], Sources(db));

        // With no RomFS set there is nothing to compare against, and the command returns empty
        // results rather than failing.
        var empty = Fixture.Run("modified-files", new Env(), request);
        Assert.Empty(empty["files"]!.AsArray());
        Assert.Empty(empty["archives"]!.AsObject());
    }

    private static JsonObject Item(string path, string rel) => new() { ["path"] = path, ["rel"] = rel };

    /// <summary>
    /// Reads the rel column of the cache's sources table in sorted order; Pooling=False means that
    /// disposing the connection closes the database file instead of leaving it in a pool.
    /// </summary>
    private static List<string> Sources(string db)
    {
        using var connection = new SqliteConnection($"Data Source={db};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT rel FROM sources ORDER BY rel";
        using var reader = command.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read()) rows.Add(reader.GetString(0));
        return rows;
    }

    [Fact]
    public void ZstdWithTheGameDictionaryIsReadThroughTheRomfsPack()
    {
        // Two hundred similar lines give TrainFromBuffer enough repeated structure to build a
        // dictionary of at most 4096 bytes.
        var samples = Enumerable.Range(0, 200).Select(i => Fixture.Text($"Actor_{i % 17}: position {i * 3}, colour #{i * 77 % 255:X2}80FF; flags {i % 5}\n")).ToArray();
        var dictionary = ZstdSharp.DictBuilder.TrainFromBuffer(samples, 4096).ToArray();
        var romfs = Fixture.Folder();
        // The dictionary is stored as zs.zsdic inside a Zstandard SARC at Pack/ZsDic.pack.zs,
        // which is where the assertions below expect Containers to find it in its RomFS.
        Fixture.Put(romfs, "Pack/ZsDic.pack.zs", Fixture.Zstd(Fixture.Sarc(("zs.zsdic", dictionary))));
        var plain = Fixture.Text("Actor_3: position 42, colour #1280FF; flags 2\n");
        using var compressor = new ZstdSharp.Compressor();
        compressor.LoadDictionary(dictionary);
        // The frame is compressed with that dictionary, so only a decompressor that loads the same
        // dictionary can read it.
        var compressed = compressor.Wrap(plain).ToArray();

        Assert.Equal(plain, new Containers(romfs, []).Decompress(compressed));
        // Without the game's dictionaries the frame cannot be read.
        Assert.ThrowsAny<Exception>(() => new Containers(Fixture.Folder(), []).Decompress(compressed));
        // Compressing picks the same dictionary by name, so the game can read the result.
        Assert.Equal(plain, new Containers(romfs, []).Decompress(new Containers(romfs, []).Compress(plain, "Some/File.txt.zs", true, false)));
    }

    [Fact]
    public void Yaz0ArchiveIsHashedWithItsEntries()
    {
        // A plain SARC compressed with Yaz0 and saved under a .szs name.
        var path = Fixture.Put(Fixture.Folder(), "Layout/Test.szs", Yaz0.Compress(Fixture.Sarc(("a.bin", Fixture.Text("aaaa aaaa aaaa")))));
        var rows = new List<string>();
        // With tree set, the callback receives the archive's own relative path first and then each
        // entry beneath it; the hash argument is ignored here.
        new Archives(new Containers("", [])).HashFileTree(path, "Layout/Test.szs", (rel, _) => rows.Add(rel), tree: true);
        Assert.Equal(["Layout/Test.szs", "Layout/Test.szs/a.bin"], rows);
    }

    [Fact]
    public void CacheBuiltUnderAnotherRomfsIsCleared()
    {
        var db = Path.Combine(Fixture.Folder(), "hashes.db");
        var first = Fixture.Put(Fixture.Folder(), "x.txt", Fixture.Text("first"));
        var second = Fixture.Put(Fixture.Folder(), "x.txt", Fixture.Text("other"));
        // Same size and time, so only the root tells the two files apart.
        File.SetLastWriteTimeUtc(second, File.GetLastWriteTimeUtc(first));
        var archives = new Archives(new Containers("", []));
        // Each call opens the cache with the file's own folder as root and disposes it before
        // returning, so the second call finds rows that were stamped under another root.
        string? Hash(string file)
        {
            using var cache = HashCache.Open(db, Path.GetDirectoryName(file)!, archives);
            return cache.FileHash("x.txt");
        }

        // The second assertion needs the new content's hash, which a reused row from the first
        // root would not give.
        Assert.Equal(FileHashes.Hex(Fixture.Text("first")), Hash(first));
        Assert.Equal(FileHashes.Hex(Fixture.Text("other")), Hash(second));
    }
}
