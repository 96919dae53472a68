using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TestBench.Core.Impact;

/// <summary>
/// Persists an <see cref="ImpactMap"/> so a Review is not a cold build every
/// time.
///
/// Stored under the product's own directory, deliberately outside the
/// repository.
/// </summary>
/// <remarks>
/// <para>
/// The cache never records "n tests, m types". It records what the map was
/// built <em>from</em> — a hash per source file — and is only trusted when
/// that set still matches the working tree. Counting instead would let a
/// renamed test keep a stale map, which is exactly the state this whole
/// feature exists to stop lying about.
/// </para>
/// </remarks>
public sealed class ImpactMapCache
{
    /// <summary>
    /// File name used when no project path is available to key the cache on.
    /// Invocations that have no project loaded still need <em>some</em> slot
    /// to read, or they could never find what earlier invocations saved.
    /// </summary>
    public const string DefaultFileName = "impact-map.json";

    /// <summary>
    /// Chooses the cache file for <paramref name="projectPath"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Keyed per project, not one shared file.</b> A single shared file
    /// would make two projects on one machine evict each other's maps and
    /// force a cold rebuild on every alternation. The hash is over the
    /// <em>full path</em>, so same-named projects elsewhere on the same
    /// machine do not share a slot either.
    /// </para>
    /// <para>
    /// Null or blank → <see cref="DefaultFileName"/> in the product root, for
    /// the invocations that genuinely have no project loaded.
    /// </para>
    /// </remarks>
    public static string DefaultPath(string? projectPath = null)
    {
        if (string.IsNullOrWhiteSpace(projectPath))
        {
            return Path.Combine(TestBenchPaths.Root, DefaultFileName);
        }

        // The path is lowercased before hashing, so paths that differ only in case share one slot;
        // only the first 8 hex characters (32 bits) of the digest are kept.
        var key = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(projectPath).ToLowerInvariant())))[..8];

        return Path.Combine(TestBenchPaths.Root, $"impact-map-{key}.json");
    }

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = false,
    };

    /// <summary>
    /// Hashes a set of source files for use with <see cref="TryLoad"/>.
    /// </summary>
    /// <remarks>
    /// Files are hashed by content, not timestamp, and keyed by their path
    /// <em>normalised to forward slashes</em>. A build can touch files without
    /// changing them, which would otherwise invalidate a good map on every
    /// save; and the normalised key matches what <see cref="ImpactMap"/>
    /// compares against.
    /// </remarks>
    public static Dictionary<string, string> HashFiles(IEnumerable<string> files)
    {
        ArgumentNullException.ThrowIfNull(files);

        // Keys are compared exactly, so two paths differing only in case keep a hash each.
        var hashes = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var file in files)
        {
            try
            {
                // A file that no longer exists is left out rather than hashed as empty, so
                // deleting a file changes the count and invalidates the cache.
                if (!File.Exists(file))
                {
                    continue;
                }

                // The key is normalised to forward slashes so it lines up with the keys stored on
                // save and with the paths ImpactMap compares.
                hashes[ImpactMap.Normalize(file)] =
                    Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)));
            }
            catch (IOException)
            {
                // A file that cannot be read mid-build is one save away from
                // changing again. Drop it from the hashes rather than guess.
            }
        }

        return hashes;
    }

    /// <summary>
    /// Loads a map only if its source set is byte-for-byte the one it was
    /// built from.
    /// </summary>
    /// <param name="cachePath">Usually <see cref="DefaultPath"/>.</param>
    /// <param name="currentHashes">From <see cref="HashFiles"/> over the working tree.</param>
    /// <param name="reason">
    /// Why the cache was not usable, in plain language.
    /// </param>
    public static ImpactMap? TryLoad(
        string cachePath,
        IReadOnlyDictionary<string, string> currentHashes,
        out string? reason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cachePath);
        ArgumentNullException.ThrowIfNull(currentHashes);

        if (!File.Exists(cachePath))
        {
            reason = "No impact map has been built yet.";
            return null;
        }

        CacheDocument? document;

        try
        {
            document = JsonSerializer.Deserialize<CacheDocument>(File.ReadAllText(cachePath), SerializerOptions);
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            reason = "The impact map cache is unreadable.";
            return null;
        }

        // Every document field is nullable, so JSON with a missing property deserialises without
        // error and has to be rejected here.
        if (document?.Hashes is null || document.TestDependencies is null || document.TypesByFile is null)
        {
            reason = "The impact map cache is incomplete.";
            return null;
        }
        // Comparing counts first, together with the per-file loop below, means the stored and
        // current sets must match exactly in both directions, not merely overlap.
        if (document.Hashes.Count != currentHashes.Count)
        {
            reason = $"Source set changed ({currentHashes.Count} files now, {document.Hashes.Count} when built).";
            return null;
        }

        foreach (var (file, hash) in currentHashes)
        {
            // Lookup goes through the deserialised dictionary, whose comparer is the default
            // ordinal one, so a stored key that differs from the current one only in case counts
            // as changed.
            if (!document.Hashes.TryGetValue(file, out var stored) ||
                !string.Equals(stored, hash, StringComparison.Ordinal))
            {
                reason = $"'{Path.GetFileName(file)}' changed since the map was built.";
                return null;
            }
        }

        reason = null;
        // The rebuilt dictionaries use ordinal comparers, matching the exact path and type
        // comparisons that ImpactMap performs.
        return new ImpactMap(
            document.TestDependencies.ToDictionary(
                pair => pair.Key, pair => (IReadOnlyCollection<string>)pair.Value, StringComparer.Ordinal),
            document.TypesByFile.ToDictionary(
                pair => pair.Key, pair => (IReadOnlyCollection<string>)pair.Value, StringComparer.Ordinal));
    }

    /// <summary>
    /// Saves a map alongside the hashes of the sources it was built from.
    /// </summary>
    public static void Save(
        string cachePath,
        ImpactMap map,
        IReadOnlyDictionary<string, string> hashes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cachePath);
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(hashes);

        // The path is made absolute first, so a bare file name resolves to the current directory
        // instead of giving an empty directory.
        var directory = Path.GetDirectoryName(Path.GetFullPath(cachePath));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var document = new CacheDocument
        {
            Hashes = hashes.ToDictionary(
                pair => pair.Key, pair => pair.Value, StringComparer.Ordinal),
            TestDependencies = map.TestDependencies.ToDictionary(
                pair => pair.Key, pair => pair.Value.ToList(), StringComparer.Ordinal),
            TypesByFile = map.TypesByFile.ToDictionary(
                pair => pair.Key, pair => pair.Value.ToList(), StringComparer.Ordinal),
        };

        // This writes straight to the target, not through a temporary file; an interrupted write
        // leaves invalid JSON, which TryLoad reports as unreadable.
        File.WriteAllText(cachePath, JsonSerializer.Serialize(document, SerializerOptions));
    }

    private sealed class CacheDocument
    {
        public Dictionary<string, string>? Hashes { get; set; }

        public Dictionary<string, List<string>>? TestDependencies { get; set; }

        public Dictionary<string, List<string>>? TypesByFile { get; set; }
    }
}
