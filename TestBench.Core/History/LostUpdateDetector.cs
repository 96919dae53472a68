namespace TestBench.Core.History;

public sealed record LostUpdateReport(IReadOnlyList<LostUpdate> LostUpdates, int RunsExamined, IReadOnlyList<string> Agents, string? Note)
{
    /// <summary>
    /// Builds a fresh list on every read.
    /// </summary>
    public IReadOnlyList<LostUpdate> CrossAgent => LostUpdates.Where(update => update.DifferentAgents).ToList();
}

/// <summary>
/// Reads a project's retained states in order and finds every file that was written a second time
/// without the first writer's work being in it: the two-agent write collision made visible.
/// </summary>
public sealed class LostUpdateDetector
{
    public const int DefaultRunLimit = 200;

    private readonly HistoryDatabase _database;

    public LostUpdateDetector(HistoryDatabase database)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
    }

    /// <summary>
    /// <paramref name="projectPath"/> scopes the search to one project's runs; null searches the
    /// whole history and is what a caller asking about a remembered project should not pass.
    /// </summary>
    public LostUpdateReport Detect(string? projectPath = null, int runLimit = DefaultRunLimit)
    {
        var recent = ManifestTimeline.RunsForTimeline(_database, projectPath, runLimit);
        // With fewer than three runs a value cannot be written, replaced and then brought back, so
        // the search is skipped and the report carries the count and a note.
        if (recent.Count < 3)
        {
            return new LostUpdateReport(
                Array.Empty<LostUpdate>(),
                recent.Count,
                Array.Empty<string>(),
                "At least three captured runs are needed before a change can be seen to come back. Run the tests a few more times.");
        }

        var timeline = ManifestTimeline.Build(_database, recent);

        // Every version of every file together with the run that produced it, in the order the runs
        // were taken. Seeded with the state of the first run on the page so an edit that is undone
        // later is seen as the second writer restoring it.
        var versions = new Dictionary<string, List<(string Hash, long? RunId, string? Writer, DateTimeOffset WrittenAt)>>(StringComparer.Ordinal);
        var lost = new List<LostUpdate>();

        // A first run whose manifest has no parent yields no transitions from Build, so its full
        // state has to be read here or its files would have no starting value.
        if (timeline.Count > 0)
        {
            var snapshots = new SourceSnapshotService(_database);
            var first = timeline[0];
            foreach (var (path, hash) in snapshots.ResolveManifest(first.ManifestId))
            {
                versions[path] = new List<(string, long?, string?, DateTimeOffset)>(1)
                {
                    (hash, first.Run.Id, first.Run.Agent, first.FinishedUtc),
                };
            }
        }

        foreach (var entry in timeline)
        {
            foreach (var change in entry.Transitions)
            {
                var returned = change.ToHash;
                if (returned is null)
                {
                    continue; // the file was deleted, and removing work is not what this checker looks for
                }

                if (!versions.TryGetValue(change.Path, out var history))
                {
                    history = new List<(string, long?, string?, DateTimeOffset)>();
                    versions[change.Path] = history;

                    // First run this file appeared in: what it became also says what it was before.
                    if (change.FromHash is not null)
                    {
                        history.Add((change.FromHash, null, null, entry.FinishedUtc));
                    }
                }

                // Using the last place the value appeared, after anything before it has gone: an
                // earlier acceptance is something a later writer set deliberately, which is not a
                // second writer at all, so those copies have to be skipped over.
                var revertedToIndex = history.FindLastIndex(version => string.Equals(version.Hash, returned, StringComparison.Ordinal));
                // Only a match before the newest entry counts: a match at the end means the file
                // already held that value, and no match means the value is new. For example,
                // history A(run 1), B(run 2) and run 3 writing A gives index 0, so run 2's B is
                // reported lost.
                if (revertedToIndex >= 0 && revertedToIndex < history.Count - 1)
                {
                    var writtenBy = history[^1];
                    // A null run id marks a value inferred from a transition's FromHash, not one
                    // any run wrote, so no writer can be blamed and nothing is reported.
                    if (writtenBy.RunId is { } previousRunId)
                    {
                        lost.Add(new LostUpdate(
                            change.Path,
                            previousRunId,
                            writtenBy.Writer,
                            writtenBy.WrittenAt,
                            entry.Run.Id,
                            entry.Run.Agent,
                            entry.FinishedUtc,
                            writtenBy.Hash,
                            returned,
                            history[revertedToIndex].RunId));
                    }
                }

                // Appended after the check so the current run never matches itself; the list keeps
                // every value in run order, repeats included.
                history.Add((returned, entry.Run.Id, entry.Run.Agent, entry.FinishedUtc));
            }
        }

        // Newest overwriting run first; ties keep no guaranteed order because List.Sort is not
        // stable.
        lost.Sort((left, right) => right.OverwritingRunId.CompareTo(left.OverwritingRunId));

        // Agent names are compared without case, so names differing only in letter case are listed
        // once.
        var agents = timeline
            .Select(entry => entry.Run.Agent)
            .Where(agent => !string.IsNullOrWhiteSpace(agent))
            .Select(agent => agent!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(agent => agent, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var note = lost.Count == 0
            ? $"No discarded changes across {timeline.Count} captured run(s)."
            : null;

        return new LostUpdateReport(lost, timeline.Count, agents, note);
    }

    /// <summary>
    /// The discarded changes this run brought back, found by running the whole search and keeping
    /// the ones it overwrote.
    /// </summary>
    public IReadOnlyList<LostUpdate> DetectForRun(long runId, string? projectPath = null, int runLimit = DefaultRunLimit)
    {
        // The whole window is searched because a lost update needs the runs before this one; a run
        // outside the window yields an empty list.
        return Detect(projectPath, runLimit).LostUpdates
            .Where(update => update.OverwritingRunId == runId)
            .ToList();
    }
}
