namespace TestBench.Core;

/// <summary>
/// The product's own folder, under the user's local application data and outside any repository.
/// </summary>
public static class TestBenchPaths
{
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "TestBench");

    public static string LogsDirectory => Path.Combine(Root, "logs");

    public static string ReportsDirectory => Path.Combine(Root, "reports");

    public static string HistoryDatabasePath => Path.Combine(Root, "history.db");

    /// <summary>
    /// Creates a new folder for one replay of <paramref name="runId"/>; never one used before.
    /// </summary>
    public static string CreateReplayDirectory(long runId)
    {
        var directory = Path.Combine(Root, "replays", $"run-{runId}-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8]}");
        return Directory.CreateDirectory(directory).FullName;
    }
}
