using System.Security.Cryptography;
using System.Text;
using LinqToDB;
using TestBench.Core.Model;

namespace TestBench.Core.History;

/// <summary>
/// Persists <see cref="TestRun"/>s to the history database and answers questions about their
/// history. Each executed run is stored as it happened, and nothing is recomputed on demand.
/// </summary>
/// <remarks>
/// Deduplication ("run coalescing") lives on <see cref="SaveRun"/>: when a run's fingerprint
/// matches a run already saved in full against the same snapshot, the new row records only
/// metadata and points, via <see cref="RunRecord.IdenticalToRunId"/>, back at the run that
/// already holds the results. <see cref="ResultsFor"/> resolves that pointer.
/// </remarks>
public sealed class RunHistoryStore
{
    /// <summary>
    /// The percentage by which a passing test's latest time must exceed the median of its prior
    /// passing times before <see cref="TimingSummary.IsRegression"/> is set. 25% means, e.g., a
    /// 5 ms test that suddenly takes 6.5 ms is a regression; one that takes 6 ms is not. A
    /// test with fewer than three prior passing observations has no reliable baseline and is
    /// never flagged.
    /// </summary>
    public const double DefaultRegressionThresholdPercent = 25.0;

    private readonly HistoryDatabase _database;

    /// <summary>
    /// The cap on how many recent result rows <see cref="Timing"/>, <see cref="Explain"/> and
    /// <see cref="FindLastRunWhereTestPassed"/> read when joining <c>TestResults</c> to their run,
    /// so a per-test query does not re-scan the entire history.
    /// </summary>
    private const int RowWindow = 2000;

