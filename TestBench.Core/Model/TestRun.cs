namespace TestBench.Core.Model;

/// <summary>
/// A single completed test run.
/// </summary>
public sealed class TestRun
{
    /// <summary>
    /// Unique across all runs.
    /// </summary>
    public required Guid RunId { get; init; }

    // Wall-clock bounds of the invocation.
    public required DateTimeOffset Started { get; init; }
    public required DateTimeOffset Finished { get; init; }
    /// <summary>
    /// Negative when Finished precedes Started; nothing here checks the order.
    /// </summary>
    public TimeSpan Duration => Finished - Started;

    /// <summary>
    /// The command that was executed.
    /// </summary>
    public required string Command { get; init; }

    /// <summary>
    /// The configuration the run executed against, when known.
    /// </summary>
    public string? Configuration { get; init; }

    /// <summary>
    /// Per-test outcomes. Empty when <see cref="ExitCode"/> indicates the
    /// runner failed outright — see <see cref="IsRunnerFailure"/>.
    /// </summary>
    public required IReadOnlyList<TestResult> Tests { get; init; }

    /// <summary>
    /// The runner's exit code. A non-zero code with no entries in
    /// <see cref="Tests"/> means the run failed to execute properly, as
    /// distinct from one or more tests failing.
    /// </summary>
    public int ExitCode { get; init; }

    /// <summary>
    /// Captured output from the invocation itself, when it failed to
    /// produce per-test results.
    /// </summary>
    public string? RunnerOutput { get; init; }

    /// <summary>
    /// The three counts need not sum to Tests.Count if other statuses exist.
    /// </summary>
    public int Passed => CountOf(TestStatus.Passed);
    public int Failed => CountOf(TestStatus.Failed);
    public int Skipped => CountOf(TestStatus.Skipped);
    /// <summary>
    /// Zero tests with a non-zero exit code is a runner failure; a non-zero exit with some results
    /// is tests failing, not a runner failure, so this stays false.
    /// </summary>
    public bool IsRunnerFailure => ExitCode != 0 && Tests.Count == 0;

    /// <summary>
    /// Linear scan per call, so reading Passed, Failed and Skipped walks Tests three times;
    /// statuses other than these three are counted by none of them.
    /// </summary>
    private int CountOf(TestStatus status)
    {
        var count = 0;
        foreach (var test in Tests)
        {
            if (test.Status == status)
            {
                count++;
            }
        }
        return count;
    }
}
