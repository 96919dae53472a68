namespace TestBench.Core.History;

/// <summary>
/// A single test whose outcome changed across observed runs, with the evidence for its
/// flakiness and how strong that evidence is.
/// </summary>
/// <param name="FullyQualifiedName">The test's fully qualified name.</param>
/// <param name="RunsObserved">
/// How many observed runs decided this verdict - every one that recorded an outcome for the test.
/// </param>
/// <param name="Flips">
/// The number of pass/fail transitions between consecutive observed outcomes.
/// </param>
/// <param name="Evidence">The supporting reasons.</param>
/// <param name="Confidence">How strong the evidence is in total.</param>
public sealed record FlakyTest(
    string FullyQualifiedName,
    int RunsObserved,
    int Flips,
    IReadOnlyList<FlakyEvidence> Evidence,
    FlakyConfidence Confidence)
{
    /// <summary>Flips as a fraction of the transitions actually observed - 0 to 1.</summary>
    /// <remarks>
    /// <c>RunsObserved - 1</c> is the number of transitions there are to observe at all: one
    /// outcome per gap between runs. A test on one run has no transition to call a flip, so the
    /// rate is 0 rather than undefined - the caller should not be offered a division by zero.
    /// </remarks>
    public double FlipRate =>
        RunsObserved > 1 ? (double)Flips / (RunsObserved - 1) : 0;

    /// <summary>
    /// A one-line, plain-language account of this verdict - for an operator choosing, by hand,
    /// whether to quarantine a test, increase scrutiny, or ignore it.
    /// </summary>
    public string Summary() =>
        $"{FullyQualifiedName}: {Flips} flip(s) across {RunsObserved} run(s) " +
        $"({Confidence.ToString().ToLowerInvariant()}, {FlipRate:P0} of transitions)";
}
