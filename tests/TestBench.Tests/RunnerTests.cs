/*
 * Runs the fixture's test project through the dotnet test and VsTest engines. It checks the
 * reported results, the live observer callbacks, filtering, environment gates, build failures,
 * cancellation and the generated command line. All tests share one TempFixture through
 * IClassFixture, so none of them edits its files. The build-failure test makes its own copy to
 * break.
 */
using TestBench.Core.Execution;
using TestBench.Core.Filtering;
using TestBench.Core.Model;

namespace TestBench.Tests;

public sealed class RunnerTests(TempFixture fixture) : IClassFixture<TempFixture>
{
    private const string Class = "Calc.Tests.CalculatorTests";
    /// <summary>
    /// SlowGate passes only when this variable is set. The filtered run below, which omits it,
    /// reports SlowGate as failed.
    /// </summary>
    private static readonly Dictionary<string, string> Slow = new() { ["RUN_SLOW_TESTS"] = "1" };

    /// <summary>
    /// Keys are display names, and ToDictionary throws on a duplicate key. The two Doubles cases
    /// share a fully qualified name but must have distinct display names. Tests without a custom
    /// display name are looked up by their fully qualified name, while Adds is looked up as "Adds
    /// two numbers".
    /// </summary>
    private static Dictionary<string, TestStatus> Statuses(IEnumerable<TestResult> tests) =>
        tests.ToDictionary(test => test.DisplayName, test => test.Status);

    [Fact]
    public async Task DotnetTestReturnsEachResultAndHonoursFilterAndGates()
    {
        var observed = new List<TestResult>();
        var lines = new List<string>();
        // Collects every output line and every completed result, so the callbacks can be compared
        // with the final run.
        var observer = new DelegateTestRunObserver(lines.Add, observed.Add);

        var run = await TestRunnerFactory.Create(TestEngine.DotnetTest).RunAsync(
            new RunOptions { ProjectPath = fixture.TestProject, Environment = Slow }, observer, CancellationToken.None);

        // The observer saw exactly the final results, in the same order.
        Assert.Equal(run.Tests, observed);
        Assert.NotEmpty(lines);
        // The exit code is 1 because the run contains the failing Fails test.
        Assert.Equal(1, run.ExitCode);
        var adds = run.Tests.Single(test => test.FullyQualifiedName == Class + ".Adds");
        // Output holds what the test itself wrote. Duration must be measured, not left at zero.
        Assert.Equal(("Adds two numbers", TestStatus.Passed, "adding 1 and 2"), (adds.DisplayName, adds.Status, adds.Output));
        Assert.True(adds.Duration > TimeSpan.Zero);
        var fails = run.Tests.Single(test => test.FullyQualifiedName == Class + ".Fails");
        Assert.Contains("Expected: 5", fails.ErrorMessage);
        Assert.Contains("CalculatorTests.cs", fails.StackTrace);
        // Doubles is one method that yields two results with the same fully qualified name.
        Assert.Equal(2, run.Tests.Count(test => test.FullyQualifiedName == Class + ".Doubles"));
        Assert.Equal(TestStatus.Skipped, Statuses(run.Tests)[Class + ".Pending"]);
        Assert.Equal(TestStatus.Passed, Statuses(run.Tests)[Class + ".SlowGate"]);

        // Build = false reuses the build from the run above. No environment is passed, so SlowGate
        // fails, and only the two filtered tests are reported, including the nested one named with
        // '+'.
        var filtered = await new DotnetTestRunner().RunAsync(new RunOptions
        {
            ProjectPath = fixture.TestProject,
            Build = false,
            Filter = FilterBuilder.FromFullyQualifiedNames([Class + ".SlowGate", Class + "+Nested.Inner"]),
        }, null, CancellationToken.None);

        Assert.Equal(
            new Dictionary<string, TestStatus> { [Class + ".SlowGate"] = TestStatus.Failed, [Class + "+Nested.Inner"] = TestStatus.Passed },
            Statuses(filtered.Tests));
    }

