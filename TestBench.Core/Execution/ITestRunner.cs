using TestBench.Core.Model;

namespace TestBench.Core.Execution;

/// <summary>
/// Runs a project's tests and returns the run.
/// </summary>
public interface ITestRunner
{
    /// <summary>
    /// True when each result reaches the observer as the test completes, rather than after the run.
    /// </summary>
    bool SupportsLiveResults { get; }

    Task<TestRun> RunAsync(RunOptions options, ITestRunObserver? observer, CancellationToken cancellationToken);
}

/// <summary>
/// Receives a run's output lines and completed tests while it executes.
/// </summary>
public interface ITestRunObserver
{
    void OnOutput(string line);

    void OnTestCompleted(TestResult result);
}

/// <summary>
/// An observer made of two callbacks; either may be left out.
/// </summary>
public sealed class DelegateTestRunObserver(
    Action<string>? onLine = null,
    Action<TestResult>? onTestCompleted = null) : ITestRunObserver
{
    public void OnOutput(string line) => onLine?.Invoke(line);

    public void OnTestCompleted(TestResult result) => onTestCompleted?.Invoke(result);
}
