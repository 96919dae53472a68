using LinqToDB;

namespace TestBench.Core.History;

/// <summary>
/// One file's value before a run and after it; a null hash means the file did not exist.
/// </summary>
public sealed record FileTransition(string Path, string? FromHash, string? ToHash)
{
    public SourceChangeKind Kind => (FromHash, ToHash) switch
    {
        (null, not null) => SourceChangeKind.Added,
        (not null, null) => SourceChangeKind.Removed,
        _ => SourceChangeKind.Modified,
    };

    public override string ToString() => new ChangedFile(Path, Kind).ToString();
}

/// <summary>
/// One of a project's runs and what it changed along the way: the values a file held before the run
/// and after it.
/// </summary>
/// <param name="Run">The run whose writes this entry shows.</param>
/// <param name="ManifestId">The manifest this run was pointed at, kept so an answer can name it.</param>
public sealed record TimelineEntry(RunRecord Run, long ManifestId, IReadOnlyList<FileTransition> Transitions)
{
    /// <summary>
    /// When the run finished, which places it in the order the runs were taken.
    /// </summary>
    public DateTimeOffset FinishedUtc => new(Run.FinishedUtcTicks, TimeSpan.Zero);
}

/// <summary>
/// Orders a project's captured states and works out what each run left behind.
///
/// A run whose manifest is a delta on the previous run's manifest is applied directly to the
/// previous state; any other run has its manifest resolved in full and compared with the previous
/// state.
/// </summary>
public static class ManifestTimeline
{
    /// <summary>
    /// <paramref name="runsOldestFirst"/> is what <see cref="RunsForTimeline"/> returns, in
    /// chronological order. Runs without a manifest are skipped.
    /// </summary>
    public static IReadOnlyList<TimelineEntry> Build(HistoryDatabase database, IReadOnlyList<RunRecord> runsOldestFirst)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(runsOldestFirst);

        var snapshots = new SourceSnapshotService(database);
        var entries = new List<TimelineEntry>(runsOldestFirst.Count);
        Dictionary<string, string>? previous = null;
        long? previousManifestId = null;

        foreach (var run in runsOldestFirst)
        {
            if (run.ManifestId is not { } manifestId)
            {
                continue;
            }

            // While a project is run repeatedly with nothing changing, the history adds a run that
            // points at the manifest the one before it used. There is nothing to work out there: the
            // tree did not move. An entry of its own is still kept, because dropping it would make a
            // session's list disagree with a run count the user can see; it simply has nothing
            // attributable to say.
            if (previous is not null && previousManifestId == manifestId)
            {
                entries.Add(new TimelineEntry(run, manifestId, Array.Empty<FileTransition>()));
                continue;
            }

            Dictionary<string, string> after;
            List<FileTransition> transitions;
            // The delta shortcut needs a known previous state and a manifest whose parent is the
            // previous manifest. A manifest with no parent compares null with a non-null id and
            // falls to a full resolve.
            if (previous is not null && ParentOf(database, manifestId) == previousManifestId)
            {
                // A run whose manifest sits directly on the previous run's manifest holds only the
                // files it added, changed, or took out, so its state is the previous run's state with
                // those applied. This avoids reading the chain again for every run.
                after = new Dictionary<string, string>(previous, StringComparer.Ordinal);
                transitions = ApplyDelta(database, manifestId, after);
            }
            else
            {
                after = snapshots.ResolveManifest(manifestId);
                // The first kept run has nothing to compare with, so it records no transitions,
                // only its state.
                transitions = previous is null ? new List<FileTransition>() : DiffStates(previous, after);
            }

            // Ordinal path order keeps the transition list the same whichever path, delta or diff,
            // produced it.
            transitions.Sort((left, right) => string.CompareOrdinal(left.Path, right.Path));

            entries.Add(new TimelineEntry(run, manifestId, transitions));
            // The state is carried forward, so a skipped repeat of a manifest leaves it unchanged
            // for the next run.
            previous = after;
            previousManifestId = manifestId;
        }

