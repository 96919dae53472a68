namespace TestBench.Core.History;

/// <summary>
/// The observed boundary between one run of a test being green and a later
/// run of that same test being red — broken down by what changed.
///
/// A CI annotation says a test failed; this says it passed on run <c>A</c>
/// and failed on run <c>B</c>, and which files differ between the two.
/// </summary>
/// <remarks>
/// <para>
/// <b>Observed, not inferred.</b> <see cref="LastPassingRunId"/> and
/// <see cref="FirstFailingRunId"/> come from the runs of this test in the
/// data the caller fetched.
/// </para>
/// <para>
/// <b>Impact-map intersection only prioritises, never suppresses.</b>
/// <see cref="ChangedFiles"/> are every file that differs between the two
/// runs; a change outside the reachable map is exactly the kind of change
/// worth flagging, so it must never be silently dropped from the list.
/// </para>
/// </remarks>
public sealed record BisectTransition(
    string Test,
    long? LastPassingRunId,
    long? FirstFailingRunId,
    DateTimeOffset? LastPassedUtc,
    DateTimeOffset? FirstFailedUtc,
    int RunsBetween,
    IReadOnlyList<ChangedFile> ChangedFiles,
    string Summary)
{
    /// <summary>
    /// <c>true</c> when a first failing run is known.
    /// </summary>
    public bool Found => FirstFailingRunId is not null;
}
