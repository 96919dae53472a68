namespace TestBench.Core.Diagnostics;

/// <summary>
/// The diagnostic log every part of TestBench writes to.
/// </summary>
public interface ITestBenchLog
{
    void Write(LogLevel level, string category, string message, Exception? exception = null);

    /// <summary>
    /// Logs the start of an operation; disposing the returned scope logs its end.
    /// </summary>
    IDisposable BeginOperation(string category, string operation, string? detail = null);
}
