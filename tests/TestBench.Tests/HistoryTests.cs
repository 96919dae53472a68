/*
 * Tests the run history: storing runs with deduplicated source snapshots, latest-run and last-pass
 * queries, run comparison, timing, explanations, sessions, lost updates and output drift. Each
 * test gets a fresh HistoryScratch and records runs through it or saves TestRun values directly.
 * It then opens the database and queries through the store, detector and analyzer types.
 */
using TestBench.Core.History;
using TestBench.Core.Model;

namespace TestBench.Tests;

public sealed class HistoryTests : IDisposable
{
    private const TestStatus Pass = TestStatus.Passed;
    private const TestStatus Fail = TestStatus.Failed;
    private readonly HistoryScratch _scratch = new();

    public void Dispose() => _scratch.Dispose();

    [Fact]
    public void RunIsStoredWithItsSourceAndAnIdenticalRerunIsMetadataOnly()
    {
        // The first capture stores a.cs and b.cs: two files, two new blobs and two manifest rows.
        // obj/skipped.cs is not counted.
        var first = _scratch.Recorder.CaptureSource(_scratch.SourceRoot)!;
        Assert.Equal((2, 2, 2), (first.FileCount, first.NewBlobCount, first.ManifestRowsWritten));
        var run = HistoryScratch.Run(DateTimeOffset.UtcNow, ("T.A", Pass, "out"), ("T.B", Fail, null));
        var runId = _scratch.Recorder.SaveRun(run, HistoryScratch.Project, true, first.ManifestId)!.Value;

        // Capturing the unchanged tree again yields the same manifest id and writes no blobs or
        // rows.
        var again = _scratch.Recorder.CaptureSource(_scratch.SourceRoot)!;
        Assert.Equal((first.ManifestId, 0, 0), (again.ManifestId, again.NewBlobCount, again.ManifestRowsWritten));
        // The same results in reverse order, saved with didBuild false instead of true. It is
        // still expected to be marked identical to the first run, so neither order nor the build
        // flag matters.
        var rerun = _scratch.Recorder.SaveRun(HistoryScratch.Run(DateTimeOffset.UtcNow, ("T.B", Fail, null), ("T.A", Pass, "out")),
            HistoryScratch.Project, false, again.ManifestId)!.Value;

        // Editing one file writes exactly one new blob and one manifest row. b.cs is still
        // resolved through the new manifest.
        _scratch.Write("a.cs", "class A { int x; }");
        var edited = _scratch.Recorder.CaptureSource(_scratch.SourceRoot)!;
        Assert.Equal((1, 1), (edited.ManifestRowsWritten, edited.NewBlobCount));

        using var database = _scratch.Open();
        var store = new RunHistoryStore(database);
        Assert.Equal(runId, store.RecentRuns().Single(record => record.Id == rerun).IdenticalToRunId);
        // Results of the rerun come back ordered by name, not in saved order, and carry the output
        // "out".
        Assert.Equal(["T.A", "T.B"], store.ResultsFor(rerun).Select(row => row.FullyQualifiedName));
        Assert.Equal("out", store.ResultsFor(rerun)[0].Output);
        var snapshots = new SourceSnapshotService(database);
        Assert.Equal("class A { int x; }", System.Text.Encoding.UTF8.GetString(snapshots.ReadFileBytes(edited.ManifestId, "a.cs")!));
        Assert.Equal(["a.cs", "b.cs"], snapshots.ResolveManifest(edited.ManifestId).Keys.Order());
        // Only a.cs differs between the first and the edited manifest, as a modification.
        Assert.Equal([new ChangedFile("a.cs", SourceChangeKind.Modified)], snapshots.Diff(first.ManifestId, edited.ManifestId));
    }

    [Fact]
    public void HistoryAnswersLatestNotesAndLastPasses()
    {
        // Each Record finishes one minute after the previous one, so red is the latest run.
        var green = _scratch.Record(1, null, ("T.A", Pass, null));
        var red = _scratch.Record(1, null, ("T.A", Pass, null), ("T.B", Fail, null));

        using var database = _scratch.Open();
        var store = new RunHistoryStore(database);
        Assert.Equal(red, store.LatestRun()!.Id);
        Assert.Equal([red, green], store.RecentRuns().Select(run => run.Id));
        Assert.True(store.SetNote(red, "trying a fix"));
        // Setting a note on an unknown run id returns false instead of failing.
        Assert.False(store.SetNote(999, "none"));
        Assert.Equal("trying a fix", store.LatestRun()!.Note);
        // red contains a failure, so the last fully passing run is green. The lookup is per
        // project, so another path finds none.
        Assert.Equal(green, store.FindLastFullyPassingRun(HistoryScratch.Project)!.Id);
        Assert.Null(store.FindLastFullyPassingRun("/elsewhere/Other.csproj"));
        // T.A passed in both runs, so the later one, red, is returned. T.B never passed.
        Assert.Equal(red, store.FindLastRunWhereTestPassed("T.A")!.Id);
        Assert.Null(store.FindLastRunWhereTestPassed("T.B"));
    }

