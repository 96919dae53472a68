/*
 * Tests flaky-test detection over four recorded runs of the fixture project, each saved with a
 * snapshot of the fixture's source. Two files are edited between runs. The detector must separate
 * flips on identical source from flips after a change, and, given an impact map, changes that
 * cannot reach a test from changes that can.
 */
using TestBench.Core.History;
using TestBench.Core.Impact;
using TestBench.Core.Model;

namespace TestBench.Tests;

public sealed class FlakyTests : IDisposable
{
    private const string Adds = "Calc.Tests.CalculatorTests.Adds";
    private const string Doubles = "Calc.Tests.CalculatorTests.Doubles";
    private const string Inner = "Calc.Tests.CalculatorTests+Nested.Inner";
    private readonly TempFixture _fixture = new();

    public void Dispose() => _fixture.Dispose();

    [Fact]
    public void FlipsWithoutAReachingChangeAreFlakyAndOnIdenticalSourceProven()
    {
        var recorder = new RunRecorder(_fixture.DatabasePath);
        // Captures the source tree just before saving, so each run is tied to the tree it ran
        // against.
        void Record(TestStatus adds, TestStatus inner, TestStatus doubles) => recorder.SaveRun(
            HistoryScratch.Run(DateTimeOffset.UtcNow, (Adds, adds, null), (Inner, inner, null), (Doubles, doubles, null)),
            _fixture.TestProject, false, recorder.CaptureSource(_fixture.Root)!.ManifestId);
        void Edit(string file) => File.AppendAllText(_fixture.File(file), "// edited");

        const TestStatus Pass = TestStatus.Passed, Fail = TestStatus.Failed;
        // Adds goes Pass, Fail, Pass, Pass: two flips, the first on identical source. Inner flips
        // once, after only Unused.cs changed. Doubles flips once, after Calculator.cs changed.
        Record(Pass, Pass, Pass);
        Record(Fail, Pass, Pass);
        Edit("Calc/Unused.cs");
        Record(Pass, Fail, Pass);
        Edit("Calc/Calculator.cs");
        Record(Pass, Fail, Fail);

        var map = ImpactAnalyzer.Create(ProjectSourceCollector.CollectSourceFiles(_fixture.TestProject)).BuildMap();
        using var database = HistoryDatabase.Open(_fixture.DatabasePath);
        var detector = new FlakyDetector(database);
        var report = detector.Detect(_fixture.TestProject, 100, map, _fixture.Root);

        // With the map, Inner's flip still counts, because Unused.cs is not reachable from it.
        // Doubles is absent, as its flip followed a change to Calculator.cs.
        Assert.Equal([Adds, Inner], report.Tests.Select(test => test.FullyQualifiedName));
        Assert.Equal((4, true), (report.RunsExamined, report.UsedImpactMap));
        var adds = report.Tests[0];
        Assert.Equal((FlakyConfidence.Proven, 2, 4), (adds.Confidence, adds.Flips, adds.RunsObserved));
        Assert.True(adds.Evidence[0].SameCodeState);
        var inner = report.Tests[1];
        Assert.Equal(FlakyConfidence.Likely, inner.Confidence);
        Assert.EndsWith("(1 file(s) changed, none reachable from the test)", Assert.Single(inner.Evidence).ToString());
        Assert.Equal("2 flaky test(s), 1 proven on identical source, across 4 run(s).", report.Summary);

        // Without a map only flips on identical source count. Inner drops out, and Adds keeps just
        // the one flip between its first two runs.
        var withoutMap = detector.Detect(_fixture.TestProject, 100);
        Assert.Equal([Adds], withoutMap.Tests.Select(test => test.FullyQualifiedName));
        Assert.Single(withoutMap.Tests[0].Evidence);
        Assert.False(withoutMap.UsedImpactMap);
    }
}
