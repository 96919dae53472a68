/*
 * Tests source-based test discovery and the joining of run results with discovered tests. The
 * first test discovers from a temporary fixture project, with an extra file under obj. The second
 * discovers from an inline source string and passes hand-made results to TestReconciler, covering
 * theory rows, a test that never ran and a result with no discovered test.
 */
using TestBench.Core.Discovery;
using TestBench.Core.Model;

namespace TestBench.Tests;

public sealed class DiscoveryTests
{
    [Fact]
    public async Task DiscoversFactsTheoriesTraitsAndSkipsFromSource()
    {
        using var fixture = new TempFixture();
        // A Fact placed under obj. The expected names below leave out G.InObj, so discovery must
        // skip that folder.
        var generated = fixture.File("Calc.Tests/obj/Generated.cs");
        Directory.CreateDirectory(Path.GetDirectoryName(generated)!);
        File.WriteAllText(generated, "public class G { [Xunit.Fact] public void InObj() { } }");

        var tests = await new RoslynTestDiscoverer().DiscoverAsync(fixture.TestProject, CancellationToken.None);

        // Assert.Equal compares sequences in order, so this also pins the order. It is ordinal,
        // and '+' sorts before '.', which puts the nested class Outer+Inner first.
        Assert.Equal(
            new[]
            {
                "Calc.Tests.CalculatorTests+Nested.Inner",
                "Calc.Tests.CalculatorTests.Adds",
                "Calc.Tests.CalculatorTests.Doubles",
                "Calc.Tests.CalculatorTests.Fails",
                "Calc.Tests.CalculatorTests.Pending",
                "Calc.Tests.CalculatorTests.SlowGate",
            },
            tests.Select(test => test.FullyQualifiedName));

        var adds = tests.Single(test => test.MethodName == "Adds");
        Assert.Equal("Adds two numbers", adds.DisplayName);
        Assert.Equal(new TestTrait("Area", "Math"), Assert.Single(adds.Traits));
        // 18 is the one-based line of the Adds method name in the fixture's calculator test
        // source.
        Assert.Equal(18, adds.SourceLine);
        Assert.Equal("Calc.Tests", adds.Namespace);
        Assert.Equal(Path.GetFullPath(fixture.TestProject), adds.ProjectPath);

        Assert.True(tests.Single(test => test.MethodName == "Doubles").IsTheory);
        Assert.Equal("not ready", tests.Single(test => test.MethodName == "Pending").SkipReason);
        Assert.Contains(new TestTrait("Category", "Slow"), tests.Single(test => test.MethodName == "SlowGate").Traits);
        Assert.Equal("CalculatorTests+Nested", tests[0].ClassName);
    }

    [Fact]
    public void ReconcilerJoinsTheoryRowsToTheirMethodAndKeepsRuntimeOnlyResults()
    {
        var discovered = new RoslynTestDiscoverer().DiscoverFromSource(
            "namespace N; public class C { [Xunit.Theory] public void T(int x) { } [Xunit.Fact] public void F() { } }");
        TestResult Row(string name, TestStatus status) => new() { FullyQualifiedName = name, DisplayName = name, Status = status };

        // Two data rows of T carry their arguments in the name and must join the discovered theory
        // N.C.T. N.C.Generated matches nothing discovered and is expected to be kept as
        // runtime-only.
        var reconciled = TestReconciler.Reconcile(discovered,
        [
            Row("N.C.T(x: 1)", TestStatus.Passed),
            Row("N.C.T(x: 2)", TestStatus.Failed),
            Row("N.C.Generated", TestStatus.Passed),
        ]);

        var theory = reconciled.Single(test => test.FullyQualifiedName == "N.C.T");
        Assert.Equal(2, theory.Results.Count);
        // The theory takes its worst row's status, Failed over Passed, and the failing row becomes
        // the primary result.
        Assert.Equal(TestStatus.Failed, theory.Status);
        Assert.Equal("N.C.T(x: 2)", theory.PrimaryResult!.FullyQualifiedName);
        // F was discovered but got no result, so it has not run.
        Assert.False(reconciled.Single(test => test.FullyQualifiedName == "N.C.F").HasRun);
        Assert.True(reconciled.Single(test => test.FullyQualifiedName == "N.C.Generated").IsRuntimeOnly);
    }
}
