/*
 * Drives the desktop view models against a fixture copy. It covers loading a solution or a
 * project, narrowing a run by search and gates, and the command text this produces. It also covers
 * running and archiving a run, filling the insights view from a scratch history, and the text of
 * history and snapshot rows. Each instance owns its fixture, which is deleted in Dispose.
 */
using TestBench.Core.Discovery;
using TestBench.Core.Execution;
using TestBench.Core.History;
using TestBench.Core.Impact;
using TestBench.Core.Model;
using TestBench.ViewModels;

namespace TestBench.Tests;

public sealed class ViewModelTests : IDisposable
{
    private const string Class = "Calc.Tests.CalculatorTests";
    private readonly TempFixture _fixture = new();

    public void Dispose() => _fixture.Dispose();

    [Fact]
    public async Task SolutionOffersItsTestProjectsAndSearchNarrowsTheRun()
    {
        var main = new MainViewModel();
        await main.LoadProjectCommand.ExecuteAsync(_fixture.File("Sample.sln"));

        // Loading the solution lists both of its test projects, selects the first and discovers
        // that project's tests.
        Assert.Equal(["Calc.Tests", "Other.Tests"], main.SolutionProjects.Select(project => project.Name));
        Assert.True(main.HasSolutionProjects);
        Assert.Same(main.SolutionProjects[0], main.SelectedSolutionProject);
        Assert.Equal(_fixture.TestProject, main.ProjectPath);
        Assert.Equal([Class, Class + "+Nested"], main.Roots.Select(root => root.Name));
        // Every discovered test is selected, so the run options carry no filter and the command
        // has no --filter.
        Assert.Equal((6, 6), (main.DiscoveredCount, main.SelectedCount));
        Assert.Null(main.BuildRunOptions().Filter);
        Assert.Equal($"dotnet test {_fixture.TestProject} -c Debug -v normal", main.GeneratedCommand);

        // The search leaves only SlowGate selected, and that single name becomes the filter.
        main.SearchText = "slow";
        Assert.Equal(1, main.SelectedCount);
        Assert.Equal($"FullyQualifiedName={Class}.SlowGate", main.BuildRunOptions().Filter);
        // Enabling the gate puts its variable in front of the command.
        main.Gates.Single(gate => gate.EnvironmentVariable == "RUN_SLOW_TESTS").IsEnabled = true;
        Assert.StartsWith("RUN_SLOW_TESTS=1 dotnet test", main.GeneratedCommand);
        main.Build = false;
        Assert.Equal($"RUN_SLOW_TESTS=1 dotnet test {_fixture.TestProject} -c Debug --no-build --filter FullyQualifiedName={Class}.SlowGate -v normal",
            main.GeneratedCommand);

        main.Engine = TestEngine.VsTest;
        Assert.True(main.SupportsLiveResults);

        // Selecting another project starts a load by itself. Awaiting ExecutionTask waits for that
        // load, and the project list is kept.
        main.SelectedSolutionProject = main.SolutionProjects[1];
        await main.LoadProjectCommand.ExecutionTask!;
        Assert.Equal(["Other.Tests.OtherTests"], main.Roots.Select(root => root.Name));
        Assert.Equal(2, main.SolutionProjects.Count);

        // A missing solution is reported in StatusMessage instead of throwing.
        await main.LoadProjectCommand.ExecuteAsync(_fixture.File("Missing.sln"));
        Assert.Equal("No test projects found in Missing.sln.", main.StatusMessage);

        var failing = new MainViewModel(new FailingDiscoverer());
        // A discovery error escapes ExecuteAsync. The project list is still filled, so the
        // solution was read before discovery failed.
        await Assert.ThrowsAsync<IOException>(() => failing.LoadProjectCommand.ExecuteAsync(_fixture.File("Sample.sln")));
        // A load started by selecting a project catches the same error and shows it in
        // StatusMessage.
        failing.SelectedSolutionProject = failing.SolutionProjects[1];
        Assert.Equal("Could not load the project: unreadable", failing.StatusMessage);
    }

    /// <summary>
    /// Its discovery task always faults with IOException("unreadable").
    /// </summary>
    private sealed class FailingDiscoverer : ITestDiscoverer
    {
        public Task<IReadOnlyList<DiscoveredTest>> DiscoverAsync(string projectPath, CancellationToken cancellationToken) =>
            Task.FromException<IReadOnlyList<DiscoveredTest>>(new IOException("unreadable"));
    }

