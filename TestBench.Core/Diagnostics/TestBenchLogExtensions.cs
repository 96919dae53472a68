namespace TestBench.Core.Diagnostics;

/// <summary>
/// Severity-specific shorthands so call sites read as <c>log.Info(...)</c> rather than naming the
/// level enum each time.
/// </summary>
public static class TestBenchLogExtensions
{
    public static void Debug(this ITestBenchLog log, string category, string message)
        => log.Write(LogLevel.Debug, category, message);

    public static void Info(this ITestBenchLog log, string category, string message)
        => log.Write(LogLevel.Info, category, message);

    public static void Warn(this ITestBenchLog log, string category, string message)
        => log.Write(LogLevel.Warning, category, message);

    public static void Error(this ITestBenchLog log, string category, string message, Exception? exception = null)
        => log.Write(LogLevel.Error, category, message, exception);

    /// <summary>
    /// Records a path together with whether it currently resolves — most failures in this tool are
    /// "the thing I thought existed does not", which is otherwise invisible in the log.
    /// </summary>
    public static void Path(this ITestBenchLog log, string category, string purpose, string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            log.Write(LogLevel.Debug, category, $"{purpose}: (none)");
            return;
        }

        // The check happens at log time, so "exists" describes that moment only; an unreadable
        // path reports missing rather than throwing.
        var exists = File.Exists(path) || Directory.Exists(path);
        log.Write(LogLevel.Debug, category, $"{purpose}: {path} [{(exists ? "exists" : "missing")}]");
    }
}
