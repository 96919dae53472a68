/*
 * Runs a test project through the translation layer for vstest.console. It locates the console,
 * optionally builds with dotnet build, finds the built assembly, then starts a session and runs
 * that one assembly with generated run settings and an optional case filter. A nested handler
 * receives engine callbacks, maps each result into the model's TestResult, stores it, and forwards
 * it to the observer while the run is still going. Build lines, log messages and engine errors all
 * go into one shared StringBuilder, which becomes RunnerOutput. Locator, build and engine failures
 * come back as a TestRun with no tests and a message.
 */
using System.Text;
using Microsoft.TestPlatform.VsTestConsole.TranslationLayer;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Client;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Logging;
using TestBench.Core.Model;
using TestResult = TestBench.Core.Model.TestResult;

namespace TestBench.Core.Execution;

/// <summary>
/// Runs tests through the <c>vstest.console.dll</c> engine via its translation layer. Each
/// result is passed to the observer as it completes.
/// </summary>
public sealed class VsTestRunner : ITestRunner
{
    /// <summary>
    /// Used only by the optional build step; the test run itself goes through the console wrapper.
    /// </summary>
    private readonly IProcessRunner _processRunner;
    private readonly string? _consolePathOverride;

    /// <summary>
    /// Null arguments mean the default ProcessRunner, and a console path looked up by the locator
    /// on each run.
    /// </summary>
    public VsTestRunner(IProcessRunner? processRunner = null, string? consolePath = null)
    {
        _processRunner = processRunner ?? new ProcessRunner();
        _consolePathOverride = consolePath;
    }

    /// <summary>
    /// True because the handler passes each result to the observer as soon as its chunk arrives,
    /// not after the run ends.
    /// </summary>
    public bool SupportsLiveResults => true;

    public async Task<TestRun> RunAsync(
        RunOptions options,
        ITestRunObserver? observer,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);

        var runId = Guid.NewGuid();
        var started = DateTimeOffset.Now;
        var runnerOutput = new StringBuilder();

        // A path given to the constructor skips the locator, which checks its environment override
        // and the installed SDKs.
        var consolePath = _consolePathOverride ?? VsTestConsoleLocator.Find();
        if (consolePath is null)
        {
            return Failure(runId, started,
                $"vstest.console.dll could not be located. Set {VsTestConsoleLocator.OverrideEnvironmentVariable} to its full path.");
        }

        // A non-zero build exit code ends the run at once, with the captured build output as the
        // message and the build's own exit code.
        if (options.Build)
        {
            var buildExitCode = await BuildAsync(options, observer, runnerOutput, cancellationToken)
                .ConfigureAwait(false);
            if (buildExitCode != 0)
            {
                return Failure(runId, started, runnerOutput.ToString(), buildExitCode);
            }
        }

        // Without a selected framework, the project's first target framework picks the build output.
        var framework = options.Framework ?? TestAssemblyLocator.ReadFirstTargetFramework(options.ProjectPath);
        // The derived framework only chooses the output folder; the run settings get
        // options.Framework unchanged.
        var assembly = TestAssemblyLocator.Find(options.ProjectPath, options.Configuration, framework);
        if (assembly is null)
        {
            return Failure(runId, started,
                $"No built test assembly found for '{options.ProjectPath}' in configuration " +
                $"'{options.Configuration}'. Build the project, or run with build enabled.");
        }

        observer?.OnOutput($"Running {Path.GetFileName(assembly)} via vstest.console");

        // The handler appends to the same runnerOutput as the build, so the final output keeps
        // build and run lines in order.
        var handler = new RunEventsHandler(observer, runnerOutput);
        var wrapper = new VsTestConsoleWrapper(consolePath);
        try
        {
            // StartSession/RunTests block while the console process runs, so both run off
            // the calling thread.
            await Task.Run(() =>
            {
                // If StartSession throws, the catch below turns that into a failure result.
                wrapper.StartSession();
                // No run exists yet for CancelTestRun to stop, so a cancel that arrived before or
                // during StartSession ends the run here, as a cancelled build or dotnet test does.
                cancellationToken.ThrowIfCancellationRequested();
                // The cancellation registration lives only while RunTests runs.
                using var registration = cancellationToken.Register(() =>
                {
                    try { wrapper.CancelTestRun(); }
                    catch (Exception) { /* the session may already be ending */ }
                });

                // A single assembly is run, and a blank filter becomes null, so the engine applies
                // no filter.
                wrapper.RunTests(
                    new[] { assembly },
                    BuildRunSettings(options),
                    new TestPlatformOptions { TestCaseFilter = NullIfBlank(options.Filter) },
                    handler);
            }, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // An OperationCanceledException is not caught here, so a cancel before the run reaches
            // the caller after EndSession. Any other exception becomes a failure run that keeps
            // the output gathered so far.
            return Failure(runId, started, runnerOutput + Environment.NewLine + ex.Message);
        }
        finally
        {
            // Runs on success, failure and cancellation alike.
            try { wrapper.EndSession(); }
            catch { /* best effort */ }
        }

        var results = handler.Results;
        if (handler.WasCancelled)
        {
            // After a cancelled run, results the engine reported as NotRun are shown as Cancelled.
            results = MarkNotRunAsCancelled(results);
        }

        // ExitCode is -1 for a cancelled run, 1 when any result is Failed, and 0 otherwise; for
        // example, three Passed and one Skipped give 0.
        return new TestRun
        {
            RunId = runId,
            Started = started,
            Finished = DateTimeOffset.Now,
            Command = "vstest.console " + Path.GetFileName(assembly) +
                      (string.IsNullOrWhiteSpace(options.Filter) ? string.Empty : " --testcasefilter:" + options.Filter),
            Configuration = options.Configuration,
            Tests = results,
            ExitCode = handler.WasCancelled ? -1
                : results.Any(t => t.Status == TestStatus.Failed) ? 1 : 0,
            RunnerOutput = runnerOutput.ToString()
        };
    }