        return entries;
    }

    private static List<FileTransition> ApplyDelta(HistoryDatabase database, long manifestId, Dictionary<string, string> state)
    {
        var transitions = new List<FileTransition>();
        var files = database.Connection.GetTable<SourceFileRecord>()
            .Where(file => file.ManifestId == manifestId);

        foreach (var file in files)
        {
            if (file.IsRemoved)
            {
                // A removal of a path that was not present changes nothing and records no
                // transition.
                if (state.Remove(file.Path, out var previous))
                {
                    transitions.Add(new FileTransition(file.Path, previous, null));
                }
                continue;
            }

            state.TryGetValue(file.Path, out var before);
            // A delta row repeating the value the file already had is not reported as a change.
            if (!string.Equals(before, file.Hash, StringComparison.Ordinal))
            {
                transitions.Add(new FileTransition(file.Path, before, file.Hash));
                state[file.Path] = file.Hash;
            }
        }

        return transitions;
    }

    private static List<FileTransition> DiffStates(Dictionary<string, string> before, Dictionary<string, string> after)
    {
        var transitions = new List<FileTransition>();

        foreach (var (path, hash) in before)
        {
            if (!after.TryGetValue(path, out var counterpart))
            {
                transitions.Add(new FileTransition(path, hash, null));
            }
            else if (!string.Equals(hash, counterpart, StringComparison.Ordinal))
            {
                transitions.Add(new FileTransition(path, hash, counterpart));
            }
        }

        foreach (var (path, hash) in after)
        {
            if (!before.ContainsKey(path))
            {
                transitions.Add(new FileTransition(path, null, hash));
            }
        }

        return transitions;
    }

    private static long? ParentOf(HistoryDatabase database, long manifestId)
    {
        return database.Connection.GetTable<SourceManifestRecord>()
            .Where(manifest => manifest.Id == manifestId)
            .Select(manifest => manifest.ParentManifestId)
            .FirstOrDefault();
    }

    /// <summary>
    /// The most recent runs of a project that carry a source manifest, oldest first.
    ///
    /// Only runs taken under the same project root as the newest run are kept. The runs taken before
    /// capture existed carry no manifest at all, so they are left out instead of ending the walk at
    /// them.
    /// </summary>
    public static IReadOnlyList<RunRecord> RunsForTimeline(HistoryDatabase database, string? projectPath = null, int limit = 200)
    {
        ArgumentNullException.ThrowIfNull(database);

        var table = database.Connection.GetTable<RunRecord>()
            .Where(run => run.ManifestId != null);
        var full = ProjectLocator.NormalizeForHistory(projectPath);
        if (full is not null)
        {
            table = table.Where(run => run.ProjectPath == full);
        }

        // At least two runs are fetched even for a smaller limit, so there is always something to
        // compare.
        var newestFirst = table.OrderByDescending(run => run.Id).Take(Math.Max(limit, 2)).ToList();
        if (newestFirst.Count == 0)
        {
            return Array.Empty<RunRecord>();
        }

        // Which project root a manifest was taken under decides which runs are kept: only those
        // taken under the newest run's root.
        var rootByManifest = database.Connection.GetTable<SourceManifestRecord>()
            .Select(manifest => new { manifest.Id, manifest.RootPath })
            .ToDictionary(manifest => manifest.Id, manifest => manifest.RootPath);

        // The newest run whose manifest has a known root decides; if none has one, newestRoot is
        // null and only runs without a known root pass the filter.
        var newestRoot = newestFirst
            .Select(run => rootByManifest.GetValueOrDefault(run.ManifestId!.Value))
            .FirstOrDefault(root => root is not null);

        // Reversed so the caller receives runs oldest first, the order Build expects.
        newestFirst.Reverse();
        return newestFirst
            .Where(run => string.Equals(rootByManifest.GetValueOrDefault(run.ManifestId!.Value), newestRoot, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }
}
