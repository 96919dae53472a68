/*
 * A test helper owning a temporary folder with a small source tree under src and a history
 * database beside it. Record captures the tree, advances a private clock and saves a run through
 * the shared RunRecorder, so successive calls get ordered finish times. Run builds a TestRun
 * without saving it, for tests that store runs themselves.
 */
using TestBench.Core.History;
using TestBench.Core.Model;

namespace TestBench.Tests;

/// <summary>
/// A temporary source tree and history database; runs are made directly as TestRun values.
/// </summary>
public sealed class HistoryScratch : IDisposable
{
    /// <summary>
    /// A fixed project path used as the key under which runs are saved and queried; nothing is
    /// created at it.
    /// </summary>
    public const string Project = "/work/Sample/Sample.Tests.csproj";

    /// <summary>
    /// The starting time for Record. Each call moves it forward, so gaps between recorded runs are
    /// exactly the minutes given.
    /// </summary>
    private DateTimeOffset _clock = new(2026, 3, 1, 9, 0, 0, TimeSpan.Zero);

    public HistoryScratch()
    {
        Root = Path.Combine(Path.GetTempPath(), "testbench-tests", Guid.NewGuid().ToString("N"));
        SourceRoot = Path.Combine(Root, "src");
        DatabasePath = Path.Combine(Root, "history.db");
        Recorder = new RunRecorder(DatabasePath);
        // Two source files plus one under obj. The history tests expect a capture to count only
        // the two.
        Write("a.cs", "class A { }");
        Write("b.cs", "class B { }");
        Write("obj/skipped.cs", "ignored");
    }

    public string Root { get; }

    public string SourceRoot { get; }

    public string DatabasePath { get; }

    public RunRecorder Recorder { get; }

    public HistoryDatabase Open() => HistoryDatabase.Open(DatabasePath);

    public void Write(string relative, string content)
    {
        var path = Path.Combine(SourceRoot, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    /// <summary>Captures the tree, then records a run finishing <paramref name="minutesLater"/> after the last.</summary>
    public long Record(int minutesLater, string? agent, params (string Name, TestStatus Status, string? Output)[] tests)
    {
        // The tree is captured before the run is saved, so the run refers to the source as it
        // stands at this call.
        var manifest = Recorder.CaptureSource(SourceRoot)!.ManifestId;
        _clock = _clock.AddMinutes(minutesLater);
        // SaveRun's nullable id is unwrapped with .Value, which throws if it is null.
        return Recorder.SaveRun(Run(_clock, tests), Project, didBuild: false, manifest, agent)!.Value;
    }

    /// <summary>
    /// Started is five seconds before Finished. Every test lasts 10 ms, and a failed one gets the
    /// error message "boom".
    /// </summary>
    public static TestRun Run(DateTimeOffset finished, params (string Name, TestStatus Status, string? Output)[] tests) => new()
    {
        RunId = Guid.NewGuid(),
        Started = finished.AddSeconds(-5),
        Finished = finished,
        Command = "dotnet test",
        Tests = tests.Select(test => new TestResult
        {
            FullyQualifiedName = test.Name,
            DisplayName = test.Name,
            Status = test.Status,
            Output = test.Output,
            ErrorMessage = test.Status == TestStatus.Failed ? "boom" : null,
            Duration = TimeSpan.FromMilliseconds(10),
        }).ToList(),
    };

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, so pools are cleared before
        // deleting. A delete that still fails with an IOException is ignored.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Root, recursive: true); }
        catch (IOException) { }
    }
}
