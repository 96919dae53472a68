namespace TestBench.Core.Diagnostics;

/// <summary>
/// Ordered by severity, so a minimum level filters with a plain comparison.
/// </summary>
public enum LogLevel
{
    Debug,
    Info,
    Warning,
    Error
}
