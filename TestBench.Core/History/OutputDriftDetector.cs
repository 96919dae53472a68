using LinqToDB;
using TestBench.Core.Diagnostics;
using TestBench.Core.Model;

namespace TestBench.Core.History;

/// <summary>One test whose output changed between two runs.</summary>
public sealed record OutputDrift(
    string FullyQualifiedName,
    long BeforeRunId,
    long AfterRunId,
    string BeforeStatus,
    string AfterStatus,
    bool IsSilent,
    IReadOnlyList<DiffLine> Diff)
{
    /// <summary>A one-line headline for the change.</summary>
    public string Summary()
    {
        int added = Diff.Count(line => line.Marker == '+');
        int removed = Diff.Count(line => line.Marker == '-');
        // A silent drift shows a single status, since before and after are equal.
        string arrow = IsSilent ? BeforeStatus : $"{BeforeStatus} -> {AfterStatus}";
        return $"{FullyQualifiedName}  ({arrow}, +{added}/-{removed} line(s))";
    }
}

/// <summary>The comparison of two recorded runs.</summary>
public sealed record OutputDriftReport(
    long BeforeRunId,
    long AfterRunId,
    string? BaselineName,
    IReadOnlyList<OutputDrift> Drifts,
    IReadOnlyList<string> AddedTests,
    IReadOnlyList<string> RemovedTests,
    string Summary)
{
    /// <summary>The drifts whose status stayed passed.</summary>
    public IReadOnlyList<OutputDrift> Silent => Drifts.Where(drift => drift.IsSilent).ToList();

    /// <summary>Whether anything at all differs between the runs.</summary>
    public bool HasDrift => Drifts.Count > 0 || AddedTests.Count > 0 || RemovedTests.Count > 0;
}

/// <summary>
/// Finds tests whose behaviour changed between runs — a <i>drift</i> is output that differs, with or
/// without the status following.
///
/// <para>The <i>silent</i> drift is the case worth the feature: the status stayed passed, so nothing
/// registered as a regression, and yet what the test produced changed. It comes straight from the
/// recorded run: the store keeps each test's captured output, so comparing two runs needs no test to
/// be re-run.</para>
///
/// <para>Comparison is by fully-qualified name.</para>
/// </summary>
public sealed class OutputDriftDetector
{
    /// <summary>The baseline name used when none is given.</summary>
    public const string DefaultBaselineName = "default";

    private readonly HistoryDatabase _database;