    private async Task<int> BuildAsync(
        RunOptions options,
        ITestRunObserver? observer,
        StringBuilder runnerOutput,
        CancellationToken cancellationToken)
    {
        // Quiet verbosity keeps the build log short; every line it does print is still captured
        // below.
        var arguments = new List<string> { "build", options.ProjectPath, "-c", options.Configuration, "--nologo", "-v", "quiet" };
        if (!options.Restore)
        {
            arguments.Add("--no-restore");
        }

        // The build runs in the project's directory with the run's environment. Each line goes
        // both to runnerOutput and to the observer.
        var result = await _processRunner.RunAsync(
            new DotnetTestCommand("dotnet", arguments),
            Path.GetDirectoryName(Path.GetFullPath(options.ProjectPath)),
            options.Environment,
            line => { runnerOutput.AppendLine(line); observer?.OnOutput(line); },
            cancellationToken).ConfigureAwait(false);

        return result.ExitCode;
    }

    /// <summary>
    /// For Framework "net8.0" and FOO="a&lt;b" this gives
    /// &lt;RunSettings&gt;&lt;RunConfiguration&gt;&lt;TargetFrameworkVersion&gt;net8.0&lt;/TargetFrameworkVersion&gt;&lt;EnvironmentVariables&gt;&lt;FOO&gt;a&amp;lt;b&lt;/FOO&gt;&lt;/EnvironmentVariables&gt;&lt;/RunConfiguration&gt;&lt;/RunSettings&gt;.
    /// </summary>
    private static string? BuildRunSettings(RunOptions options)
    {
        // The settings document always has a <RunSettings> root.
        var builder = new StringBuilder();
        builder.Append("<RunSettings><RunConfiguration>");
        if (!string.IsNullOrWhiteSpace(options.Framework))
        {
            builder.Append("<TargetFrameworkVersion>")
                .Append(System.Security.SecurityElement.Escape(options.Framework))
                .Append("</TargetFrameworkVersion>");
        }

        // With an empty environment, no EnvironmentVariables element is written at all.
        if (options.Environment.Count > 0)
        {
            builder.Append("<EnvironmentVariables>");
            foreach (var pair in options.Environment)
            {
                // Environment variable names become XML element names, so anything that is not
                // a valid element name has to be skipped.
                if (!IsValidElementName(pair.Key))
                {
                    continue;
                }

                // The key goes in unescaped because IsValidElementName has already allowed only
                // letters, digits, underscore, hyphen and dot; the value is escaped.
                builder.Append('<').Append(pair.Key).Append('>')
                    .Append(System.Security.SecurityElement.Escape(pair.Value))
                    .Append("</").Append(pair.Key).Append('>');
            }
            builder.Append("</EnvironmentVariables>");
        }

        builder.Append("</RunConfiguration></RunSettings>");
        return builder.ToString();
    }

