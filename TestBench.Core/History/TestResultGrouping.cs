using TestBench.Core.Discovery;
using TestBench.Core.Model;

namespace TestBench.Core.History;

/// <summary>
/// Merges the rows that share a name in one run (theory rows, retries) into one logical test,
/// judged by its worst status.
/// </summary>
public static class TestResultGrouping
{
    /// <summary>The worst status by the reconciler's severity ranking; NotRun when there is none.</summary>
    public static TestStatus Worst(IEnumerable<TestStatus> statuses) =>
        statuses.DefaultIfEmpty(TestStatus.NotRun).MaxBy(ReconciledTest.SeverityRank);

    public static Dictionary<string, TestResultRecord> ByName(IEnumerable<TestResultRecord> rows) =>
        Group(rows, row => row.FullyQualifiedName, row => (TestStatus)row.Status, row => row.DisplayName, (rows, worst, primary) => new TestResultRecord
        {
            RunId = primary.RunId,
            FullyQualifiedName = primary.FullyQualifiedName,
            DisplayName = primary.DisplayName,
            Status = (int)worst,
            DurationMs = rows.Sum(row => row.DurationMs),
            Output = JoinOutput(rows.Select(row => row.Output)),
            ErrorMessage = primary.ErrorMessage,
            StackTrace = primary.StackTrace,
        });

    public static Dictionary<string, TestResult> ByName(IEnumerable<TestResult> results) =>
        Group(results, result => result.FullyQualifiedName, result => result.Status, result => result.DisplayName, (results, worst, primary) => new TestResult
        {
            FullyQualifiedName = primary.FullyQualifiedName,
            DisplayName = primary.DisplayName,
            Status = worst,
            Duration = TimeSpan.FromTicks(results.Sum(result => result.Duration.Ticks)),
            Output = JoinOutput(results.Select(result => result.Output)),
            ErrorMessage = primary.ErrorMessage,
            StackTrace = primary.StackTrace,
            Traits = primary.Traits,
        });

    /// <summary>
    /// A lone row stands as it is. Rows of one name are ordered by display name so the merged
    /// output reads the same whatever order they were stored in; the first row with the worst
    /// status gives the message.
    /// </summary>
    private static Dictionary<string, T> Group<T>(
        IEnumerable<T> rows,
        Func<T, string> name,
        Func<T, TestStatus> status,
        Func<T, string?> displayName,
        Func<List<T>, TestStatus, T, T> merge) =>
        rows.GroupBy(name, StringComparer.Ordinal).ToDictionary(
            group => group.Key,
            group =>
            {
                var ordered = group.OrderBy(displayName, StringComparer.Ordinal).ToList();
                if (ordered.Count == 1)
                {
                    return ordered[0];
                }

                var worst = Worst(ordered.Select(status));
                return merge(ordered, worst, ordered.First(row => status(row) == worst));
            },
            StringComparer.Ordinal);

    private static string? JoinOutput(IEnumerable<string?> outputs)
    {
        var present = outputs.Where(output => !string.IsNullOrEmpty(output)).ToList();
        return present.Count == 0 ? null : string.Join("\n", present);
    }
}
