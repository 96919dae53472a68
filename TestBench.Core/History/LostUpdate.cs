namespace TestBench.Core.History;

/// <summary>
/// One of the recorded "lost updates": a moment where a workspace file's captured content
/// was later found replaced by different content. The displaced version was
/// captured at <see cref="LostRunId"/> and the overwrite was first observed at
/// <see cref="OverwritingRunId"/>.
/// </summary>
/// <param name="Path">The workspace-relative path of the displaced file.</param>
/// <param name="LostRunId">The earliest run known to have ingested the displaced content.</param>
/// <param name="LostAgent">The agent that ran then, when the ingesting run was tagged.</param>
/// <param name="LostAtUtc">When the displaced content was last known to be intact.</param>
/// <param name="OverwritingRunId">The first live run at which the workspace already held different content.</param>
/// <param name="OverwritingAgent">The agent that ran then, when the observing run was tagged.</param>
/// <param name="OverwrittenAtUtc">When that different content was first observed.</param>
/// <param name="LostHash">The displaced content hash.</param>
/// <param name="RevertedToHash">The content the file was observed to hold at <see cref="OverwritingRunId"/>.</param>
/// <param name="RevertedToRunId">The run that introduced <paramref name="RevertedToHash"/>, null when nothing in the record did.</param>
public sealed record LostUpdate(
    string Path,
    long LostRunId,
    string? LostAgent,
    DateTimeOffset LostAtUtc,
    long OverwritingRunId,
    string? OverwritingAgent,
    DateTimeOffset OverwrittenAtUtc,
    string LostHash,
    string RevertedToHash,
    long? RevertedToRunId)
{
    /// <summary>True when the two runs carry different agent tags (compared case-insensitively), i.e. a handoff lost the work rather than one write losing its own.</summary>
    public bool DifferentAgents =>
        !string.Equals(LostAgent, OverwritingAgent, StringComparison.OrdinalIgnoreCase);

    /// <summary>How long the displaced content survived on disk before it was next seen to be gone.</summary>
    public TimeSpan SurvivedFor => OverwrittenAtUtc - LostAtUtc;

    /// <summary>A one-sentence account of the event.</summary>
    public string Describe()
    {
        // A null tag reads as "an untagged run", so two untagged runs count as the same agent in
        // DifferentAgents too, since Equals treats two nulls as equal.
        var lost = LostAgent ?? "an untagged run";
        var seen = OverwritingAgent ?? "an untagged run";
        // A null RevertedToRunId means the replacing content predates every recorded run.
        var from = RevertedToRunId is { } rev ? $"run {rev}" : "before recorded history";

        return $"{Path}: the version captured in run {LostRunId} ({lost}) was gone by run {OverwritingRunId} ({seen}), "
             + $"which had the content from {from} instead. "
             + $"It survived {FormatDuration(SurvivedFor)}.";
    }

    /// <summary>
    /// Thresholds pick one unit: 45 seconds prints "45s", 30 minutes "30m" and 90 minutes "1.5h". A
    /// negative span always falls into the seconds branch.
    /// </summary>
    private static string FormatDuration(TimeSpan span) =>
        span.TotalMinutes < 1 ? $"{span.TotalSeconds:F0}s"
        : span.TotalHours < 1 ? $"{span.TotalMinutes:F0}m"
        : $"{span.TotalHours:F1}h";
}
