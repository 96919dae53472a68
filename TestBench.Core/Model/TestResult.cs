namespace TestBench.Core.Model;

/// <summary>
/// The outcome of one test (or one data row of a theory) in a run.
/// </summary>
public sealed class TestResult
{
    public required string FullyQualifiedName { get; init; }

    public required string DisplayName { get; init; }

    public required TestStatus Status { get; init; }

    public TimeSpan Duration { get; init; }

    /// <summary>
    /// Captured standard output, when the test wrote any.
    /// </summary>
    public string? Output { get; init; }

    public string? ErrorMessage { get; init; }

    public string? StackTrace { get; init; }

    public IReadOnlyList<TestTrait> Traits { get; init; } = [];
}
