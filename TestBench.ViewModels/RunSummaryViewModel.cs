using TestBench.Core.History;

namespace TestBench.ViewModels;

/// <summary>
/// One past run, as it appears in the history list. The rest are derivations
/// of the record it wraps.
/// </summary>
public sealed class RunSummaryViewModel
{
    /// <summary>
    /// Each display property is recomputed from the record on every read; nothing is cached.
    /// </summary>
    public RunSummaryViewModel(RunRecord record)
    {
        // Null is rejected here so every derived property can read Record without checking.
        Record = record ?? throw new ArgumentNullException(nameof(record));
    }

    /// <summary>The underlying record.</summary>
    public RunRecord Record { get; }

    /// <summary>Primary key.</summary>
    public long Id => Record.Id;

    /// <summary>When the run finished, in local time, for display.</summary>
    public DateTime FinishedLocal => new DateTime(Record.FinishedUtcTicks, DateTimeKind.Utc).ToLocalTime();

    /// <summary>How long the run took.</summary>
    public TimeSpan Duration => TimeSpan.FromTicks(Record.FinishedUtcTicks - Record.StartedUtcTicks);

    /// <summary>The headline of the run: the failure count, or else the pass count.</summary>
    public string Outcome => Record.Failed > 0 ? $"{Record.Failed} failed" : $"{Record.Passed} passed";

    /// <summary>Whether the run built before it ran.</summary>
    public string BuildState => Record.DidBuild ? "built" : "no-build";

    /// <inheritdoc />
    public override string ToString() => $"{FinishedLocal:HH:mm}  {Outcome}  {Duration.TotalSeconds:F2}s";
}
