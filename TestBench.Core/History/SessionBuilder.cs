using TestBench.Core.Model;

namespace TestBench.Core.History;

/// <summary>
/// Turns a flat list of stored runs into <see cref="RunSession"/>s, split on human gaps.
/// </summary>
/// <remarks>
/// A session is a unit of <i>attention</i>, not of work, and the only signal we have for
/// attention is silence. A run you <i>re-opened</i> keeps its original timestamp, so
/// sessions are computed in <b>chronological</b> order.
/// </remarks>
public static class SessionBuilder
{
    /// <summary>
    /// Gets the default idle gap: 45 minutes of silence ends a session.
    /// </summary>
    /// <remarks>
    /// Agent runs are several minutes apart and the human is usually nearby, so a gap of
    /// 45 minutes heals a churn session across one pause without fusing two genuinely
    /// separate sessions; there is no literature behind it, so it is a default and the
    /// parameter exists to be disagreed with.
    /// </remarks>
    public static readonly TimeSpan DefaultIdleGap = TimeSpan.FromMinutes(45);

    /// <summary>
    /// Builds the sessions for a project's recorded history.
    /// </summary>
    /// <param name="database">The history store.</param>
    /// <param name="projectPath">Restricts to one project; <c>null</c> for the whole store.</param>
    /// <param name="runLimit">Bounds the read, same as every other history surface in the tool.</param>
    /// <param name="idleGap">
    /// The gap that ends a session; <c>null</c> = <see cref="DefaultIdleGap"/>.
    /// </param>
    public static IReadOnlyList<RunSession> Build(
        HistoryDatabase database,
        string? projectPath = null,
        int runLimit = 200,
        TimeSpan? idleGap = null)
    {
        ArgumentNullException.ThrowIfNull(database);
        // The gap is a strict greater-than in the walk below, so runs exactly 45 minutes apart
        // stay in one session.
        var gap = idleGap ?? DefaultIdleGap;

        var recorded = ManifestTimeline.RunsForTimeline(database, projectPath, runLimit);
        if (recorded.Count == 0)
        {
            // An empty store yields no sessions rather than one empty session, because RunSession
            // indexes Entries[0].
            return Array.Empty<RunSession>();
        }

        // ManifestTimeline.Build pairs each run with the file transitions of its manifest.
        var timeline = ManifestTimeline.Build(database, recorded);

        var store = new RunHistoryStore(database);

        // ---- Per-run entries: the diff against the previous run. ----
        var entries = new List<SessionEntry>();
        // Null marks the first run, which Compare treats as having no diff rather than as
        // everything new.
        IReadOnlyList<TestResultRecord>? previousResults = null;
        foreach (var entry in timeline)
        {
            // Results are fetched per run, and each run is diffed against the run just before it
            // in the timeline, even across a session gap.
            var current = store.ResultsFor(entry.Run.Id);
            var (broke, fixedTests, outputChanged) = Compare(previousResults, current);

            entries.Add(new SessionEntry(entry.Run, broke, fixedTests, outputChanged, entry.Transitions));
            // The diff chain runs over all entries before sessions are cut, so a session's first
            // run still diffs against the last run of the previous session.
            previousResults = current;
        }

        // ---- Chronological gap walk. ----
        var sessions = new List<RunSession>();
        var bucket = new List<SessionEntry>();

        foreach (var entry in entries)
        {
            // The gap is measured from the latest run in the bucket, not its first, so a long
            // session of closely spaced runs never splits.
            if (bucket.Count > 0 && entry.FinishedUtc - bucket[^1].FinishedUtc > gap)
            {
                // Indices are one-based because the count is taken before the new session is
                // added.
                sessions.Add(Create(sessions.Count + 1, bucket));
                bucket = new List<SessionEntry>();
            }

            bucket.Add(entry);
        }

        // The last bucket has no following gap to close it, so it is flushed here.
        if (bucket.Count > 0)
        {
            sessions.Add(Create(sessions.Count + 1, bucket));
        }

        return sessions;
    }

    private static RunSession Create(int index, List<SessionEntry> entries)
    {
        // Agents are de-duplicated ignoring case, so "Copilot" and "copilot" count once; the
        // spelling kept is whichever comes first.
        var agents = entries
            .Select(entry => entry.Run.Agent)
            .Where(agent => !string.IsNullOrWhiteSpace(agent))
            .Select(agent => agent!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The bucket is copied so the session does not share the builder's list.
        return new RunSession(index, entries.ToList(), agents);
    }

    // ---- What the diff between two runs actually was ----
    // Dictionary lookups per test, not a nested loop — a 6,000-test suite would otherwise
    // do millions of comparisons to say "nothing changed".

    private static (List<TestStatusChange> Broke, List<TestStatusChange> Fixed, List<string> OutputChanged) Compare(
        IReadOnlyList<TestResultRecord>? before,
        IReadOnlyList<TestResultRecord> after)
    {
        var broke = new List<TestStatusChange>();
        var fixedTests = new List<TestStatusChange>();
        var outputChanged = new List<string>();

        // With no prior run there is nothing to break from or fix, so all three lists come back
        // empty.
        if (before is null)
        {
            return (broke, fixedTests, outputChanged);
        }

        var previousByName = TestResultGrouping.ByName(before);
        var currentByName = TestResultGrouping.ByName(after);

        // Tests present only in the previous run are never visited, so a removed test counts as
        // neither broken nor fixed.
        foreach (var current in currentByName.Values)
        {
            if (!previousByName.TryGetValue(current.FullyQualifiedName, out var prior))
            {
                continue; // New this run — no prior status to break from or fix to.
            }

            // Only Passed counts as passing; a move between two non-passing statuses, such as
            // Failed to Skipped, lands in the output check instead.
            var wasPassing = prior.Status == (int)TestStatus.Passed;
            var isPassing = current.Status == (int)TestStatus.Passed;

            if (wasPassing && !isPassing)
            {
                broke.Add(new TestStatusChange(current.FullyQualifiedName, ((TestStatus)prior.Status).ToString(), ((TestStatus)current.Status).ToString()));
            }
            else if (!wasPassing && isPassing)
            {
                fixedTests.Add(new TestStatusChange(current.FullyQualifiedName, ((TestStatus)prior.Status).ToString(), ((TestStatus)current.Status).ToString()));
            }
            else if (!string.Equals(prior.Output ?? string.Empty, current.Output ?? string.Empty, StringComparison.Ordinal))
            {
                // Same status, different message.
                outputChanged.Add(current.FullyQualifiedName);
            }
        }

        // Sorted so that output-changed names appear in a stable order whatever the dictionary
        // order was.
        outputChanged.Sort(StringComparer.Ordinal);
        return (broke, fixedTests, outputChanged);
    }
}