    [Fact]
    public void CompareRunsReportsBreaksFixesAddedRemovedOutputAndFiles()
    {
        // One run pair covers every kind of change. T.Breaks goes Pass to Fail, T.Fixed goes Fail
        // to Pass, T.Talks keeps passing with new output, T.Gone disappears and T.New appears;
        // b.cs is edited in between.
        var before = _scratch.Record(1, null, ("T.Breaks", Pass, null), ("T.Fixed", Fail, null), ("T.Talks", Pass, "one"), ("T.Gone", Pass, null));
        _scratch.Write("b.cs", "class B { void M() { } }");
        var after = _scratch.Record(1, null, ("T.Breaks", Fail, null), ("T.Fixed", Pass, null), ("T.Talks", Pass, "two"), ("T.New", Pass, null));

        using var database = _scratch.Open();
        var store = new RunHistoryStore(database);
        var comparison = store.CompareRuns(before, after);

        Assert.Equal([new TestStatusChange("T.Breaks", "Passed", "Failed")], comparison.Broke);
        Assert.Equal([new TestStatusChange("T.Fixed", "Failed", "Passed")], comparison.Fixed);
        Assert.Equal(["T.New"], comparison.AddedTests);
        Assert.Equal(["T.Gone"], comparison.RemovedTests);
        Assert.Equal(["T.Talks"], comparison.OutputChanged);
        Assert.Equal([new ChangedFile("b.cs", SourceChangeKind.Modified)], comparison.ChangedFiles);
        Assert.Null(comparison.Warning);

        // A run saved for another project is refused: the comparison carries a "Not compared"
        // warning and empty lists.
        var other = new RunHistoryStore(database).SaveRun(HistoryScratch.Run(DateTimeOffset.UtcNow, ("T.Breaks", Pass, null)), "/elsewhere/Other.csproj", false, null);
        var refused = store.CompareRuns(after, other);
        Assert.StartsWith("Not compared", refused.Warning);
        Assert.Empty(refused.Broke);
    }

    [Fact]
    public void TimingFlagsASlowLatestRunAgainstThePriorMedian()
    {
        using var database = _scratch.Open();
        var store = new RunHistoryStore(database);
        // Four runs of T.A at 10, 12, 11 and 30 ms. After the first there is one sample, no change
        // percent and no regression. At the end the latest is 30 ms against 11, the median of the
        // three earlier runs (10, 11 and 12), and that is flagged as a regression.
        foreach (var milliseconds in new[] { 10, 12, 11, 30 })
        {
            var run = HistoryScratch.Run(DateTimeOffset.UtcNow, ("T.A", Pass, null));
            var slowed = new TestRun
            {
                RunId = run.RunId, Started = run.Started, Finished = run.Finished, Command = run.Command,
                Tests = [new TestResult { FullyQualifiedName = "T.A", DisplayName = "T.A", Status = Pass, Duration = TimeSpan.FromMilliseconds(milliseconds) }],
            };
            store.SaveRun(slowed, HistoryScratch.Project, false, null);
            if (milliseconds == 10)
            {
                Assert.Equal((1, null, false), (store.Timing("T.A")!.SampleSize, store.Timing("T.A")!.ChangePercent, store.Timing("T.A")!.IsRegression));
            }
        }

        var timing = store.Timing("T.A")!;
        Assert.Equal((30, 11, 3), (timing.LatestMs, timing.MedianMs, timing.SampleSize));
        Assert.True(timing.IsRegression);
        Assert.Null(store.Timing("T.Unknown"));
    }

