using TestBench.Core.Model;

namespace TestBench.Core.Discovery;

/// <summary>
/// One test, from discovery and/or evidence.
/// </summary>
public sealed class ReconciledTest
{
    public required string FullyQualifiedName { get; init; }

    /// <summary>Null for a test seen only at runtime (a parameterised row, a generated test).</summary>
    public DiscoveredTest? Discovered { get; init; }

    public IReadOnlyList<TestResult> Results { get; init; } = Array.Empty<TestResult>();

    public bool IsRuntimeOnly => Discovered is null;

    public bool HasRun => Results.Count > 0;

    /// <summary>
    /// The worst outcome across attempts: a retried test that failed once still failed.
    /// </summary>
    public TestStatus Status
    {
        get
        {
            // No attempts gives NotRun, the same as a test that was only discovered.
            if (Results.Count == 0)
            {
                return TestStatus.NotRun;
            }

            var worst = TestStatus.NotRun;
            // The rank starts at -1 so that even a single NotRun result is taken.
            var worstRank = -1;
            foreach (var result in Results)
            {
                var rank = SeverityRank(result.Status);
                // A strict > keeps the earlier status on equal ranks. For example, Skipped
                // followed by Gated reports Skipped.
                if (rank > worstRank)
                {
                    worstRank = rank;
                    worst = result.Status;
                }
            }

            return worst;
        }
    }

    /// <summary>
    /// The attempt to show first: the failing one if there is one, otherwise the first.
    /// </summary>
    public TestResult? PrimaryResult
    {
        get
        {
            TestResult? first = null;
            foreach (var result in Results)
            {
                first ??= result;
                // Only Failed, Crashed and TimedOut count as failing here. A Cancelled or
                // SnapshotChanged attempt does not take priority over the first attempt.
                if (result.Status is TestStatus.Failed or TestStatus.Crashed or TestStatus.TimedOut)
                {
                    return result;
                }
            }

            return first;
        }
    }

    /// <summary>
    /// This is the sum over all attempts. For example, retries of 2s and 3s report 5s, not the last
    /// attempt's duration.
    /// </summary>
    public TimeSpan Duration
    {
        get
        {
            var total = TimeSpan.Zero;
            foreach (var result in Results)
            {
                total += result.Duration;
            }

            return total;
        }
    }

    /// <summary>
    /// A higher rank is worse. Failed outranks Crashed, so a retry that failed beats one that
    /// crashed. Statuses not listed rank with NotRun.
    /// </summary>
    internal static int SeverityRank(TestStatus status) => status switch
    {
        TestStatus.NotRun => 0,
        TestStatus.Skipped => 1,
        TestStatus.Gated => 1,
        TestStatus.Passed => 2,
        TestStatus.Cancelled => 3,
        TestStatus.SnapshotChanged => 4,
        TestStatus.TimedOut => 5,
        TestStatus.Crashed => 6,
        TestStatus.Failed => 7,
        _ => 0
    };
}