    [Fact]
    public async Task VsTestReportsEachResultAsItCompletes()
    {
        var observed = new List<TestResult>();
        // The engine is chosen from the options given at creation. The later RunAsync options
        // carry no engine.
        var runner = TestRunnerFactory.Create(new RunOptions { ProjectPath = fixture.TestProject, Engine = TestEngine.VsTest });

        var run = await runner.RunAsync(
            new RunOptions { ProjectPath = fixture.TestProject, Environment = Slow },
            new DelegateTestRunObserver(onTestCompleted: observed.Add),
            CancellationToken.None);

        Assert.True(runner.SupportsLiveResults);
        Assert.Equal(run.Tests, observed);
        var statuses = Statuses(run.Tests);
        Assert.Equal(TestStatus.Passed, statuses["Adds two numbers"]);
        Assert.Equal(TestStatus.Failed, statuses[Class + ".Fails"]);
        Assert.Equal(TestStatus.Skipped, statuses[Class + ".Pending"]);
        Assert.Equal(TestStatus.Passed, statuses[Class + ".SlowGate"]);
        Assert.Equal(TestStatus.Passed, statuses[Class + ".Doubles(value: 2, expected: 4)"]);
        Assert.Equal("adding 1 and 2", run.Tests.Single(test => test.DisplayName == "Adds two numbers").Output);

        // The token is cancelled before the call, so the run must throw OperationCanceledException
        // or a type derived from it.
        using var cancel = new CancellationTokenSource();
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => runner.RunAsync(
            new RunOptions { ProjectPath = fixture.TestProject, Build = false }, null, cancel.Token));
    }

    [Fact]
    public async Task BuildFailureIsARunnerFailureAndCancelStopsTheRun()
    {
        using var broken = new TempFixture();
        // The appended text breaks compilation of the private copy only.
        File.AppendAllText(broken.File("Calc/Calculator.cs"), "this does not compile");

        var run = await new DotnetTestRunner().RunAsync(new RunOptions { ProjectPath = broken.TestProject }, null, CancellationToken.None);

        // A compile error comes back as a runner failure with the compiler output, not as an
        // exception.
        Assert.True(run.IsRunnerFailure);
        Assert.Contains("error CS", run.RunnerOutput);

        using var cancel = new CancellationTokenSource();
        // The token is cancelled from the first output line the observer receives, so the run is
        // stopped while it is in progress and must throw.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new DotnetTestRunner().RunAsync(
            new RunOptions { ProjectPath = broken.TestProject },
            new DelegateTestRunObserver(onLine: _ => cancel.Cancel()),
            cancel.Token));
    }

    [Fact]
    public void CommandLineRunsTheSameSelectionWithTheGateEnvironment()
    {
        var options = new RunOptions
        {
            ProjectPath = "/src/My Tests/My.Tests.csproj",
            Build = false,
            Filter = FilterBuilder.FromFullyQualifiedNames(["N.C.A", "N.C.T(x: 1)"]),
            Environment = Slow,
        };

        // The display form puts the gate variable first and single-quotes the path that contains a
        // space. It joins the names with '|' and escapes the parentheses of the theory case with
        // backslashes.
        Assert.Equal(
            "RUN_SLOW_TESTS=1 dotnet test '/src/My Tests/My.Tests.csproj' -c Debug --no-build "
            + @"--filter 'FullyQualifiedName=N.C.A|FullyQualifiedName=N.C.T\(x: 1\)' -v normal",
            DotnetTestCommandBuilder.Build(options).ToDisplayString());
        // Restore = false adds --no-restore to the arguments.
        Assert.Contains("--no-restore", DotnetTestCommandBuilder.Build(new RunOptions { ProjectPath = "p", Restore = false }).Arguments);
    }
}
