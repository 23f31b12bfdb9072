/*
 * Handles a "modified-files" request read as JSON from stdin. It hashes the listed loose files and
 * archive contents and compares them with hashes kept in a cache database, to report what changed.
 * Loose files are hashed in parallel into an index-aligned array, then compared in request order.
 * Each archive is walked entry by entry against the cached tree for its prefix. Any hashing
 * failure leaves that file or archive's entries out of the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace MeldaLin;

public static class HashCommands
{
    public static void Register(Dictionary<string, CommandHandler> commands)
    {
        commands["modified-files"] = ModifiedFiles;
    }

    private static JsonNode? ModifiedFiles(CommandContext c)
    {
        var req = JsonNode.Parse(c.StdinText) ?? throw new InvalidDataException("Empty request.");
        var dbPath = req["db"]?.GetValue<string>() ?? throw new InvalidDataException("No hash cache given.");
        var outFiles = new JsonArray();
        var arcFiles = new JsonObject();
        var result = new JsonObject { ["files"] = outFiles, ["archives"] = arcFiles };
        // With no usable romfs directory, the empty files and archives lists are returned and the
        // cache is never opened.
        if (c.Romfs.Length == 0 || !Directory.Exists(c.Romfs))
        {
            return result;
        }

        var archives = new Archives(c.Containers);
        using var cache = HashCache.Open(dbPath, c.Romfs, archives);
        var files = Items(req["files"]);
        // Each parallel iteration writes only its own slot, so no locking is needed; a slot left
        // null marks a file that failed to hash.
        var fileHashes = new string?[files.Length];
        Parallel.For(
            0, files.Length,
            i =>
            {
                try
                {
                    archives.HashFileTree(files[i].Path, "", (_, h) => fileHashes[i] = h, tree: false);
                }
                catch
                {
                }
            });
        for (var i = 0; i < files.Length; i++)
        {
            var hash = fileHashes[i];
            if (hash is null)
            {
                continue;
            }
            var cached = cache.FileHash(files[i].Rel);
            // A file with no cached hash is not reported; only a differing cached hash counts as
            // modified.
            if (cached is not null && cached != hash)
            {
                outFiles.Add(files[i].Path);
            }
        }

        foreach (var (path, prefix) in Items(req["archives"]))
        {
            var modified = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var original = cache.Tree(prefix);
                if (original is not null)
                {
                    archives.HashFileTree(
                        path,
                        "",
                        (inner, hash) =>
                        {
                            // Empty paths, entries absent from the cached tree and unchanged
                            // hashes are ignored.
                            if (inner.Length == 0 || !original.TryGetValue(inner, out var h) || h == hash)
                            {
                                return;
                            }
                            // Adds the changed path and each parent prefix, e.g. "a/b/c" adds
                            // "a/b/c", "a/b", then "a"; it stops early once a prefix is already
                            // present, since its parents were added with it.
                            for (var at = inner.Length; at > 0; at = inner.LastIndexOf('/', at - 1))
                            {
                                if (!modified.Add(inner[..at]))
                                {
                                    break;
                                }
                            }
                        },
                        tree: true);
                }
            }
            catch
            {
            }
            // Every requested archive gets an entry, which is empty when its tree is uncached or
            // hashing threw.
            arcFiles[path] = new JsonArray(modified.Select(m => (JsonNode)m).ToArray());
        }
        return result;
    }

    private static (string Path, string Rel)[] Items(JsonNode? list)
    {
        var arr = list?.AsArray() ?? new JsonArray();
        // A null list yields no items; each item must carry string "path" and "rel" properties.
        return arr.Select(item => (item!["path"]!.GetValue<string>(), item["rel"]!.GetValue<string>())).ToArray();
    }
}