    [Fact]
    public async Task RunUpdatesTheTreeShowsFailuresFirstAndIsArchived()
    {
        // Giving the view model a recorder is what makes it archive the run.
        var main = new MainViewModel(recorder: new RunRecorder(_fixture.DatabasePath));
        await main.LoadProjectCommand.ExecuteAsync(_fixture.TestProject);
        // A project file loaded directly yields no solution project list.
        Assert.Empty(main.SolutionProjects);
        var running = new List<bool>();
        // Records each IsRunning change, so the test can check that exactly one true is followed
        // by one false.
        main.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(main.IsRunning)) running.Add(main.IsRunning); };

        await main.RunCommand.ExecuteAsync(null);
        // The command reports IsRunning false from its own continuation, which may come after ours.
        SpinWait.SpinUntil(() => running.Count == 2, TimeSpan.FromSeconds(10));
        Assert.Equal([true, false], running);

        // By default only the tests that did not pass are listed, with Fails first and selected.
        // The skipped Pending counts among the three failures, and SlowGate fails because no gate
        // is enabled.
        Assert.Equal([Class + ".Fails", Class + ".Pending", Class + ".SlowGate"], main.Results.Select(result => result.FullyQualifiedName));
        Assert.Equal(Class + ".Fails", main.SelectedResult!.FullyQualifiedName);
        Assert.StartsWith("Showing 3 failure(s).", main.ResultsSummary);
        // The status line gives the counts, the elapsed seconds, the archive run id and the number
        // of captured source files.
        Assert.Matches(@"^5 passed   2 failed   1 skipped   [\d.,]+ sec   archived as run 1 with 10 source file\(s\)$", main.StatusMessage);
        // A failing child marks its class node failed. The Doubles node is passed because both of
        // its cases passed.
        Assert.Equal(TestStatus.Failed, main.Roots[0].Status);
        Assert.Equal(TestStatus.Passed, main.Roots[0].Children.Single(node => node.Name == "Doubles").Status);
        Assert.Equal(8, main.CompletedCount);
        main.ShowOnlyFailures = false;
        Assert.Contains(main.Results, result => result.Status == TestStatus.Passed);

        // The archived run keeps the project path and failed count, and a manifest id shows that
        // the source was captured.
        using var database = HistoryDatabase.Open(_fixture.DatabasePath);
        var archived = new RunHistoryStore(database).LatestRun()!;
        Assert.Equal((_fixture.TestProject, 2), (archived.ProjectPath, archived.Failed));
        Assert.NotNull(archived.ManifestId);
    }

    [Fact]
    public void InsightsFillTheirListsNarrativeAndReport()
    {
        using var scratch = new HistoryScratch();
        // The contents of a.cs go A, B and back to A, with bob's run in the middle. T.A keeps
        // passing while its output changes, and T.B alternates between passing and failing.
        scratch.Write("a.cs", "A");
        scratch.Record(1, "alice", ("T.A", TestStatus.Passed, "v1"), ("T.B", TestStatus.Passed, null));
        scratch.Write("a.cs", "B");
        scratch.Record(1, "bob", ("T.A", TestStatus.Passed, "v1"), ("T.B", TestStatus.Failed, null));
        scratch.Write("a.cs", "A");
        scratch.Record(1, "alice", ("T.A", TestStatus.Passed, "v2"), ("T.B", TestStatus.Passed, null));
        scratch.Record(1, "alice", ("T.A", TestStatus.Passed, "v3"), ("T.B", TestStatus.Failed, null));
        var map = ImpactAnalyzer.Create(ProjectSourceCollector.CollectSourceFiles(_fixture.TestProject)).BuildMap();

        // The insights view gets a database opener and a map factory, and reads history only when
        // RefreshCommand runs.
        var insights = new InsightsViewModel(scratch.Open, () => map) { ProjectPath = HistoryScratch.Project, SourceRoot = scratch.SourceRoot };
        insights.RefreshCommand.Execute(null);

        // The return to A after bob's run counts as one discarded change between agents. The first
        // entry of each list is selected automatically.
        Assert.True(Assert.Single(insights.LostUpdates).IsCrossAgent);
        Assert.Same(insights.LostUpdates[0], insights.SelectedLostUpdate);
        Assert.Equal(["T.A", "T.B"], insights.Drifts.Select(drift => drift.Drift.FullyQualifiedName));
        Assert.True(insights.SelectedDrift!.Drift.IsSilent);
        Assert.Equal("T.B", Assert.Single(insights.FlakyTests).Test.FullyQualifiedName);
        // Untested files come from the impact map, where Unused.cs is the only one.
        Assert.EndsWith("Calc/Unused.cs", Assert.Single(insights.UntestedFiles).Path);
        Assert.Equal("1 discarded change(s) between agents.   1 silent output change(s).   1 flaky test(s).", insights.StatusMessage);
        Assert.StartsWith("Session 1", insights.Narrative);

        // ExportReport writes the HTML report and returns its path.
        var report = insights.ExportReport(Path.Combine(scratch.Root, "report.html"));
        Assert.Contains("discarded a.cs from run 2 (bob)", File.ReadAllText(report));
    }

    [Fact]
    public void HistoryAndSnapshotRowsDescribeTheirRecords()
    {
        var row = new RunSummaryViewModel(new RunRecord { Failed = 2, Passed = 5, DidBuild = true, StartedUtcTicks = 0, FinishedUtcTicks = TimeSpan.FromSeconds(3).Ticks });
        // Outcome shows the failed count when it is not zero. Duration is the difference between
        // the start ticks and the finish ticks.
        Assert.Equal(("2 failed", "built", TimeSpan.FromSeconds(3)), (row.Outcome, row.BuildState, row.Duration));
        // With no failures, Outcome falls back to the passed count.
        Assert.Equal("5 passed", new RunSummaryViewModel(new RunRecord { Passed = 5 }).Outcome);

        var change = new SnapshotChangeViewModel(new TestBench.Core.Snapshots.SnapshotChange("T.A", false, [new("$.name", "\"a\"", "\"b\"")]));
        // A change with one difference is summarised by its count and starts checked.
        Assert.Equal(("T.A", "1 difference(s)", true), (change.Name, change.Summary, change.IsChecked));
        Assert.Equal("new snapshot", new SnapshotChangeViewModel(new("T.B", true, [])).Summary);
    }
}
