namespace TestBench.Core.Diagnostics;

/// <summary>
/// Discards everything. Used when a log file cannot be opened, so callers never null-check
/// their logger and a full disk cannot stop tests from running.
/// </summary>
public sealed class NullLog : ITestBenchLog
{
    /// <summary>
    /// A single shared instance is enough because the type holds no state.
    /// </summary>
    public static NullLog Instance { get; } = new();

    public void Write(LogLevel level, string category, string message, Exception? exception = null)
    {
    }

    /// <summary>
    /// Returning a shared no-op scope keeps using blocks working without allocating per call.
    /// </summary>
    public IDisposable BeginOperation(string category, string operation, string? detail = null) => NullScope.Instance;

    private sealed class NullScope : IDisposable
    {
        public static NullScope Instance { get; } = new();
        public void Dispose() { }
    }
}
