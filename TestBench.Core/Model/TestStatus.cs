namespace TestBench.Core.Model;

/// <summary>
/// The outcome of one test. Stored as an int in the history, so each value keeps its number.
/// </summary>
public enum TestStatus
{
    NotRun = 0,
    Passed = 1,
    Failed = 2,
    Skipped = 3,
    Cancelled = 4,
    Gated = 5,
    SnapshotChanged = 6,
    TimedOut = 7,
    Crashed = 8,
    Warning = 9,
    Error = 10
}