    [Fact]
    public void ExplainNamesTheFilesChangedSinceTheLastPass()
    {
        var passed = _scratch.Record(1, null, ("T.A", Pass, null));
        // b.cs is modified and c.cs added after the last pass. The explanation marks them "* b.cs"
        // and "+ c.cs", in that order.
        _scratch.Write("b.cs", "class B { broken }");
        _scratch.Write("c.cs", "class C { }");
        _scratch.Record(1, null, ("T.A", Fail, null));

        using var database = _scratch.Open();
        var explanation = new RunHistoryStore(database).Explain("T.A");

        Assert.Equal(passed, explanation.LastPassingRunId);
        Assert.NotNull(explanation.LastPassedUtc);
        Assert.Equal(["* b.cs", "+ c.cs"], explanation.ChangedFiles.Select(file => file.ToString()));
        // A test that never passed has no last-pass time.
        Assert.Null(new RunHistoryStore(database).Explain("T.Never").LastPassedUtc);
    }

    [Fact]
    public void ReadersFollowARerunStoredAsIdenticalToAnEarlierRun()
    {
        // Pass, fail, pass with the same source and output. The latest run is stored as identical
        // to an earlier one, yet readers must report the third run itself as the last pass.
        _scratch.Record(1, null, ("T.A", Pass, "a"));
        _scratch.Record(1, null, ("T.A", Fail, "a"));
        var passedAgain = _scratch.Record(1, null, ("T.A", Pass, "a"));

        using var database = _scratch.Open();
        var store = new RunHistoryStore(database);
        Assert.NotNull(store.LatestRun()!.IdenticalToRunId);
        Assert.Equal(passedAgain, store.FindLastRunWhereTestPassed("T.A")!.Id);
        Assert.Equal(passedAgain, store.Explain("T.A").LastPassingRunId);
        var transition = new BisectService(database).FindTransition("T.A", HistoryScratch.Project);
        // No failure follows the last pass, so the bisect transition has no first failing run.
        Assert.Equal((passedAgain, null), (transition.LastPassingRunId, transition.FirstFailingRunId));

        // A fourth run with new output. The drift found against the previous run must name the
        // third run as its before side, although that run was stored as identical.
        var changed = _scratch.Record(1, null, ("T.A", Pass, "c"));
        var drift = Assert.Single(new OutputDriftDetector(database).AgainstPrevious(changed).Drifts);
        Assert.Equal((passedAgain, true), (drift.BeforeRunId, drift.IsSilent));
    }

    [Fact]
    public void SessionsSplitOnIdleGapsAndRenderAsTextAndHtml()
    {
        // Gaps of 5 and 10 minutes keep the first three runs in one 15-minute session, and the
        // 120-minute gap starts a second one. The red streak lasts from the failing run to the
        // next pass, 10 minutes.
        _scratch.Record(0, "claude-code", ("T.A", Pass, null));
        _scratch.Write("a.cs", "class A { bad }");
        _scratch.Record(5, "claude-code", ("T.A", Fail, null));
        _scratch.Record(10, "claude-code", ("T.A", Pass, null));
        _scratch.Record(120, "copilot", ("T.A", Pass, null));

        using var database = _scratch.Open();
        var sessions = SessionBuilder.Build(database, HistoryScratch.Project);

        Assert.Equal([3, 1], sessions.Select(session => session.Entries.Count));
        Assert.Equal("3 run(s) over 15m, claude-code, 1 file(s) touched, ended green.", sessions[0].Headline());
        Assert.Equal(TimeSpan.FromMinutes(10), sessions[0].LongestRedStreak());
        Assert.Equal("broke 1, 1 file(s) edited", sessions[0].Entries[1].Headline());

        var text = SessionNarrator.ToText(sessions);
        Assert.Contains("Longest red streak: 10m", text);
        Assert.Contains("broke  T.A", text);
        // The text lists the newer session first.
        Assert.True(text.IndexOf("Session 2", StringComparison.Ordinal) < text.IndexOf("Session 1", StringComparison.Ordinal));
        var written = SessionNarrator.WriteHtml(sessions, path: Path.Combine(_scratch.Root, "report.html"));
        Assert.Contains("<tr class=\"red\">", File.ReadAllText(written));
    }