    public OutputDriftDetector(HistoryDatabase database)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
    }

    /// <summary>Compares two recorded runs.</summary>
    public OutputDriftReport Compare(long beforeRunId, long afterRunId, int contextLines = 2)
    {
        var store = new RunHistoryStore(_database);
        var before = TestResultGrouping.ByName(store.ResultsFor(beforeRunId));
        var after = TestResultGrouping.ByName(store.ResultsFor(afterRunId));

        var drifts = new List<OutputDrift>();
        // Only names present in both runs are diffed; names in one run alone are reported as added
        // or removed below.
        foreach (var pair in before)
        {
            if (!after.TryGetValue(pair.Key, out var next))
            {
                continue;
            }

            drifts.AddRange(Compare(pair.Value, next, beforeRunId, afterRunId, contextLines));
        }

        // Ordinal sorting keeps the report order stable and independent of culture.
        drifts.Sort((left, right) => string.CompareOrdinal(left.FullyQualifiedName, right.FullyQualifiedName));

        var added = after.Keys.Where(name => !before.ContainsKey(name)).OrderBy(n => n, StringComparer.Ordinal).ToList();
        var removed = before.Keys.Where(name => !after.ContainsKey(name)).OrderBy(n => n, StringComparer.Ordinal).ToList();

        // The compared count passed is the number of tests in the earlier run, not the union of
        // both.
        return new OutputDriftReport(beforeRunId, afterRunId, null, drifts, added, removed,
            Describe(drifts, added, removed, before.Count));
    }

    /// <summary>Compares a run against the run recorded just before it, for the same tests.</summary>
    public OutputDriftReport AgainstPrevious(long runId, int contextLines = 2)
    {
        var connection = _database.Connection;
        var store = new RunHistoryStore(_database);
        var results = TestResultGrouping.ByName(store.ResultsFor(runId));

        var drifts = new List<OutputDrift>();
        var added = new List<string>();
        var earliestBefore = long.MaxValue;

        foreach (var result in results.Values)
        {
            var name = result.FullyQualifiedName;
            // One query per test in the run, so cost grows with the number of tests.
            // A metadata-only run holds its results under IdenticalToRunId, so each earlier run is
            // joined to its rows through that pointer.
            var previousRun = connection.GetTable<RunRecord>()
                .Join(connection.GetTable<TestResultRecord>(), run => run.IdenticalToRunId ?? run.Id, row => row.RunId,
                    (run, row) => new { run, row })
                .Where(h => h.row.FullyQualifiedName == name && h.run.Id < runId)
                .OrderByDescending(h => h.run.Id)
                .Select(h => new { h.run.Id, h.row.RunId })
                .FirstOrDefault();

            // None found means no earlier run ever recorded this test, so it counts as new
            // rather than as a drift.
            if (previousRun is null)
            {
                added.Add(name);
                continue;
            }

            // Re-reads the earlier run's rows for this one name; grouping is reused so several
            // rows for a name collapse the same way as in the current run.
            var beforeResult = TestResultGrouping.ByName(
                connection.GetTable<TestResultRecord>().Where(row => row.FullyQualifiedName == name && row.RunId == previousRun.RunId).ToList());
            // Guards the case where the row query finds a run id but grouping yields no entry
            // under this name; the test is then treated as new.
            if (!beforeResult.TryGetValue(name, out var previous))
            {
                added.Add(name);
                continue;
            }

            // Each test may be compared against a different earlier run; the report carries the
            // smallest of them, and 0 when none was found.
            var before = previousRun.Id;
            earliestBefore = Math.Min(earliestBefore, before);
            drifts.AddRange(Compare(previous, result, before, runId, contextLines));
        }

        drifts.Sort((left, right) => string.CompareOrdinal(left.FullyQualifiedName, right.FullyQualifiedName));
        added.Sort(StringComparer.Ordinal);

        // Removed tests are always empty here, because only names present in this run are looked
        // up backwards.
        return new OutputDriftReport(earliestBefore == long.MaxValue ? 0 : earliestBefore, runId, null, drifts,
            added, Array.Empty<string>(), Describe(drifts, added, Array.Empty<string>(), results.Count));
    }

    /// <summary>Compares the latest recorded run against the runs before it, or <c>null</c> when none is recorded.</summary>
    public OutputDriftReport? Latest(int contextLines = 2)
    {
        var latest = new RunHistoryStore(_database).LatestRun()?.Id;
        return latest is not { } runId ? null : AgainstPrevious(runId, contextLines);
    }

    /// <summary>Compares a run against the named baseline, or none when there isn't one.</summary>
    public OutputDriftReport? CompareToBaseline(long runId, string? baselineName = null, int contextLines = 2)
    {
        // Null, empty and whitespace names all resolve to the default baseline, matching
        // SetBaseline and GetBaseline.
        var name = string.IsNullOrWhiteSpace(baselineName) ? DefaultBaselineName : baselineName;
        var baseline = GetBaseline(name);
        // The baseline run is the earlier side; the baseline's stored name replaces the null the
        // plain comparison sets.
        return baseline is null ? null : Compare(baseline.RunId, runId, contextLines) with { BaselineName = baseline.Name };
    }

    /// <summary>Names a recorded run as a baseline, replacing any baseline already on that name.</summary>
    public BaselineRecord SetBaseline(long runId, string? name = null, string? note = null, string? projectPath = null)
    {
        var connection = _database.Connection;
        var resolved = string.IsNullOrWhiteSpace(name) ? DefaultBaselineName : name;

        // Throws before anything is deleted, so an unknown run leaves an existing baseline on that
        // name in place.
        var run = connection.GetTable<RunRecord>().FirstOrDefault(record => record.Id == runId)
            ?? throw new ArgumentException($"No run {runId} was recorded.", nameof(runId));

        // Deleting first keeps at most one baseline per name; the delete and insert are separate
        // statements.
        connection.GetTable<BaselineRecord>().Where(record => record.Name == resolved).Delete();

        var baseline = new BaselineRecord
        {
            Name = resolved,
            RunId = runId,
            CreatedUtcTicks = DateTime.UtcNow.Ticks,
            ProjectPath = projectPath ?? run.ProjectPath,
            Note = note,
        };
        // The generated identity is written back so the returned record matches the stored row.
        baseline.Id = connection.InsertWithInt64Identity(baseline);
        return baseline;
    }

    /// <summary>The baseline with the given name, or <c>null</c>.</summary>
    public BaselineRecord? GetBaseline(string? name = null)
    {
        var resolved = string.IsNullOrWhiteSpace(name) ? DefaultBaselineName : name;
        return _database.Connection.GetTable<BaselineRecord>().FirstOrDefault(record => record.Name == resolved);
    }

    /// <summary>Every recorded baseline.</summary>
    public IReadOnlyList<BaselineRecord> ListBaselines() =>
        _database.Connection.GetTable<BaselineRecord>().OrderBy(record => record.Name).ToList();

    /// <summary>Drops a baseline, returning whether one existed.</summary>
    public bool RemoveBaseline(string name)
    {
        // Unlike the other baseline methods, removal does not fall back to the default name.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        return _database.Connection.GetTable<BaselineRecord>().Where(record => record.Name == name).Delete() > 0;
    }

    private static IEnumerable<OutputDrift> Compare(
        TestResultRecord before, TestResultRecord after, long beforeRunId, long afterRunId, int contextLines)
    {
        var beforeText = Combine(before);
        var afterText = Combine(after);
        // An unchanged text yields nothing, so identical outputs never appear as drifts whatever
        // their status.
        if (!TextDiff.Differs(beforeText, afterText))
        {
            yield break;
        }

        yield return new OutputDrift(
            before.FullyQualifiedName,
            beforeRunId,
            afterRunId,
            ((TestStatus)before.Status).ToString(),
            ((TestStatus)after.Status).ToString(),
            IsSilent: before.Status == after.Status && after.Status == (int)TestStatus.Passed,
            Diff: TextDiff.Compare(beforeText, afterText, contextLines));
    }

    /// <summary>Folds a test's captured output and failure message into the text a drift compares.</summary>
    private static string Combine(TestResultRecord result)
    {
        // A null output and a null or empty message both reduce to an empty string, so a missing
        // value and an empty one compare as equal.
        var output = result.Output ?? string.Empty;
        // The message is appended after a newline only when both parts are present; for example
        // "ok" and "boom" become "ok\nboom", while an empty output gives just "boom".
        return string.IsNullOrEmpty(result.ErrorMessage)
            ? output
            : output.Length == 0 ? result.ErrorMessage : output + '\n' + result.ErrorMessage;
    }

    private static string Describe(
        IReadOnlyList<OutputDrift> drifts, IReadOnlyList<string> added, IReadOnlyList<string> removed, int compared)
    {
        if (drifts.Count == 0 && added.Count == 0 && removed.Count == 0)
        {
            return $"No behavioural change across {compared} test(s).";
        }

        // Drifts that are not silent changed status or did not pass, so the two counts together
        // cover every drift.
        int silent = drifts.Count(drift => drift.IsSilent);
        var parts = new List<string>();
        if (silent > 0)
        {
            parts.Add($"{silent} test(s) produced different output without changing status");
        }

        if (drifts.Count - silent > 0)
        {
            parts.Add($"{drifts.Count - silent} changed output while failing or changing status");
        }

        if (added.Count > 0)
        {
            parts.Add($"{added.Count} new");
        }

        if (removed.Count > 0)
        {
            parts.Add($"{removed.Count} no longer present");
        }

        return string.Join(", ", parts) + ".";
    }
}
