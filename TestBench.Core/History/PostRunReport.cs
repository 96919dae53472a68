namespace TestBench.Core.History;

/// <summary>
/// Composite advisory summary of the changes a finished export created.
/// It never decides whether the export succeeded; callers attach it after the
/// export result and adapter metrics are built.
/// </summary>
public sealed record PostRunReport(
    long RunId,
    IReadOnlyList<LostUpdate> LostUpdates,
    OutputDriftReport Drift,
    IReadOnlyList<string> Warnings)
{
    /// <summary>True only when at least one advisory warning is present.</summary>
    public bool HasFindings => Warnings.Count > 0;

    /// <summary>One-line human summary suitable for an export response.</summary>
    public string Summary() => Warnings.Count == 0
        ? "No discarded changes and no output drift since the previous run."
        : string.Join(" ", Warnings);
}

/// <summary>Computes the export post-run advisory report.</summary>
public static class PostRunAnalyzer
{
    /// <summary>Example names included in an advisory message before summarizing the remainder.</summary>
    public const int NamedDriftLimit = 3;

    /// <summary>Analyzes detector facts without applying a pass/fail policy to them.</summary>
    public static PostRunReport Analyze(HistoryDatabase database, long runId, string? projectPath = null)
    {
        ArgumentNullException.ThrowIfNull(database);
        var warnings = new List<string>();

        // The search covers the detector's default window of recent runs; a run outside it
        // reports no discarded changes.
        var lostUpdates = new LostUpdateDetector(database)
            .DetectForRun(runId, projectPath, LostUpdateDetector.DefaultRunLimit);
        if (lostUpdates.Count > 0)
        {
            var changedByOtherAgents = lostUpdates.Where(update => update.DifferentAgents).ToList();
            // When any discarded change came from a different agent, only those are counted and
            // named; otherwise every detected change is reported.
            var consequential = changedByOtherAgents.Count > 0 ? changedByOtherAgents : lostUpdates;
            warnings.Add(
                $"This run's tree discarded {consequential.Count} change(s) recorded earlier: " +
                $"{string.Join("; ", consequential.Take(NamedDriftLimit).Select(update => $"{update.Path} (from run {update.LostRunId}{(update.LostAgent is null ? string.Empty : ", " + update.LostAgent)})"))}" +
                $"{(consequential.Count > NamedDriftLimit ? $", and {consequential.Count - NamedDriftLimit} more" : string.Empty)}. " +
                "Use code_at_run on that run to recover them."
            );
        }

        // Only silent drift is warned about here: tests whose output changed while they still
        // pass. The full drift report is still returned for callers.
        var drift = new OutputDriftDetector(database).AgainstPrevious(runId, 2);
        var silentDrift = drift.Silent;
        if (silentDrift.Count > 0)
        {
            // With five drifted tests and a limit of three, the message names three and ends with
            // ", and 2 more".
            warnings.Add(
                $"{silentDrift.Count} test(s) still pass but print something different than last time: " +
                $"{string.Join(", ", silentDrift.Take(NamedDriftLimit).Select(item => item.FullyQualifiedName))}" +
                $"{(silentDrift.Count > NamedDriftLimit ? $", and {silentDrift.Count - NamedDriftLimit} more" : string.Empty)}."
            );
        }

        // The report carries both detectors' raw results alongside the warnings, so an empty
        // warning list still exposes the underlying data.
        return new PostRunReport(runId, lostUpdates, drift, warnings);
    }

    /// <summary>Convenience overload that opens and closes a database.</summary>
    public static PostRunReport Analyze(string databasePath, long runId, string? projectPath = null)
    {
        // The database is disposed when this overload returns, so the report must not depend on it
        // staying open.
        using var database = HistoryDatabase.Open(databasePath);
        return Analyze(database, runId, projectPath);
    }
}
