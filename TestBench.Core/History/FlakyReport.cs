namespace TestBench.Core.History;

/// <summary>
/// The result of examining a window of history for flaky tests: the tests found, each one
/// carrying its evidence and confidence.
/// </summary>
/// <param name="Tests">The tests found.</param>
/// <param name="RunsExamined">How many observed runs the window covered.</param>
/// <param name="UsedImpactMap">Whether a ratified impact map was available at all.</param>
/// <param name="Summary">A one-line account of the report as a whole.</param>
public sealed record FlakyReport(
    IReadOnlyList<FlakyTest> Tests,
    int RunsExamined,
    bool UsedImpactMap,
    string Summary)
{
    /// <summary>The tests whose confidence is proven - the subset a caller should act on.</summary>
    public IReadOnlyList<FlakyTest> Proven =>
        Tests.Where(test => test.Confidence == FlakyConfidence.Proven).ToList();
}
