namespace TestBench.Core.History;

/// <summary>Status of one test before and after, between two recorded runs.</summary>
public sealed record TestStatusChange(
    string FullyQualifiedName,
    string Before,
    string After);

/// <summary>
/// Structured difference between two recorded runs.
/// </summary>
public sealed record RunComparison(
    long RunA,
    long RunB,
    IReadOnlyList<TestStatusChange> Broke,
    IReadOnlyList<TestStatusChange> Fixed,
    IReadOnlyList<string> AddedTests,
    IReadOnlyList<string> RemovedTests,
    IReadOnlyList<string> OutputChanged,
    IReadOnlyList<ChangedFile> ChangedFiles,
    string? Warning = null);

/// <summary>Latest timing measurement and a prior median for one test.</summary>
public sealed record TimingSummary(
    string FullyQualifiedName,
    double LatestMs,
    double MedianMs,
    int SampleSize,
    double? ChangePercent,
    bool IsRegression);
