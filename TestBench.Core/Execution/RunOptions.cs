namespace TestBench.Core.Execution;

public enum TestEngine
{
    /// <summary><c>dotnet test</c>, results read from its TRX file after the run.</summary>
    DotnetTest,

    /// <summary>vstest.console through its translation layer, results as they complete.</summary>
    VsTest
}

public enum Verbosity
{
    Quiet,
    Minimal,
    Normal,
    Detailed,
    Diagnostic
}

/// <summary>
/// What to run and how. The defaults build and restore, so a caller that sets only the project
/// runs the tree as it is on disk.
/// </summary>
public sealed class RunOptions
{
    public required string ProjectPath { get; init; }

    public string Configuration { get; init; } = "Debug";

    public string? Framework { get; init; }

    /// <summary>A vstest filter expression; null runs everything.</summary>
    public string? Filter { get; init; }

    public bool Build { get; init; } = true;

    public bool Restore { get; init; } = true;

    /// <summary>Null runs in the project's own folder.</summary>
    public string? WorkingDirectory { get; init; }

    /// <summary>Extra environment variables for the run, such as the enabled gates.</summary>
    public IReadOnlyDictionary<string, string> Environment { get; init; } = new Dictionary<string, string>();

    public Verbosity Verbosity { get; init; } = Verbosity.Normal;

    public TestEngine Engine { get; init; }
}
