using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using SarcSharp;
using Tkvsc.Plugins;

namespace MeldaLin;

public static class FileHashes
{
    /// <summary>
    /// Keeps the first 16 bytes of the SHA-256 digest, giving 32 lowercase hex characters.
    /// </summary>
    public static string Hex(ReadOnlySpan<byte> data)
        => Convert.ToHexStringLower(SHA256.HashData(data)[..16]);
}

/// <summary>
/// Hashes of a file and of the files in its subtree under the romfs folder,
/// cached in a SQLite database keyed on the relative path and checked
/// against the source file's size and mtime: a path is hashed once, and
/// later queries are lookups until the source file changes. A database
/// built under another root is cleared when it is opened.
/// </summary>
public sealed class HashCache : IDisposable
{
    private readonly SqliteConnection _connection;
    private readonly string _romfs;
    private readonly Archives _archives;

    private HashCache(SqliteConnection connection, string romfs, Archives archives)
    {
        _connection = connection;
        _romfs = romfs;
        _archives = archives;
    }

    public static HashCache Open(string databasePath, string romfs, Archives archives)
    {
        // Resolved to a full path first so a bare file name still has a parent directory to
        // create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databasePath))!);
        var connection = new SqliteConnection(
            new SqliteConnectionStringBuilder
            {
                DataSource = databasePath,
                Pooling = false,
                DefaultTimeout = 15,
            }.ToString());
        // A failure after the open (a corrupt or long-locked file) closes the connection again.
        try
        {
            connection.Open();
            // Stored and compared in normalized form, so the same romfs reached through a different
            // spelling keeps its store.
            var root = Archives.Normalize(Path.GetFullPath(romfs));
            Execute(
                connection,
                "CREATE TABLE IF NOT EXISTS meta (key TEXT PRIMARY KEY, value TEXT NOT NULL);\n" +
                "CREATE TABLE IF NOT EXISTS sources " +
                "(rel TEXT PRIMARY KEY COLLATE NOCASE, size INTEGER NOT NULL, " +
                "mtime INTEGER NOT NULL, tree INTEGER NOT NULL);\n" +
                "CREATE TABLE IF NOT EXISTS hashes " +
                "(path TEXT PRIMARY KEY COLLATE NOCASE, hash TEXT NOT NULL);");
            using var getRoot = connection.CreateCommand();
            getRoot.CommandText = "SELECT value FROM meta WHERE key = 'root'";
            // A store built under another root (another machine's romfs, a
            // relative invocation) must not answer for, or be extended under,
            // this one.
            if (!string.Equals(getRoot.ExecuteScalar() as string, root, StringComparison.OrdinalIgnoreCase))
            {
                // Meta is cleared with the rest, then holds only the new root.
                Execute(connection, "DELETE FROM sources; DELETE FROM hashes; DELETE FROM meta;");
                using var setRoot = connection.CreateCommand();
                setRoot.CommandText = "INSERT INTO meta (key, value) VALUES ('root', $r)";
                setRoot.Parameters.AddWithValue("$r", root);
                setRoot.ExecuteNonQuery();
            }
            return new HashCache(connection, romfs, archives);
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    private static void Execute(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    public string? FileHash(string rel)
    {
        rel = Archives.Normalize(rel);
        var stamp = Stamp(rel);
        if (stamp is null)
        {
            return null;
        }
        // A missing row or any change in size or mtime means the file is hashed again; null if
        // hashing produced no row for the file itself.
        if (!IsKnown(rel, stamp.Value))
        {
            return Store(rel, stamp.Value, false).Where(r => r.Path == rel).Select(r => r.Hash).FirstOrDefault();
        }
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT hash FROM hashes WHERE path = $p";
        command.Parameters.AddWithValue("$p", rel);
        return command.ExecuteScalar() as string;
    }

    public Dictionary<string, string>? Tree(string rel)
    {
        rel = Archives.Normalize(rel);
        var stamp = Stamp(rel);
        if (stamp is null)
        {
            return null;
        }
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var prefix = rel + "/";
        // A row written by FileHash has tree 0 and does not count here, so the subtree is hashed
        // on first request.
        if (!IsKnown(rel, stamp.Value, needTree: true))
        {
            foreach (var (path, hash) in Store(rel, stamp.Value, tree: true))
            {
                // Store also returns the file's own row; only paths under "rel/" are kept,
                // relative to it: "a/b.sarc/x.bin" becomes "x.bin".
                if (path.StartsWith(prefix, StringComparison.Ordinal))
                {
                    result[path[prefix.Length..]] = hash;
                }
            }
            return result;
        }
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT path, hash FROM hashes WHERE path LIKE $prefix ESCAPE '\\'";
        command.Parameters.AddWithValue(
            "$prefix", prefix.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%");
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            result[reader.GetString(0)[prefix.Length..]] = reader.GetString(1);
        }
        return result;
    }

    private (long Size, long Mtime)? Stamp(string rel)
    {
        var info = new FileInfo(Path.Combine(_romfs, rel));
        // Size plus UTC write ticks is the whole change check; a missing file yields null and both
        // queries return null.
        return info.Exists ? (info.Length, info.LastWriteTimeUtc.Ticks) : null;
    }

    private bool IsKnown(string rel, (long Size, long Mtime) stamp, bool needTree = false)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT size, mtime, tree FROM sources WHERE rel = $r";
        command.Parameters.AddWithValue("$r", rel);
        using var reader = command.ExecuteReader();
        return reader.Read() && reader.GetInt64(0) == stamp.Size && reader.GetInt64(1) == stamp.Mtime
            && (reader.GetInt64(2) == 1 || !needTree);
    }

    private List<(string Path, string Hash)> Store(string rel, (long Size, long Mtime) stamp, bool tree)
    {
        var rows = new List<(string Path, string Hash)>();
        // A failure while hashing is swallowed: rows gathered before it are still stored under the
        // current stamp, so the file is not hashed again until it changes.
        try
        {
            _archives.HashFileTree(
                Path.Combine(_romfs, rel), rel, (path, hash) => rows.Add((path, hash)), tree);
        }
        catch (Exception)
        {
        }
        try
        {
            // Clearing, inserting and recording the stamp commit together, so a stamp is never
            // recorded without its hashes.
            using var transaction = _connection.BeginTransaction();
            using (var clear = _connection.CreateCommand())
            {
                clear.Transaction = transaction;
                // Removes the file's own row and everything under it, so entries no longer in the
                // archive do not linger.
                clear.CommandText = "DELETE FROM hashes WHERE path = $r OR path LIKE $prefix ESCAPE '\\'";
                clear.Parameters.AddWithValue("$r", rel);
                clear.Parameters.AddWithValue(
                    "$prefix",
                    (rel + "/").Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%");
                clear.ExecuteNonQuery();
            }
            using (var insert = _connection.CreateCommand())
            {
                insert.Transaction = transaction;
                // A path reported twice keeps the last hash.
                insert.CommandText = "INSERT OR REPLACE INTO hashes (path, hash) VALUES ($p, $h)";
                var path = insert.Parameters.Add("$p", SqliteType.Text);
                var hash = insert.Parameters.Add("$h", SqliteType.Text);
                foreach (var (p, h) in rows)
                {
                    path.Value = p;
                    hash.Value = h;
                    insert.ExecuteNonQuery();
                }
            }
            using (var store = _connection.CreateCommand())
            {
                store.Transaction = transaction;
                store.CommandText = "INSERT OR REPLACE INTO sources (rel, size, mtime, tree) VALUES ($r, $s, $m, $t)";
                store.Parameters.AddWithValue("$r", rel);
                store.Parameters.AddWithValue("$s", stamp.Size);
                store.Parameters.AddWithValue("$m", stamp.Mtime);
                store.Parameters.AddWithValue("$t", tree ? 1 : 0);
                store.ExecuteNonQuery();
            }
            transaction.Commit();
        }
        catch (SqliteException)
        {
        }
        // If the database write fails the transaction is rolled back, but the computed rows are
        // still returned; the next query hashes again.
        return rows;
    }

    public void Dispose() => _connection.Dispose();
}

/// <summary>
/// Game files as archives: a file is decompressed, then opened as SARC or, when one of the
/// program's archive formats matches it, as that format (a BFRES, a Vfx3 particle file). Changed
/// archives are written back compressed as they were.
/// </summary>
public sealed class Archives(Containers containers)
{
    /// <summary>Forward slashes, and none at either end.</summary>
    public static string Normalize(string path) => path.Replace('\\', '/').Trim('/');

    /// <summary>
    /// Reports the hash of the file at <paramref name="path"/> as <paramref name="rel"/> and, with
    /// <paramref name="tree"/>, of every entry inside it, through nested archives, as
    /// <c>rel/entry</c> (just <c>entry</c> when <paramref name="rel"/> is ""). Hashes are of the
    /// decompressed bytes, so a file compressed again but otherwise the same is the same.
    /// </summary>
    public void HashFileTree(string path, string rel, Action<string, string> onHash, bool tree)
    {
        var plain = containers.Decompress(File.ReadAllBytes(path));
        onHash(rel, FileHashes.Hex(plain));
        if (tree) HashEntries(plain, path, rel, onHash);
    }

    private void HashEntries(byte[] plain, string name, string prefix, Action<string, string> onHash)
    {
        if (Open(plain, name) is not { } archive) return;
        foreach (var entry in archive.Entries)
        {
            var inner = prefix.Length == 0 ? entry.Name : prefix + "/" + entry.Name;
            var data = containers.Decompress(entry.Data);
            onHash(inner, FileHashes.Hex(data));
            HashEntries(data, entry.Name, inner, onHash);
        }
    }

    /// <summary>SARC, or the first archive format that matches; null for anything else.</summary>
    private OpenArchive? Open(byte[] plain, string name)
    {
        if (plain.AsSpan().StartsWith("SARC"u8)) return OpenArchive.FromSarc(SarcFile.FromBinary(plain));
        var format = containers.Formats.FirstOrDefault(f => f.Matches(plain));
        return format is null ? null : OpenArchive.FromPlugin(format, plain, name);
    }

    /// <summary>The archive file on disk, opened; an error when it is not an archive.</summary>
    private (OpenArchive Archive, byte[] Original) OpenFile(string diskPath)
    {
        var original = File.ReadAllBytes(diskPath);
        return (Open(containers.Decompress(original), diskPath)
            ?? throw new InvalidDataException($"{Path.GetFileName(diskPath)} is not an archive"), original);
    }

    private void Save(string diskPath, OpenArchive archive, byte[] original) =>
        File.WriteAllBytes(diskPath, containers.CompressLike(archive.Write(), original, diskPath));

    /// <summary>The plain bytes of the file, or of the entry <paramref name="inner"/> inside it when that is not "".</summary>
    private byte[] Resolve(string diskPath, string inner)
    {
        var plain = containers.Decompress(File.ReadAllBytes(diskPath));
        if (inner.Length == 0) return plain;
        var entry = Open(plain, diskPath)?[inner] ?? throw new FileNotFoundException($"{Path.GetFileName(diskPath)} has no {inner}");
        return containers.Decompress(entry.Data);
    }

    /// <summary>The names of the entries of the archive (at <paramref name="inner"/> inside the file, when not "").</summary>
    public IEnumerable<string> ListArchiveFiles(string diskPath, string inner)
    {
        var plain = Resolve(diskPath, inner);
        return Open(plain, diskPath)?.Entries.Select(entry => entry.Name).ToList()
            ?? throw new InvalidDataException($"{Path.GetFileName(diskPath)} is not an archive");
    }

    /// <summary>Removes an entry and writes the archive back.</summary>
    public void DeleteArchiveEntry(string diskPath, string entryName)
    {
        var (archive, original) = OpenFile(diskPath);
        archive.Entries.RemoveAll(entry => entry.Name == entryName);
        Save(diskPath, archive, original);
    }

    /// <summary>
    /// Calls <paramref name="edit"/> with each entry's name and bytes, in order; an entry whose
    /// call returns bytes takes them. The archive is written back only when one did; returns how
    /// many did.
    /// </summary>
    public int EditEntries(string diskPath, Func<string, byte[], byte[]?> edit)
    {
        var (archive, original) = OpenFile(diskPath);
        var changed = 0;
        foreach (var entry in archive.Entries)
        {
            if (edit(entry.Name, entry.Data) is not { } replacement) continue;
            entry.Data = replacement;
            changed++;
        }
        if (changed > 0) Save(diskPath, archive, original);
        return changed;
    }

    /// <summary>The plain bytes of the file (or of an entry inside it) when they are a BNTX; null otherwise.</summary>
    public ArchiveFile? ResolveBntx(string diskPath, string inner)
    {
        var plain = Resolve(diskPath, inner);
        return plain.AsSpan().StartsWith("BNTX"u8) ? new ArchiveFile(inner.Length == 0 ? diskPath : inner, plain) : null;
    }
}
