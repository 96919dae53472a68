namespace TestBench.Core.History;

/// <summary>
/// A test that both passed and failed without a source change reachable from it.
/// </summary>
public sealed record FlakyEvidence(
    long BeforeRunId,
    long AfterRunId,
    string BeforeStatus,
    string AfterStatus,
    bool SameCodeState,
    int ChangedFileCount)
{
    /// <summary>
    /// The output has the form "run 4 Passed -&gt; run 5 Failed (identical source)".
    /// </summary>
    public override string ToString()
    {
        // ChangedFileCount is shown only when SameCodeState is false.
        var basis = SameCodeState ? "identical source" : $"{ChangedFileCount} file(s) changed, none reachable from the test";
        return $"run {BeforeRunId} {BeforeStatus} -> run {AfterRunId} {AfterStatus} ({basis})";
    }
}
