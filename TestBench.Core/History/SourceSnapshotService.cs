using System.Security.Cryptography;
using LinqToDB;
using LinqToDB.Data;

namespace TestBench.Core.History;

/// <summary>
/// Captures a source tree into the history as a manifest of content hashes, each distinct content
/// stored once, and gives the captured trees back. Paths are relative to the root, with '/'.
/// </summary>
public sealed class SourceSnapshotService
{
    /// <summary>Files larger than this are skipped and counted rather than captured.</summary>
    public const long MaxFileBytes = 16 * 1024 * 1024;

    private static readonly HashSet<string> SkippedFolders = new(StringComparer.OrdinalIgnoreCase) { "bin", "obj", ".git", ".vs" };

    private readonly HistoryDatabase _database;

    public SourceSnapshotService(HistoryDatabase database)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
    }

    private DataConnection Db => _database.Connection;

    /// <summary>
    /// Captures <paramref name="root"/> as a delta on the latest manifest of the same root. When
    /// nothing changed no manifest is written and the latest one's id is returned.
    /// </summary>
    public SourceCaptureResult Capture(string root, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        var rootPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));

        var latest = Db.GetTable<SourceManifestRecord>()
            .Where(manifest => manifest.RootPath == rootPath)
            .OrderByDescending(manifest => manifest.Id)
            .FirstOrDefault();
        var previous = latest is null ? new Dictionary<string, string>(StringComparer.Ordinal) : ResolveManifest(latest.Id);

        using var transaction = Db.BeginTransaction();
        var current = new Dictionary<string, string>(StringComparer.Ordinal);
        int skipped = 0, newBlobs = 0;
        long newBytes = 0;
        foreach (var file in EnumerateFiles(rootPath))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var info = new FileInfo(file);
            if (info.Length > MaxFileBytes)
            {
                skipped++;
                continue;
            }

            var cached = Db.GetTable<FileHashCacheRecord>().FirstOrDefault(row => row.Path == info.FullName);
            var hash = cached is not null && cached.Length == info.Length && cached.ModifiedTicks == info.LastWriteTimeUtc.Ticks
                ? cached.Hash
                : null;
            if (hash is null || !Db.GetTable<SourceBlobRecord>().Any(blob => blob.Hash == hash))
            {
                var content = File.ReadAllBytes(file);
                hash = Convert.ToHexString(SHA256.HashData(content));
                Db.InsertOrReplace(new FileHashCacheRecord { Path = info.FullName, Length = info.Length, ModifiedTicks = info.LastWriteTimeUtc.Ticks, Hash = hash });
                if (!Db.GetTable<SourceBlobRecord>().Any(blob => blob.Hash == hash))
                {
                    Db.Insert(new SourceBlobRecord { Hash = hash, Content = content });
                    newBlobs++;
                    newBytes += content.Length;
                }
            }

            current[Path.GetRelativePath(rootPath, file).Replace('\\', '/')] = hash;
        }

        var rows = current
            .Where(pair => !previous.TryGetValue(pair.Key, out var before) || before != pair.Value)
            .Select(pair => new SourceFileRecord { Path = pair.Key, Hash = pair.Value })
            .Concat(previous.Keys.Where(path => !current.ContainsKey(path)).Select(path => new SourceFileRecord { Path = path, IsRemoved = true }))
            .ToList();

        long manifestId;
        if (latest is not null && rows.Count == 0)
        {
            manifestId = latest.Id;
        }
        else
        {
            manifestId = Db.InsertWithInt64Identity(new SourceManifestRecord { RootPath = rootPath, ParentManifestId = latest?.Id });
            foreach (var row in rows)
            {
                row.ManifestId = manifestId;
                Db.Insert(row);
            }
        }

        transaction.Commit();
        return new SourceCaptureResult(manifestId, current.Count, skipped, newBlobs, newBytes, rows.Count);
    }

    /// <summary>Path to hash of the whole tree a manifest stands for, through its parents.</summary>
    public Dictionary<string, string> ResolveManifest(long manifestId)
    {
        var chain = new List<long>();
        for (long? id = manifestId; id is { } current; )
        {
            chain.Add(current);
            id = Db.GetTable<SourceManifestRecord>().Where(manifest => manifest.Id == current).Select(manifest => manifest.ParentManifestId).FirstOrDefault();
        }

        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var index = chain.Count - 1; index >= 0; index--)
        {
            var id = chain[index];
            foreach (var row in Db.GetTable<SourceFileRecord>().Where(file => file.ManifestId == id))
            {
                if (row.IsRemoved)
                {
                    files.Remove(row.Path);
                }
                else
                {
                    files[row.Path] = row.Hash;
                }
            }
        }

        return files;
    }

    /// <summary>The files that differ from one manifest to the other, ordinal by path.</summary>
    public IReadOnlyList<ChangedFile> Diff(long fromManifestId, long toManifestId)
    {
        var from = ResolveManifest(fromManifestId);
        var to = ResolveManifest(toManifestId);
        return from.Keys.Union(to.Keys)
            .Select(path => new FileTransition(path, from.GetValueOrDefault(path), to.GetValueOrDefault(path)))
            .Where(change => change.FromHash != change.ToHash)
            .Select(change => new ChangedFile(change.Path, change.Kind))
            .OrderBy(change => change.Path, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Writes a manifest's files under <paramref name="directory"/>. An existing file that differs
    /// is left alone unless <paramref name="overwrite"/>.
    /// </summary>
    public IReadOnlyList<RestoredFile> RestoreAll(long manifestId, string directory, bool overwrite = false, CancellationToken cancellationToken = default)
    {
        var root = Path.GetFullPath(directory);
        var restored = new List<RestoredFile>();
        foreach (var (path, hash) in ResolveManifest(manifestId).OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var target = Path.Combine(root, path);
            var content = ReadBlob(hash);
            if (File.Exists(target) && File.ReadAllBytes(target).AsSpan().SequenceEqual(content))
            {
                restored.Add(new RestoredFile(path, target, true, "already identical"));
                continue;
            }

            if (File.Exists(target) && !overwrite)
            {
                restored.Add(new RestoredFile(path, target, false, RestoredFile.ExistsAndDiffers));
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllBytes(target, content);
            restored.Add(new RestoredFile(path, target, true, "written"));
        }

        return restored;
    }

    /// <summary>The file's bytes as the manifest holds them, or null when it does not hold the path.</summary>
    public byte[]? ReadFileBytes(long manifestId, string path) =>
        ResolveManifest(manifestId).TryGetValue(path.Replace('\\', '/'), out var hash) ? ReadBlob(hash) : null;

    private byte[] ReadBlob(string hash) =>
        Db.GetTable<SourceBlobRecord>().Where(blob => blob.Hash == hash).Select(blob => blob.Content).First();

    private static IEnumerable<string> EnumerateFiles(string directory)
    {
        foreach (var file in Directory.EnumerateFiles(directory))
        {
            yield return file;
        }

        foreach (var child in Directory.EnumerateDirectories(directory))
        {
            if (SkippedFolders.Contains(Path.GetFileName(child)))
            {
                continue;
            }

            foreach (var file in EnumerateFiles(child))
            {
                yield return file;
            }
        }
    }
}
