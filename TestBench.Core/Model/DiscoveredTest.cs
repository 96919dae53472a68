namespace TestBench.Core.Model;

/// <summary>
/// A test found in source, before anything has run.
/// </summary>
public sealed class DiscoveredTest
{
    public required string FullyQualifiedName { get; init; }

    public required string DisplayName { get; init; }

    public required string Namespace { get; init; }

    /// <summary>
    /// Nested classes are joined with '+', e.g. Outer+Inner.
    /// </summary>
    public required string ClassName { get; init; }

    public required string MethodName { get; init; }

    public string? SourceFile { get; init; }

    /// <summary>
    /// One-based line of the method name.
    /// </summary>
    public int SourceLine { get; init; }

    public IReadOnlyList<TestTrait> Traits { get; init; } = [];

    public bool IsTheory { get; init; }

    /// <summary>
    /// The Skip argument of the test attribute; null for a test that runs.
    /// </summary>
    public string? SkipReason { get; init; }

    public string? ProjectPath { get; init; }
}