    private static bool IsValidElementName(string name)
    {
        // "PATH" and "_X" pass; "1VAR" fails here on its first character, and "MY:VAR" fails in
        // the loop below.
        if (name.Length == 0 || (!char.IsLetter(name[0]) && name[0] != '_'))
        {
            return false;
        }

        foreach (var character in name)
        {
            if (!char.IsLetterOrDigit(character) && character != '_' && character != '-' && character != '.')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns a new list in the same order. Entries that are NotRun are copied field by field with
    /// Status set to Cancelled, and all other entries are kept as they are.
    /// </summary>
    private static IReadOnlyList<TestResult> MarkNotRunAsCancelled(IReadOnlyList<TestResult> tests)
    {
        var converted = new List<TestResult>(tests.Count);
        foreach (var test in tests)
        {
            converted.Add(test.Status == TestStatus.NotRun
                ? new TestResult
                {
                    FullyQualifiedName = test.FullyQualifiedName,
                    DisplayName = test.DisplayName,
                    Status = TestStatus.Cancelled,
                    Duration = test.Duration,
                    Output = test.Output,
                    ErrorMessage = test.ErrorMessage,
                    StackTrace = test.StackTrace,
                    Traits = test.Traits
                }
                : test);
        }

        return converted;
    }

    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Builds a run with no tests and a generic command; the exit code defaults to 1 unless a build
    /// exit code is passed in.
    /// </summary>
    private static TestRun Failure(Guid runId, DateTimeOffset started, string message, int exitCode = 1)
        => new()
        {
            RunId = runId,
            Started = started,
            Finished = DateTimeOffset.Now,
            Command = "vstest.console",
            Tests = [],
            ExitCode = exitCode,
            RunnerOutput = message
        };

    /// <summary>
    /// Collects results as the engine completes them and forwards each one to the observer.
    /// </summary>
    private sealed class RunEventsHandler : ITestRunEventsHandler
    {
        private readonly ITestRunObserver? _observer;
        private readonly StringBuilder _runnerOutput;
        /// <summary>
        /// Results in the order the engine reported them, across every chunk including the final
        /// one.
        /// </summary>
        private readonly List<TestResult> _results = new();

        public RunEventsHandler(ITestRunObserver? observer, StringBuilder runnerOutput)
        {
            _observer = observer;
            _runnerOutput = runnerOutput;
        }

        public IReadOnlyList<TestResult> Results => _results;

        public bool WasCancelled { get; private set; }

        /// <summary>
        /// Intermediate chunks arrive here while the run is still in progress.
        /// </summary>
        public void HandleTestRunStatsChange(TestRunChangedEventArgs? testRunChangedArgs) => Collect(testRunChangedArgs);

        public void HandleTestRunComplete(
            TestRunCompleteEventArgs? testRunCompleteArgs,
            TestRunChangedEventArgs? lastChunkArgs,
            ICollection<AttachmentSet>? runContextAttachments,
            ICollection<string>? executorUris)
        {
            // The final chunk can still carry results, so it runs through the same collector.
            Collect(lastChunkArgs);
            // A missing completion argument counts as not cancelled.
            WasCancelled = testRunCompleteArgs?.IsCanceled ?? false;

            // An engine error is only recorded in the output; it does not change the exit code
            // worked out from the results.
            var error = testRunCompleteArgs?.Error;
            if (error is not null)
            {
                _runnerOutput.AppendLine(error.Message);
            }
        }

        /// <summary>
        /// Empty messages are dropped; all other messages are recorded and forwarded the same way,
        /// whatever their level.
        /// </summary>
        public void HandleLogMessage(TestMessageLevel level, string? message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            _runnerOutput.AppendLine(message);
            _observer?.OnOutput(message);
        }

        public void HandleRawMessage(string rawMessage)
        {
            // Raw protocol traffic; nothing useful for the UI.
        }

        // No debugger is attached, so no process id is returned.
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Remove unused parameter",
            Justification = "Required by ITestRunEventsHandler.")]
        public int LaunchProcessWithDebuggerAttached(TestProcessStartInfo testProcessStartInfo) => 0;

        /// <summary>
        /// Each result is stored before it is passed to the observer, so Results already contains
        /// anything the observer has seen.
        /// </summary>
        private void Collect(TestRunChangedEventArgs? args)
        {
            if (args?.NewTestResults is null)
            {
                return;
            }

            foreach (var result in args.NewTestResults)
            {
                var mapped = Map(result);
                _results.Add(mapped);
                _observer?.OnTestCompleted(mapped);
            }
        }

        /// <summary>
        /// Only standard-out messages make up Output, joined with no separator and with trailing
        /// newlines trimmed; "a\n" then "b\n" gives "a\nb", and no such message gives null.
        /// </summary>
        private static TestResult Map(Microsoft.VisualStudio.TestPlatform.ObjectModel.TestResult result)
        {
            var output = new StringBuilder();
            foreach (var message in result.Messages)
            {
                if (string.Equals(message.Category, TestResultMessage.StandardOutCategory, StringComparison.Ordinal))
                {
                    output.Append(message.Text);
                }
            }

            var traits = new List<TestTrait>();
            foreach (var trait in result.TestCase.Traits)
            {
                traits.Add(new TestTrait(trait.Name, trait.Value));
            }

            return new TestResult
            {
                FullyQualifiedName = result.TestCase.FullyQualifiedName,
                DisplayName = result.TestCase.DisplayName ?? result.TestCase.FullyQualifiedName,
                Status = MapOutcome(result.Outcome),
                Duration = result.Duration,
                Output = output.Length == 0 ? null : output.ToString().TrimEnd('\r', '\n'),
                ErrorMessage = result.ErrorMessage,
                StackTrace = result.ErrorStackTrace,
                Traits = traits
            };
        }

        /// <summary>
        /// Outcomes other than Passed, Failed and Skipped, such as None or NotFound, become NotRun,
        /// which a cancelled run later shows as Cancelled.
        /// </summary>
        private static TestStatus MapOutcome(TestOutcome outcome) => outcome switch
        {
            TestOutcome.Passed => TestStatus.Passed,
            TestOutcome.Failed => TestStatus.Failed,
            TestOutcome.Skipped => TestStatus.Skipped,
            _ => TestStatus.NotRun
        };
    }
}
