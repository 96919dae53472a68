namespace TestBench.Core.History;

public enum SourceChangeKind
{
    Added,
    Removed,
    Modified
}

/// <summary>How strong the evidence is that a test is flaky.</summary>
public enum FlakyConfidence
{
    /// <summary>It flipped across source changes that no map shows reaching it.</summary>
    Likely,

    /// <summary>It flipped on identical source.</summary>
    Proven
}

/// <summary>Runs one test in a prepared tree for a bisection trial.</summary>
public interface IBisectTrialRunner
{
    /// <summary>True when the test fails (or does not run) in the project as it is on disk.</summary>
    Task<bool> DoesTestFailAsync(string projectPath, string test, CancellationToken cancellationToken);
}
