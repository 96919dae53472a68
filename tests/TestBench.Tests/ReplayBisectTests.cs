/*
 * Records runs of the fixture into a history database with their source archived, then rebuilds a
 * recorded run on disk and reruns it. It also bisects the files that changed between a passing run
 * and a failing run. Each instance owns a fixture copy and a RunRecorder bound to that copy's
 * database. Record saves a run and returns its id, and passing a null manifest records a run with
 * no archived source.
 */
using TestBench.Core.Execution;
using TestBench.Core.Filtering;
using TestBench.Core.History;
using TestBench.Core.Model;

namespace TestBench.Tests;

public sealed class ReplayBisectTests : IDisposable
{
    private const string Adds = "Calc.Tests.CalculatorTests.Adds";
    private readonly TempFixture _fixture = new();
    private readonly RunRecorder _recorder;

    public ReplayBisectTests() => _recorder = new RunRecorder(_fixture.DatabasePath);

    public void Dispose() => _fixture.Dispose();

    /// <summary>
    /// The null-forgiving Value means every SaveRun call here is expected to return an id.
    /// </summary>
    private long Record(TestRun run, long? manifestId) => _recorder.SaveRun(run, _fixture.TestProject, true, manifestId)!.Value;

    [Fact]
    public async Task RecordedRunIsMaterialisedByteForByteAndReplaysFaithfully()
    {
        // CaptureSource archives the fixture root and yields a manifest id and the number of files
        // captured.
        var capture = _recorder.CaptureSource(_fixture.Root)!;
        var run = await new DotnetTestRunner().RunAsync(new RunOptions { ProjectPath = _fixture.TestProject }, null, CancellationToken.None);
        var runId = Record(run, capture.ManifestId);

        using var database = HistoryDatabase.Open(_fixture.DatabasePath);
        var service = new RunReplayService(database);
        // With no target given, Materialize writes into a new directory under TestBenchPaths.Root.
        var materialized = service.Materialize(runId);

        Assert.StartsWith(TestBench.Core.TestBenchPaths.Root, materialized.Directory);
        Assert.Equal(Path.Combine(materialized.Directory, "Calc.Tests", "Calc.Tests.csproj"), materialized.ProjectPath);
        foreach (var file in new[] { "Sample.sln", "Calc/Calculator.cs", "Calc.Tests/CalculatorTests.cs" })
        {
            Assert.Equal(File.ReadAllBytes(_fixture.File(file)), File.ReadAllBytes(Path.Combine(materialized.Directory, file)));
        }

        // Every captured file is written back, not just the three files compared byte for byte
        // above.
        Assert.Equal(capture.FileCount, materialized.FilesWritten);
        File.AppendAllText(Path.Combine(materialized.Directory, "Calc/Greeter.cs"), "// local edit");
        // Materializing again into the same directory reports only the locally edited file, as
        // ExistsAndDiffers. Files that still match the archive raise no conflict.
        var conflict = Assert.Single(service.Materialize(runId, materialized.Directory).Conflicts!);
        Assert.Equal(("Calc/Greeter.cs", RestoredFile.ExistsAndDiffers), (conflict.Path, conflict.Reason));

        var replay = await service.ReplayAsync(runId);
        Assert.True(replay.IsFaithful, replay.Summary);
        // A faithful replay reproduces the recorded results, and seven of them are matched here.
        Assert.Equal(7, replay.Matched.Count);

        var mine = Path.Combine(replay.Directory, "mine.txt");
        File.WriteAllText(mine, "not from the archive");
        // This replay reuses the directory from the previous replay, overwriting it and narrowing
        // the run to Adds with a filter.
        var subset = await service.ReplayAsync(runId, new ReplayOptions
        {
            TargetDirectory = replay.Directory,
            Overwrite = true,
            KeepDirectory = false,
            Filter = FilterBuilder.FromFullyQualifiedNames([Adds]),
        });
        Assert.True(subset.IsFaithful, subset.Summary);
        Assert.Equal([Adds], subset.Matched);
        // mine.txt was never in the archive, and it survives even though KeepDirectory is false.
        Assert.True(File.Exists(mine));

        var uncaptured = Record(run, null);
        // A run saved without a manifest cannot be replayed. The service returns an unfaithful
        // result with a summary instead of throwing.
        var refused = await service.ReplayAsync(uncaptured);
        Assert.False(refused.IsFaithful);
        Assert.Equal("No source was archived for that run.", refused.Summary);
    }

    [Fact]
    public async Task BisectIsolatesTheFileThatBreaksTheTest()
    {
        // Builds a synthetic run in which only the status of Adds varies. Fails is always failed,
        // so Fails never passes in any recorded run.
        TestRun Run(TestStatus adds) => HistoryScratch.Run(DateTimeOffset.UtcNow, (Adds, adds, null), ("Calc.Tests.CalculatorTests.Fails", TestStatus.Failed, null));
        var good = Record(Run(TestStatus.Passed), _recorder.CaptureSource(_fixture.Root)!.ManifestId);
        // Two files change between the good capture and the bad capture. Per the bisect result
        // below, only the Calculator change breaks Adds.
        File.WriteAllText(_fixture.File("Calc/Calculator.cs"), File.ReadAllText(_fixture.File("Calc/Calculator.cs")).Replace("left + right", "left - right"));
        File.WriteAllText(_fixture.File("Calc/Greeter.cs"), File.ReadAllText(_fixture.File("Calc/Greeter.cs")).Replace("+ name", "+ name + \"!\""));
        var bad = Record(Run(TestStatus.Failed), _recorder.CaptureSource(_fixture.Root)!.ManifestId);

        using var database = HistoryDatabase.Open(_fixture.DatabasePath);
        var service = new BisectService(database);
        // FindTransition pairs the last passing run with the first failing run, and lists the
        // files that differ between their manifests in path order.
        var transition = service.FindTransition(Adds, _fixture.TestProject);
        Assert.Equal((good, bad), (transition.LastPassingRunId, transition.FirstFailingRunId));
        Assert.Equal(["Calc/Calculator.cs", "Calc/Greeter.cs"], transition.ChangedFiles.Select(file => file.Path));

        var result = await service.BisectAsync(Adds, _fixture.TestProject);

        Assert.True(result.IsProven, result.Summary);
        Assert.Equal(["Calc/Calculator.cs"], result.CulpritFiles);
        // Trial outcomes in order: the first trial did not reproduce the failure and the next two
        // did.
        Assert.Equal([false, true, true], result.Trials.Select(trial => trial.Reproduced));
        Assert.StartsWith("Calc/Calculator.cs causes", result.Summary);

        var never = await service.BisectAsync("Calc.Tests.CalculatorTests.Fails", _fixture.TestProject);
        // Fails has no passing run to bisect from, so the summary reports that it never passed in
        // the two recorded runs.
        Assert.Contains("has never passed in 2 recorded run(s)", never.Summary);
    }
}
