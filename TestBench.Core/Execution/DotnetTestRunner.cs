using System.Text;
using TestBench.Core.Model;
using TestBench.Core.Results;

namespace TestBench.Core.Execution;

/// <summary>
/// Runs tests with <c>dotnet test</c> and a TRX logger, then reads the results from the TRX file.
/// Output lines stream to the observer as they arrive; results reach it once the run has ended.
/// </summary>
public sealed class DotnetTestRunner : ITestRunner
{
    private readonly IProcessRunner _processRunner;
    private readonly bool _keepResults;

    /// <param name="processRunner">Runs the command; a real process when null.</param>
    /// <param name="keepResults">
    /// True keeps each run's TRX folder under the product folder after it has been read; false
    /// deletes it, as bisect trials do, which run many times and need only the one status.
    /// </param>
    public DotnetTestRunner(IProcessRunner? processRunner = null, bool keepResults = true)
    {
        _processRunner = processRunner ?? new ProcessRunner();
        _keepResults = keepResults;
    }

    public bool SupportsLiveResults => false;

    public async Task<TestRun> RunAsync(RunOptions options, ITestRunObserver? observer, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);

        var runId = Guid.NewGuid();
        var started = DateTimeOffset.Now;
        var command = DotnetTestCommandBuilder.Build(options);
        var resultsDirectory = Path.Combine(TestBenchPaths.Root, "results", runId.ToString("N"));
        var trxPath = Path.Combine(resultsDirectory, "results.trx");
        var output = new StringBuilder();

        try
        {
            var result = await _processRunner.RunAsync(
                command with { Arguments = [.. command.Arguments, "--logger", "trx;LogFileName=results.trx", "--results-directory", resultsDirectory] },
                options.WorkingDirectory ?? Path.GetDirectoryName(Path.GetFullPath(options.ProjectPath)),
                options.Environment,
                line => { output.AppendLine(line); observer?.OnOutput(line); },
                cancellationToken).ConfigureAwait(false);

            // No TRX means the run never reached the tests: a failed build, a bad project.
            var reachedTests = File.Exists(trxPath);
            var tests = reachedTests ? TrxParser.Parse(trxPath) : [];
            foreach (var test in tests)
            {
                observer?.OnTestCompleted(test);
            }

            return new TestRun
            {
                RunId = runId,
                Started = started,
                Finished = DateTimeOffset.Now,
                Command = command.ToDisplayString(),
                Configuration = options.Configuration,
                Tests = tests,
                ExitCode = !reachedTests && result.ExitCode == 0 ? 1 : result.ExitCode,
                RunnerOutput = output.ToString(),
            };
        }
        finally
        {
            if (!_keepResults && Directory.Exists(resultsDirectory))
            {
                Directory.Delete(resultsDirectory, recursive: true);
            }
        }
    }
}
