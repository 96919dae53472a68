namespace TestBench.Core.History;

/// <summary>
/// Carries the last passing run's date and the list of files changed since.
/// </summary>
public sealed record FailureExplanation(
    string FullyQualifiedName,
    long? LastPassingRunId,
    DateTimeOffset? LastPassedUtc,
    IReadOnlyList<ChangedFile> ChangedFiles,
    string Note);