    public RunHistoryStore(HistoryDatabase database)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
    }

    /// <summary>
    /// Saves a finished run and returns its new <see cref="RunRecord.Id"/>.
    /// </summary>
    /// <param name="projectPath">Absolute path of the solution or project the run ran against.</param>
    /// <param name="didBuild">
    /// <see langword="true"/> when this run wrote project outputs, which makes its timings
    /// non-comparable (they include compile-on-first-run cost). Marked unreliable rather than
    /// excluded so the history stays an honest record of what happened.
    /// </param>
    /// <param name="manifestId">
    /// The <see cref="SourceManifestRecord.Id"/> of the source snapshot this run was correlated with, or
    /// <see langword="null"/> when snapshotting was off. When non-<see langword="null"/> and this
    /// run's <see cref="ComputeResultsFingerprint"/> matches a run already saved in full against
    /// the same snapshot, the new run is saved as a <i>metadata-only</i> run: it records its own
    /// id and timings plus a pointer back to that earlier run (see
    /// <see cref="RunRecord.IdenticalToRunId"/>), but its results are not re-inserted into
    /// <c>TestResults</c>.
    /// </param>
    /// <param name="agent">Free-text attribution — see <see cref="RunRecord.Agent"/>.</param>
    /// <param name="note">Free-text hypothesis / comment for this run — see <see cref="RunRecord.Note"/>.</param>
    public long SaveRun(TestRun run, string projectPath, bool didBuild,
        long? manifestId, string? agent = null, string? note = null)
    {
        ArgumentNullException.ThrowIfNull(run);

        var db = _database.Connection;
        // Everything written by this method is committed together at the end. If anything throws
        // first, disposing the transaction leaves nothing behind.
        using var transaction = db.BeginTransaction();

        // The fingerprint is stored on every run, including metadata-only ones. Only rows whose
        // IdenticalToRunId is null are candidates, so a pointer always leads to a run that holds
        // its own results, never to another pointer.
        var fingerprint = ComputeResultsFingerprint(run);

        // Coalesce only against a run saved in full against the same snapshot with the identical
        // fingerprint; runs without a snapshot are never coalesced.
        var existingRunId = manifestId is null
            ? null
            : db.GetTable<RunRecord>()
                .Where(existing => existing.ResultsFingerprint == fingerprint
                    && existing.ManifestId == manifestId
                    && existing.IdenticalToRunId == null)
                .OrderBy(existing => existing.Id)
                .Select(existing => (long?)existing.Id)
                .FirstOrDefault();

        // The run row goes in first so its generated id is available as the RunId of every result
        // row below. The transaction opened above keeps a run row from being committed without its
        // results.
        var runId = db.InsertWithInt64Identity(new RunRecord
        {
            RunGuid = run.RunId.ToString("N"),
            StartedUtcTicks = run.Started.UtcDateTime.Ticks,
            FinishedUtcTicks = run.Finished.UtcDateTime.Ticks,
            Command = run.Command,
            Configuration = run.Configuration,
            ProjectPath = projectPath,
            ExitCode = run.ExitCode,
            DidBuild = didBuild,
            ManifestId = manifestId,
            Passed = run.Passed,
            Failed = run.Failed,
            Skipped = run.Skipped,
            Agent = agent,
            Note = note,
            ResultsFingerprint = fingerprint,
            IdenticalToRunId = existingRunId
        });

        // A metadata-only run records no TestResults rows: its results are already present under
        // IdenticalToRunId.
        if (existingRunId == null)
        {
            // This loop inserts one row per entry in run.Tests. If a name appears more than once,
            // it gets several rows under the same RunId, and the readers merge them with
            // TestResultGrouping.
            foreach (var test in run.Tests)
            {
                db.Insert(new TestResultRecord
                {
                    RunId = runId,
                    FullyQualifiedName = test.FullyQualifiedName,
                    DisplayName = test.DisplayName,
                    Status = (int)test.Status,
                    DurationMs = test.Duration.TotalMilliseconds,
                    Output = test.Output,
                    ErrorMessage = test.ErrorMessage,
                    StackTrace = test.StackTrace
                });
            }
        }

        transaction.Commit();
        return runId;
    }

    /// <summary>
    /// Returns up to <paramref name="limit"/> of the most recent runs, newest first.
    /// </summary>
    public IReadOnlyList<RunRecord> RecentRuns(int limit = 20)
    {
        var db = _database.Connection;
        return db.GetTable<RunRecord>()
            .OrderByDescending(run => run.Id)
            .Take(limit)
            .ToList();
    }

    /// <summary>The most recent run, or <see langword="null"/> when the store is empty.</summary>
    public RunRecord? LatestRun()
    {
        var db = _database.Connection;
        return db.GetTable<RunRecord>()
            .OrderByDescending(run => run.Id)
            .FirstOrDefault();
    }

    /// <summary>
    /// Attaches a note to a saved run after the run has already been recorded. Returns
    /// <see langword="false"/> when the run does not exist.
    /// </summary>
    public bool SetNote(long runId, string note)
    {
        ArgumentNullException.ThrowIfNull(note);

        var db = _database.Connection;
        var updatedCount = db.GetTable<RunRecord>()
            .Where(run => run.Id == runId)
            .Set(record => record.Note, note)
            .Update();
        // Update returns the number of affected rows, so zero means no run had this id.
        return updatedCount > 0;
    }

    /// <summary>
    /// Finds the most recent run in which no test failed and at least one test passed.
    /// <paramref name="projectPath"/> is normalised first (see
    /// <see cref="ProjectLocator.NormalizeForHistory"/>) so how the caller spelled the path does
    /// not decide whether its baseline is found.
    /// </summary>
    public RunRecord? FindLastFullyPassingRun(string? projectPath = null)
    {
        var db = _database.Connection;
        var query = db.GetTable<RunRecord>()
            .Where(run => run.Failed == 0 && run.Passed > 0);

        // A null path adds no project filter, so the newest fully passing run of any project is
        // returned.
        var fullPath = ProjectLocator.NormalizeForHistory(projectPath);
        if (fullPath is not null)
        {
            query = query.Where(run => run.ProjectPath == fullPath);
        }

        return query.OrderByDescending(run => run.Id).FirstOrDefault();
    }

    /// <summary>
    /// Finds the most recent run in which the test with the given fully-qualified name passed,
    /// judging all rows of that name within one run together via
    /// <see cref="TestResultGrouping.Worst"/>.
    /// </summary>
    /// <remarks>
    /// When the read hits <see cref="RowWindow"/> rows, the oldest run group in the window may be
    /// partial and is dropped — see <see cref="QueryRowsForTest"/>.
    /// </remarks>
    public RunRecord? FindLastRunWhereTestPassed(string fullyQualifiedName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fullyQualifiedName);

        var db = _database.Connection;
        var rows = QueryRowsForTest(fullyQualifiedName, RowWindow, out var truncated);
        // The groups are ordered newest run first, so the first passing group found below is the
        // most recent passing run.
        var groups = rows.GroupBy(row => row.RunId).OrderByDescending(group => group.Key).ToList();
        // With a 2000-row window, the oldest run in the window may have rows left outside it.
        // Judging such a partial group by Worst could report a pass for a run whose missing rows
        // failed, so it is dropped. A lone group is kept so that there is still something to
        // judge.
        if (truncated && groups.Count > 1)
        {
            groups.RemoveAt(groups.Count - 1);
        }

        var passedRunId = groups
            .Where(group => TestResultGrouping.Worst(group.Select(row => (TestStatus)row.Status)) == TestStatus.Passed)
            .Select(group => (long?)group.Key)
            .FirstOrDefault();
        // The matching run row is fetched separately because the rows read above carry only the
        // run id, status and duration.
        return passedRunId is null
            ? null
            : db.GetTable<RunRecord>().FirstOrDefault(run => run.Id == passedRunId.Value);
    }

    /// <summary>
    /// Reads the newest <paramref name="window"/> result rows for one test name, joined to their
    /// run. The caller decides whether to drop the possibly partial oldest run group — see the
    /// <paramref name="truncated"/> out parameter.
    /// </summary>
    private List<TestRowForRun> QueryRowsForTest(string fullyQualifiedName, int window, out bool truncated)
    {
        var db = _database.Connection;
        var rows = db.GetTable<TestResultRecord>()
            .Join(
                db.GetTable<RunRecord>(),
                result => result.RunId,
                run => run.IdenticalToRunId ?? run.Id,
                (result, run) => new { result, run })
            .Where(h => h.result.FullyQualifiedName == fullyQualifiedName)
            .OrderByDescending(h => h.run.Id)
            .Select(h => new TestRowForRun(h.run.Id, h.result.Status, h.result.DurationMs))
            .Take(window)
            .ToList();
        // A full window means older rows may have been cut off, so the oldest run group may hold
        // only some of its rows. A history of exactly window rows is also treated as truncated.
        truncated = rows.Count == window;
        return rows;
    }

    /// <summary>
    /// Compares two runs and reports which tests changed status (pass→fail is a regression,
    /// fail→pass a fix), which exist in only one of them (new or vanished coverage), which
    /// produced different output, and which source files changed between their snapshots.
    /// </summary>
    /// <remarks>
    /// Compares the per-name results merged by <see cref="TestResultGrouping.ByName"/>, so a name
    /// attempted more than once in a run is one logical test.
    /// Refuses a cross-project comparison up front rather than producing a meaningless diff when
    /// both run ids belong to different solutions or projects.
    /// </remarks>
    public RunComparison CompareRuns(long runIdA, long runIdB)
    {
        var projectPathA = ProjectPathFor(runIdA);
        var projectPathB = ProjectPathFor(runIdB);
        // A run that does not exist, or that has no path, skips this check. The paths are compared
        // case-insensitively.
        if (projectPathA is not null && projectPathB is not null
            && !string.Equals(projectPathA, projectPathB, StringComparison.OrdinalIgnoreCase))
        {
            return new RunComparison(runIdA, runIdB,
                Array.Empty<TestStatusChange>(), Array.Empty<TestStatusChange>(),
                Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(),
                Array.Empty<ChangedFile>(),
                $"Not compared: run {runIdA} belongs to '{projectPathA}' but run {runIdB} belongs to " +
                $"'{projectPathB}'. Runs can only be compared within one project.");
        }

        var before = TestResultGrouping.ByName(ResultsFor(runIdA));
        var after = TestResultGrouping.ByName(ResultsFor(runIdB));

        var regressions = new List<TestStatusChange>();
        var fixes = new List<TestStatusChange>();
        var outputChanges = new List<string>();

        foreach (var (name, beforeTest) in before)
        {
            // A name present only in run A is reported through removedTests below, so it is
            // skipped here.
            if (!after.TryGetValue(name, out var afterTest))
            {
                continue;
            }

            // The status here is the merged status from ByName. Any non-passing status, such as
            // failed or skipped, counts as "not passing", so skipped→passed is listed as a fix.
            var wasPassing = beforeTest.Status == (int)TestStatus.Passed;
            var isPassing = afterTest.Status == (int)TestStatus.Passed;

            if (wasPassing && !isPassing)
            {
                regressions.Add(new TestStatusChange(name, Describe(beforeTest.Status), Describe(afterTest.Status)));
            }
            else if (!wasPassing && isPassing)
            {
                fixes.Add(new TestStatusChange(name, Describe(beforeTest.Status), Describe(afterTest.Status)));
            }

            // A null output and an empty output count as equal, so a test only changes verdict
            // here when its text actually differs.
            if (!string.Equals(beforeTest.Output ?? string.Empty, afterTest.Output ?? string.Empty, StringComparison.Ordinal))
            {
                outputChanges.Add(name);
            }
        }

        // Ordinal sorting gives the same list order on every machine and culture.
        var addedTests = after.Keys.Where(name => !before.ContainsKey(name)).OrderBy(n => n, StringComparer.Ordinal).ToList();
        var removedTests = before.Keys.Where(name => !after.ContainsKey(name)).OrderBy(n => n, StringComparer.Ordinal).ToList();

        // What changed in the source snapshot between these two runs, even when no test changed
        // verdict. Empty (not an error) when either run predates source capture.
        var changedFiles = ChangedFilesBetween(runIdA, runIdB);

        return new RunComparison(runIdA, runIdB, regressions, fixes,
            addedTests, removedTests, outputChanges.OrderBy(n => n, StringComparer.Ordinal).ToList(),
            changedFiles);
    }

    /// <summary>
    /// The source files that differ between the two runs' captured snapshots, or an empty list
    /// when either run has no <see cref="RunRecord.ManifestId"/>.
    /// </summary>
    public IReadOnlyList<ChangedFile> ChangedFilesBetween(long runIdA, long runIdB)
    {
        var snapshotA = ManifestFor(runIdA);
        var snapshotB = ManifestFor(runIdB);
        if (snapshotA is null || snapshotB is null)
        {
            return Array.Empty<ChangedFile>();
        }

        // Diff receives the snapshot ids in A→B order, so swapping the two runs reverses the
        // direction of the diff.
        return new SourceSnapshotService(_database).Diff(snapshotA.Value, snapshotB.Value);
    }

    /// <summary>
    /// The snapshot a run was correlated with, or <see langword="null"/> when it predates source
    /// capture, ran with snapshotting off, or does not exist.
    /// </summary>
    public long? ManifestFor(long runId)
    {
        var db = _database.Connection;
        return db.GetTable<RunRecord>()
            .Where(run => run.Id == runId)
            .Select(run => run.ManifestId)
            .FirstOrDefault();
    }

    private string? ProjectPathFor(long runId)
    {
        var db = _database.Connection;
        return db.GetTable<RunRecord>()
            .Where(run => run.Id == runId)
            .Select(run => run.ProjectPath)
            .FirstOrDefault();
    }

    private static string Describe(int status)
    {
        return ((TestStatus)status).ToString();
    }

    /// <summary>
    /// The result rows of a run, ordered by name. A metadata-only run points at a fully-saved run
    /// with identical results (<see cref="RunRecord.IdenticalToRunId"/> — see
    /// <see cref="SaveRun"/>) rather than holding its own <see cref="TestResultRecord"/> rows;
    /// that pointer is resolved here.
    /// </summary>
    public IReadOnlyList<TestResultRecord> ResultsFor(long runId)
    {
        var db = _database.Connection;
        var sourceRunId = db.GetTable<RunRecord>()
            .Where(run => run.Id == runId)
            .Select(run => run.IdenticalToRunId)
            .FirstOrDefault() ?? runId;
        return db.GetTable<TestResultRecord>()
            .Where(result => result.RunId == sourceRunId)
            .OrderBy(result => result.FullyQualifiedName)
            .ToList();
    }

    /// <summary>
    /// Concatenates (name, status, output, error) per test in ordinal name order, tab-separated
    /// with one line per test, then SHA-256-hashes it so the stored fingerprint is a fixed 64 hex
    /// chars regardless of how much output a suite produced.
    /// </summary>
    private static string ComputeResultsFingerprint(TestRun run)
    {
        var builder = new StringBuilder();
        // The tests are sorted by ordinal name so the same results always hash the same, whatever
        // order the runner reported them in. Duration is left out, so two runs that differ only in
        // timing get the same fingerprint.
        foreach (var test in run.Tests.OrderBy(test => test.FullyQualifiedName, StringComparer.Ordinal))
        {
            builder.Append(test.FullyQualifiedName)
                .Append('\t')
                .Append((int)test.Status)
                .Append('\t')
                .Append(test.Output ?? string.Empty)
                .Append('\t')
                .Append(test.ErrorMessage ?? string.Empty)
                .Append('\n');
        }

        var encoded = Encoding.UTF8.GetBytes(builder.ToString());
        var hash = SHA256.HashData(encoded);
        // The hex is uppercase, and the coalescing lookup in SaveRun compares it as an exact
        // string. Any change to this format or to the fields hashed stops new runs from matching
        // the fingerprints already stored.
        return Convert.ToHexString(hash); // X2 uppercase — 64 chars
    }

    /// <summary>
    /// Summarises how a test's duration has moved across its recorded history — median baseline
    /// versus latest, with a regression flag when the latest run is materially slower (see
    /// <see cref="DefaultRegressionThresholdPercent"/>). Returns <see langword="null"/> when the
    /// test has no passing history.
    /// </summary>
    /// <remarks>
    /// Reads at most <see cref="RowWindow"/> recent result rows, skipping runs that built. When
    /// the window is full, the possibly partial oldest run group is dropped (same policy as
    /// <see cref="FindLastRunWhereTestPassed"/>).
    /// </remarks>
    public TimingSummary? Timing(string fullyQualifiedName, int sampleSize = 10,
        double regressionThresholdPercent = DefaultRegressionThresholdPercent)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fullyQualifiedName);

        var db = _database.Connection;
        var rows = db.GetTable<TestResultRecord>()
            .Join(
                db.GetTable<RunRecord>(),
                result => result.RunId,
                run => run.Id,
                (result, run) => new { result, run })
            .Where(h => h.result.FullyQualifiedName == fullyQualifiedName
                && !h.run.DidBuild) // Don't trust rows from a run that compiled — see SaveRun.didBuild
            .OrderByDescending(h => h.run.Id)
            .Select(h => new TestRowForRun(h.run.Id, h.result.Status, h.result.DurationMs))
            .Take(RowWindow)
            .ToList();
        // Same truncation rule as QueryRowsForTest, applied after the DidBuild filter. The window
        // therefore counts only rows from runs that did not build.
        var truncated = rows.Count == RowWindow;
        var recent = rows
            .GroupBy(row => row.RunId)
            .OrderByDescending(group => group.Key)
            .ToList();
        if (truncated && recent.Count > 1)
        {
            recent.RemoveAt(recent.Count - 1);
        }

        // A name attempted more than once in one run contributes one data point per run: the
        // summed duration of its rows, taken only from runs where the group as a whole passed.
        var history = recent
            .Where(group => TestResultGrouping.Worst(group.Select(row => (TestStatus)row.Status)) == TestStatus.Passed)
            .Select(group => group.Sum(row => row.DurationMs))
            .Take(sampleSize + 1)
            .ToList();

        if (history.Count == 0)
        {
            return null;
        }

        // history is newest first because the groups were sorted by descending run id.
        var latest = history[0];
        var baseline = history.Skip(1).ToList();

        if (baseline.Count == 0)
        {
            // Only one passing observation — nothing to compare "now" against, so a percent
            // change is not a meaningful number to report.
            return new TimingSummary(fullyQualifiedName, latest, latest, 1, ChangePercent: null, IsRegression: false);
        }

        var median = Median(baseline);
        // A zero median gives no percent change, which avoids dividing by zero. For example, a
        // median of 4 ms and a latest time of 5 ms give (5 - 4) / 4 * 100 = 25%. That is not
        // strictly above the 25% default, so it is not flagged.
        double? percentChange = median > 0 ? (latest - median) / median * 100.0 : null;
        // The baseline must have at least three points, matching the rule stated on
        // DefaultRegressionThresholdPercent.
        var isRegression = baseline.Count >= 3
            && percentChange is { } change
            && change > regressionThresholdPercent;

        return new TimingSummary(fullyQualifiedName, latest, median, baseline.Count, percentChange, isRegression);
    }

    /// <summary>
    /// Explains a failing test by walking its recorded history to the last run in which it
    /// passed, then handing that passing run's manifest and the most recent run's manifest to
    /// <see cref="SourceSnapshotService.Diff"/>.
    /// </summary>
    /// <remarks>
    /// Bounded at <see cref="RowWindow"/> result rows, like <see cref="Timing"/>; when the window
    /// is full, the possibly partial oldest run group is dropped.
    /// </remarks>
    public FailureExplanation Explain(string fullyQualifiedName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fullyQualifiedName);

        var db = _database.Connection;
        var recent = db.GetTable<TestResultRecord>()
            .Join(
                db.GetTable<RunRecord>(),
                result => result.RunId,
                run => run.IdenticalToRunId ?? run.Id,
                (result, run) => new { result, run })
            .Where(h => h.result.FullyQualifiedName == fullyQualifiedName)
            .OrderByDescending(h => h.run.Id)
            .Select(h => new { Status = h.result.Status, Run = h.run })
            .Take(RowWindow)
            .ToList();
        var truncated = recent.Count == RowWindow;
        var byRun = recent
            .GroupBy(entry => entry.Run.Id)
            .Select(group => new
            {
                Status = (int)TestResultGrouping.Worst(group.Select(entry => (TestStatus)entry.Status)),
                group.First().Run
            })
            .OrderByDescending(group => group.Run.Id)
            .ToList();
        if (truncated && byRun.Count > 1)
        {
            byRun.RemoveAt(byRun.Count - 1);
        }

        if (byRun.Count == 0)
        {
            return new FailureExplanation(fullyQualifiedName, LastPassingRunId: null, LastPassedUtc: null,
                ChangedFiles: Array.Empty<ChangedFile>(), Note: "No recorded runs for this test — check the exact name against discover output; names must match in full.");
        }

        var latestRun = byRun[0];
        // The status here is the Worst across all rows of the name in that run, so a run where any
        // attempt failed does not count as passing.
        if (latestRun.Status == (int)TestStatus.Passed)
        {
            return new FailureExplanation(fullyQualifiedName, latestRun.Run.Id,
                new DateTimeOffset(new DateTime(latestRun.Run.FinishedUtcTicks, DateTimeKind.Utc)),
                ChangedFiles: Array.Empty<ChangedFile>(),
                Note: $"This test passed in the most recent recorded run (run {latestRun.Run.Id}); " +
                      "it is not currently failing.");
        }

        // The latest run is skipped because it is already known not to pass.
        var lastPassing = byRun.Skip(1).FirstOrDefault(group => group.Status == (int)TestStatus.Passed);
        if (lastPassing is null)
        {
            return new FailureExplanation(fullyQualifiedName, LastPassingRunId: null, LastPassedUtc: null,
                ChangedFiles: Array.Empty<ChangedFile>(),
                Note: "This test has no recorded passing run, so there is no 'since it last passed' to compare.");
        }

        var lastPassingUtc = new DateTimeOffset(new DateTime(lastPassing.Run.FinishedUtcTicks, DateTimeKind.Utc));
        // A run without a manifest cannot be diffed, and both ids must be present. The pattern
        // also binds the ids used by Diff below.
        if (lastPassing.Run.ManifestId is not { } fromId || latestRun.Run.ManifestId is not { } toId)
        {
            // Either side predates source-snapshot capture (or ran with capture off), so there is
            // nothing to diff between — reported openly instead of being omitted.
            return new FailureExplanation(fullyQualifiedName, lastPassing.Run.Id, lastPassingUtc,
                ChangedFiles: Array.Empty<ChangedFile>(),
                Note: "Source was not captured for one of these runs, so the changed-file list is unavailable.");
        }

        // The diff runs from the last passing snapshot to the latest one, so the files listed are
        // the ones that changed since the test last passed.
        var changedFiles = new SourceSnapshotService(_database).Diff(fromId, toId);
        return new FailureExplanation(fullyQualifiedName, lastPassing.Run.Id, lastPassingUtc, changedFiles,
            Note: changedFiles.Count == 0 ? "No source files changed between these runs." : null);
    }

    private static double Median(List<double> values)
    {
        var ordered = values.OrderBy(value => value).ToList();
        var middle = ordered.Count / 2;
        // For [3, 5, 9] the median is 5. For [3, 5, 9, 11] it is (5 + 9) / 2 = 7. Callers only
        // pass a non-empty list; an empty list would index out of range.
        return ordered.Count % 2 == 1
            ? ordered[middle]
            : (ordered[middle - 1] + ordered[middle]) / 2.0;
    }

    /// <summary>
    /// One <c>TestResults</c> row as <see cref="Timing"/> and
    /// <see cref="FindLastRunWhereTestPassed"/> consume it. A named type rather than an anonymous
    /// one so the query bodies building it stay readable.
    /// </summary>
    private sealed record TestRowForRun(long RunId, int Status, double DurationMs);
}