    [Fact]
    public void LostUpdateAndSilentDriftBecomePostRunWarnings()
    {
        // a.cs is A in alice's run, B in bob's run, then A again in alice's later run. Bob's
        // change is expected to be reported as lost, between different agents.
        _scratch.Write("a.cs", "A");
        _scratch.Record(1, "alice", ("T.A", Pass, "v1"), ("T.B", Pass, null));
        _scratch.Write("a.cs", "B");
        var lostRun = _scratch.Record(1, "bob", ("T.A", Pass, "v1"), ("T.B", Pass, null));
        _scratch.Write("a.cs", "A");
        var overwriting = _scratch.Record(1, "alice", ("T.A", Pass, "v2"), ("T.B", Fail, null));

        using var database = _scratch.Open();
        var lost = Assert.Single(new LostUpdateDetector(database).Detect(HistoryScratch.Project).LostUpdates);
        Assert.Equal(("a.cs", lostRun, overwriting, "bob"), (lost.Path, lost.LostRunId, lost.OverwritingRunId, lost.LostAgent));
        Assert.True(lost.DifferentAgents);

        // Analyzing the overwriting run gives two warnings: the discarded change, and T.A still
        // passing with different output. Analyzing bob's run gives none.
        var report = PostRunAnalyzer.Analyze(database, overwriting, HistoryScratch.Project);
        Assert.Equal(2, report.Warnings.Count);
        Assert.StartsWith($"This run's tree discarded 1 change(s) recorded earlier: a.cs (from run {lostRun}, bob)", report.Warnings[0]);
        Assert.Equal("1 test(s) still pass but print something different than last time: T.A.", report.Warnings[1]);
        Assert.Empty(PostRunAnalyzer.Analyze(database, lostRun, HistoryScratch.Project).Warnings);
    }

    [Fact]
    public void OutputDriftIsFoundAndBaselinesAreKeptByName()
    {
        // T.A changes one middle line. T.B keeps its output but starts failing. T.C is new. Both
        // changed tests drift, but only T.A, which still passes, drifts silently.
        var first = _scratch.Record(1, null, ("T.A", Pass, "line 1\nline 2\nline 3"), ("T.B", Pass, "same"));
        var second = _scratch.Record(1, null, ("T.A", Pass, "line 1\nline two\nline 3"), ("T.B", Fail, "same"), ("T.C", Pass, null));

        using var database = _scratch.Open();
        var detector = new OutputDriftDetector(database);
        // With one line of context the diff shows the unchanged lines around the change, and marks
        // the removed line with '-' and the added line with '+'.
        var drift = detector.Compare(first, second, contextLines: 1);

        Assert.Equal(["T.A", "T.B"], drift.Drifts.Select(item => item.FullyQualifiedName));
        Assert.Equal(["T.A"], drift.Silent.Select(item => item.FullyQualifiedName));
        Assert.Equal(["line 1", "-line 2", "+line two", "line 3"], drift.Drifts[0].Diff.Select(line => line.ToString().Trim()));
        Assert.Equal(["T.C"], drift.AddedTests);
        Assert.Equal(drift.Drifts.Count, detector.AgainstPrevious(second).Drifts.Count);
        Assert.Equal(second, detector.Latest()!.AfterRunId);

        // No baseline exists yet, so the comparison returns null. SetBaseline without a name is
        // expected to store it as "default".
        Assert.Null(detector.CompareToBaseline(second));
        detector.SetBaseline(first, note: "known good");
        detector.SetBaseline(second, "release");
        Assert.Equal(["default", "release"], detector.ListBaselines().Select(baseline => baseline.Name));
        // The comparison uses "default", the first run, and finds T.A's one silent drift.
        var againstBaseline = detector.CompareToBaseline(second)!;
        Assert.Equal(("default", 1), (againstBaseline.BaselineName, againstBaseline.Silent.Count));
        // RemoveBaseline reports whether a baseline was removed, so the second call returns false.
        Assert.True(detector.RemoveBaseline("release"));
        Assert.False(detector.RemoveBaseline("release"));
        Assert.Equal(first, detector.GetBaseline()!.RunId);

        // T.B fails again with the same output but a different error message. The one drift found
        // for it is not silent.
        var failedAgain = new TestResult { FullyQualifiedName = "T.B", DisplayName = "T.B", Status = Fail, Output = "same", ErrorMessage = "bang" };
        var reworded = new RunHistoryStore(database).SaveRun(new TestRun
        {
            RunId = Guid.NewGuid(), Started = DateTimeOffset.UtcNow, Finished = DateTimeOffset.UtcNow, Command = "dotnet test", Tests = [failedAgain],
        }, HistoryScratch.Project, false, null);
        Assert.False(Assert.Single(detector.Compare(second, reworded).Drifts).IsSilent);
    }
}
