using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TestBench.Core;
using TestBench.Core.Diagnostics;
using TestBench.Core.Discovery;
using TestBench.Core.Execution;
using TestBench.Core.Filtering;
using TestBench.Core.History;
using TestBench.Core.Model;
using TestBench.Core.Results;

namespace TestBench.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private readonly ITestDiscoverer _discoverer;
    private readonly ITestRunner? _runnerOverride;
    private readonly Action<Action> _dispatch;
    private readonly List<TestNodeViewModel> _allTestNodes = [];
    /// <summary>
    /// Keyed on the full test name with ordinal comparison. BuildTree fills it, and if two
    /// discovered tests share a name, the later one overwrites the earlier, so live results reach
    /// only that later node.
    /// </summary>
    private readonly Dictionary<string, TestNodeViewModel> _nodesByName =
        new(StringComparer.Ordinal);
    private readonly ITestBenchLog _log;
    private readonly RunRecorder? _recorder;
    private SourceCaptureResult? _lastCapture;
    private long? _lastRunId;

    public ObservableCollection<TestNodeViewModel> Roots { get; } = [];
    public ObservableCollection<ReconciledTest> Results { get; } = [];
    public ObservableCollection<GateViewModel> Gates { get; } = [];

    /// <summary>
    /// The test projects found in an opened solution. The view shows the picker only when
    /// there is more than one to choose between.
    /// </summary>
    public ObservableCollection<SolutionProjectViewModel> SolutionProjects { get; } = [];

    /// <summary>
    /// Whether there is more than one project to choose between.
    /// </summary>
    public bool HasSolutionProjects => SolutionProjects.Count > 1;

    /// <summary>
    /// The currently-chosen candidate. Picking another one from the picker loads that project.
    /// </summary>
    [ObservableProperty] private SolutionProjectViewModel? _selectedSolutionProject;

    /// <summary>
    /// Whether the current runner can stream results as they complete. Raised again whenever
    /// <see cref="Engine"/> changes.
    /// </summary>
    public bool SupportsLiveResults => CurrentRunner.SupportsLiveResults;

    /// <summary>
    /// The runner selected by the UI, unless the test harness injected one. Handing the injected
    /// fake back here also relieves the tests of ever having to know about the engine switch.
    /// </summary>
    private ITestRunner CurrentRunner =>
        _runnerOverride ?? TestRunnerFactory.Create(Engine);

    [ObservableProperty] private string? _projectPath;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string _statusMessage = "Open a test project to begin.";
    [ObservableProperty] private string _generatedCommand = string.Empty;
    [ObservableProperty] private bool _build = true;
    [ObservableProperty] private string _configuration = "Debug";
    [ObservableProperty] private Verbosity _verbosity = Verbosity.Normal;
    [ObservableProperty] private TestRun? _lastRun;
    [ObservableProperty] private ReconciledTest? _selectedResult;
    [ObservableProperty] private bool _showOnlyFailures = true;

    /// <summary>
    /// How many tests have reported back in the current run, whether they passed or not.
    /// </summary>
    [ObservableProperty] private int _completedCount;

    [ObservableProperty] private string _resultsSummary = "Run some tests to see results here.";

    /// <summary>
    /// The execution engine, which governs how tests run.
    /// </summary>
    [ObservableProperty] private TestEngine _engine;

    public int DiscoveredCount => _allTestNodes.Count;
    public int SelectedCount => Roots.SelectMany(r => r.SelectedTests()).Count();

    public bool IsRunning => RunCommand.IsRunning;

    /// <param name="log">
    /// Defaults to the null sink; the running app injects the shared log, which the status bar
    /// and the log panel both read from.
    /// </param>
    public MainViewModel(
        ITestDiscoverer? discoverer = null,
        ITestRunner? runner = null,
        Action<Action>? dispatch = null,
        ITestBenchLog? log = null,
        RunRecorder? recorder = null)
    {
        _discoverer = discoverer ?? new RoslynTestDiscoverer();
        _runnerOverride = runner;
        // Without a dispatcher, callbacks run inline on whatever thread reports them. The running
        // app passes one that marshals onto the UI thread, because OnTestCompleted touches bound
        // collections and properties.
        _dispatch = dispatch ?? (static action => action());
        _log = log ?? NullLog.Instance;
        _recorder = recorder;

        Gates.Add(new GateViewModel("Integration Tests", "RUN_INTEGRATION_TESTS", "1"));
        Gates.Add(new GateViewModel("Slow Tests", "RUN_SLOW_TESTS", "1"));
        Gates.Add(new GateViewModel("Network Tests", "RUN_NETWORK_TESTS", "1"));
        // A gate's only notifying property is IsEnabled, which changes the command's environment.
        foreach (var gate in Gates)
        {
            gate.PropertyChanged += (_, _) => UpdateGeneratedCommand();
        }

        // IsRunning reads RunCommand.IsRunning, so it is raised whenever the command raises its own.
        RunCommand.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(RunCommand.IsRunning))
            {
                OnPropertyChanged(nameof(IsRunning));
            }
        };

        UpdateGeneratedCommand();
    }

    [RelayCommand]
    public async Task LoadProjectAsync(string path, CancellationToken cancellationToken)
    {
        using var scope = _log.BeginOperation("Tests", "Load project", path);

        // A solution names no single project to run, so find the test projects inside and load
        // the first; the picker then offers the rest.
        if (TestProjectFinder.IsSolution(path))
        {
            await LoadSolutionAsync(path, cancellationToken);
            return;
        }

        if (!ProjectLocator.TryResolve(path, out var resolved, out var failure))
        {
            _log.Warn("Tests", $"Could not resolve '{path}': {failure}");
            StatusMessage = failure ?? "Could not resolve the project.";
            return;
        }

        // The picker is aligned before loading. OnSelectedSolutionProjectChanged then finds the
        // path already matching and does not start a second load.
        SyncPickerTo(resolved);
        await LoadResolvedAsync(resolved, cancellationToken);
    }

    private async Task LoadSolutionAsync(string path, CancellationToken cancellationToken)
    {
        var found = TestProjectFinder.Find(path);

        SolutionProjects.Clear();
        foreach (var project in found)
        {
            SolutionProjects.Add(new SolutionProjectViewModel(project));
        }

        // Selected quietly, without triggering a load; the first project is loaded explicitly below.
        SetPickerSelection(SolutionProjects.FirstOrDefault());
        // HasSolutionProjects is computed from the collection, so it has to be raised by hand
        // after the collection changes.
        OnPropertyChanged(nameof(HasSolutionProjects));

        if (SolutionProjects.Count == 0)
        {
            StatusMessage = $"No test projects found in {Path.GetFileName(path)}.";
            _log.Warn("Tests", StatusMessage);
            return;
        }

        _log.Info("Tests", $"{Path.GetFileName(path)}: {SolutionProjects.Count} test project(s); " +
                           $"loading {SolutionProjects[0].Name}.");
        await LoadResolvedAsync(SolutionProjects[0].Path, cancellationToken);
    }

    /// <summary>
    /// Set only while SetPickerSelection runs, so OnSelectedSolutionProjectChanged can tell a
    /// programmatic selection from a user's pick.
    /// </summary>
    private bool _syncingPicker;

    /// <summary>
    /// Makes the picker show the project we are about to load, or empties it when that project
    /// is not among its candidates. Done before loading, and without firing a load of our own.
    /// </summary>
    private void SyncPickerTo(string resolved)
    {
        var existing = SolutionProjects.FirstOrDefault(
            project => string.Equals(project.Path, resolved, StringComparison.OrdinalIgnoreCase));

        if (existing is null)
        {
            // Opened directly rather than picked from a solution: there is no other candidate to
            // switch to, so the picker is emptied.
            SolutionProjects.Clear();
        }

        SetPickerSelection(existing);
        OnPropertyChanged(nameof(HasSolutionProjects));
    }

    private void SetPickerSelection(SolutionProjectViewModel? value)
    {
        _syncingPicker = true;
        try
        {
            SelectedSolutionProject = value;
        }
        finally
        {
            _syncingPicker = false;
        }
    }

    private async Task LoadResolvedAsync(string resolved, CancellationToken cancellationToken)
    {
        ProjectPath = resolved;
        _log.Path("Tests", "Project", resolved);
        _log.Path("Tests", "Source root", ProjectLocator.FindSourceRoot(resolved));

        StatusMessage = "Discovering tests...";
        var discovered = await _discoverer.DiscoverAsync(resolved, cancellationToken);
        // The tree is rebuilt before results are cleared, so nodes from the old project are gone
        // before anything reads them.
        BuildTree(discovered);

        // A new project makes the previous one's results meaningless.
        Results.Clear();
        LastRun = null;
        StatusMessage = $"{discovered.Count} test(s) discovered.";
        _log.Info("Tests", $"Discovered {discovered.Count} test(s) in {Roots.Count} class(es).");
        UpdateGeneratedCommand();
    }

    /// <summary>
    /// Runs the selected tests. The generated command also provides a cancel command, and
    /// <see cref="IsRunning"/> follows the command's own running state.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true)]
    private async Task RunAsync(CancellationToken cancellationToken)
    {
        if (ProjectPath is null)
        {
            StatusMessage = "Open a test project first.";
            return;
        }

        StatusMessage = "Running...";
        CompletedCount = 0;

        // Start every test as 'not run', so a filtered run shows the rest as such instead of
        // leaving the previous verdicts sitting there.
        foreach (var node in _allTestNodes)
        {
            // OnTestCompleted never overwrites a Failed node. Without this reset, a failure from
            // the previous run would stick through the whole new run.
            node.Status = TestStatus.NotRun;
        }

        // Each output line goes to the log at Debug; completed tests update the tree as they arrive.
        var observer = new DelegateTestRunObserver(
            onLine: line => _log.Debug("Runner", line),
            onTestCompleted: OnTestCompleted);

        // One parent entry per run, so a long afternoon of runs reads as distinct rows rather
        // than one scrolling stream. The duration is a rough total: run, capture, save, and
        // applying the results.
        var runScope = _log.BeginOperation("Tests", "Run", $"engine={Engine}, build={Build}");
        try
        {
            var options = BuildRunOptions();
            _log.Info("Tests", "Filter: " + (options.Filter ?? "(none — running everything)"));

            // Captured before the run, so the archive records the source that was actually tested.
            var capture = _recorder?.CaptureSource(
                ProjectLocator.FindSourceRoot(ProjectPath!),
                cancellationToken);
            _lastCapture = capture;

            var run = await CurrentRunner.RunAsync(options, observer, cancellationToken);

            _log.Info("Tests",
                       $"Run finished: {run.Passed} passed, {run.Failed} failed, {run.Skipped} skipped, " +
                       $"exit {run.ExitCode}");
            _log.Debug("Tests", "Command: " + run.Command);

            // Even a run that failed outright is worth keeping — knowing a run crashed, with
            // what, is often the whole story.
            _lastRunId = _recorder?.SaveRun(
                run,
                ProjectPath!,
                Build,
                capture?.ManifestId);

            ApplyRun(run);
        }
        catch (OperationCanceledException)
        {
            // A cancelled run is not a failure; just say so.
            _log.Warn("Tests", "Run cancelled by the user.");
            StatusMessage = "Run cancelled.";
        }
        catch (Exception ex)
        {
            _log.Error("Tests", "The run failed unexpectedly.", ex);
            StatusMessage = "The run failed: " + ex.Message;
        }
        finally
        {
            runScope.Dispose();
        }
    }

    /// <summary>
    /// Exposed so the tests can check the real selection-to-filter translation rather than only
    /// the filter expressions in isolation.
    /// </summary>
    public RunOptions BuildRunOptions()
    {
        var selected = Roots.SelectMany(r => r.SelectedTests()).ToList();

        // Running everything needs no filter, and neither does an empty selection.
        var runningEverything = selected.Count == _allTestNodes.Count;
        string? filter = null;
        if (!runningEverything && selected.Count > 0)
        {
            // One term per selected test gets unwieldy fast, so past a couple of hundred it falls
            // back to running everything rather than producing a command line the OS will refuse.
            if (selected.Count <= 200)
            {
                filter = FilterBuilder.FromFullyQualifiedNames(
                    selected.Select(node => node.FullyQualifiedName));
            }
            else
            {
                // This sets StatusMessage as a side effect. UpdateGeneratedCommand also calls this
                // method, so the message can appear when the search text or options change, not
                // only when a run starts.
                StatusMessage = $"{selected.Count} tests selected — too many for one filter " +
                                "expression, running all instead.";
            }
        }

        // Only enabled gates contribute. If two gates name the same variable, the later one in
        // Gates wins.
        var environment = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var gate in Gates)
        {
            if (gate.IsEnabled)
            {
                environment[gate.EnvironmentVariable] = gate.EnabledValue;
            }
        }

        return new RunOptions
        {
            ProjectPath = ProjectPath ?? string.Empty,
            Filter = filter,
            Build = Build,
            Restore = Build,
            Configuration = Configuration,
            Verbosity = Verbosity,
            Environment = environment,
            Engine = Engine,
        };
    }

    private void OnTestCompleted(TestResult result)
    {
        _dispatch(() =>
                  {
                      // Counted before the match, so the box reads 'N complete' rather than 'N
                      // matched a node' — a name the engine reports that no node claims is still a
                      // test that reported.
                      CompletedCount++;

                      // Data-row suffixes are stripped, so every row of a parameterised test maps
                      // to its single method node. Names that match no node still count as
                      // completed but change nothing in the tree.
                      var name = TrxParser.StripDataRow(result.FullyQualifiedName);
                      if (!_nodesByName.TryGetValue(name, out var node))
                      {
                          return;
                      }

                      // Data rows share one node, so a failed row is not overwritten by a later
                      // row that passed.
                      if (node.Status != TestStatus.Failed)
                      {
                          node.Status = result.Status;
                      }
                  });
    }

    // ------------------------------------------------------------------
    // Results
    // ------------------------------------------------------------------

    public void ApplyRun(TestRun run)
    {
        ArgumentNullException.ThrowIfNull(run);
        LastRun = run;

        // The run's report is reconciled against the tree — ran vs not-run — before results are
        // shown, rather than trusting the list as-is.
        var discovered = _allTestNodes
                         .Where(node => node.Test is not null)
                         .Select(node => node.Test!)
                         .ToList();
        var reconciled = TestReconciler.Reconcile(discovered, run.Tests);

        var byName = new Dictionary<string, ReconciledTest>(StringComparer.Ordinal);
        foreach (var test in reconciled)
        {
            // If two reconciled entries share a name, the later one wins.
            byName[test.FullyQualifiedName] = test;
        }

        foreach (var node in _allTestNodes)
        {
            if (byName.TryGetValue(node.FullyQualifiedName, out var result))
            {
                node.Status = result.Status;
                node.Duration = result.Duration;
            }
            else
            {
                // Anything the reconciler did not return is reset, so durations from an earlier
                // run do not survive.
                node.Status = TestStatus.NotRun;
                node.Duration = TimeSpan.Zero;
            }
        }

        foreach (var root in Roots)
        {
            RollUpStatus(root);
        }

        // Any status other than NotRun or Passed counts here, so a run with only skips still
        // counts as having failures for the purpose of filtering the list.
        var anyFailures = reconciled.Any(test => test is { HasRun: true } and { Status: not (TestStatus.NotRun or TestStatus.Passed) });
        Results.Clear();
        foreach (var test in reconciled.Where(test => ShouldShow(test, anyFailures))
                     .OrderBy(test => test.FullyQualifiedName, StringComparer.Ordinal))
        {
            Results.Add(test);
        }

        // This is null when nothing is shown.
        SelectedResult = Results.FirstOrDefault();
        ResultsSummary = Results.Count == 0
            ? run.IsRunnerFailure ? "The runner produced no results." : "No tests ran."
            : anyFailures
                ? $"Showing {Results.Count} failure(s). Untick 'Show only failures' for the rest."
                : $"Showing all {Results.Count} result(s) — nothing failed.";

        // The duration uses two decimals in the current culture, so 1.5 seconds reads "1.50".
        StatusMessage = run.IsRunnerFailure
            ? "The runner produced no results — check the build output."
            : run.Passed + " passed   " + run.Failed + " failed   " + run.Skipped + " skipped"
              + "   " + run.Duration.TotalSeconds.ToString("F2") + " sec"
              + DescribeArchive();
    }

    /// <summary>
    /// The history line appended to the status message once a run has been archived.
    /// </summary>
    private string DescribeArchive()
    {
        // This is null whenever there is no recorder, because SaveRun is reached through a
        // null-conditional call.
        if (_lastRunId is not { } id)
        {
            return "   (not archived)";
        }

        // A run can be archived without a source capture.
        return _lastCapture is { } capture
            ? $"   archived as run {id} with {capture.FileCount:N0} source file(s)"
            : $"   archived as run {id}";
    }

    private bool ShouldShow(ReconciledTest test, bool anyFailures)
    {
        // Not-run tests are not results — they live on the test-tree side instead.
        if (!test.HasRun)
        {
            return false;
        }

        // When nothing failed, every test that ran is shown, even if "Show only failures" is
        // ticked, so the list is never empty just because everything passed.
        return !ShowOnlyFailures || !anyFailures || test.Status is not (TestStatus.NotRun or TestStatus.Passed);
    }

    private void BuildTree(IReadOnlyList<DiscoveredTest> discovered)
    {
        Roots.Clear();
        _allTestNodes.Clear();
        _nodesByName.Clear();

        // Classes are grouped by namespace plus class name; for example, namespace Acme.Tests and
        // class Foo give the key "Acme.Tests.Foo". With no namespace, the class name alone is the
        // key. Groups and the methods inside them are sorted ordinally, so the tree order is
        // stable across loads.
        foreach (var group in discovered.GroupBy(
                     test => string.IsNullOrEmpty(test.Namespace)
                                 ? test.ClassName
                                 : test.Namespace + "." + test.ClassName)
                     .OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            var classNode = new TestNodeViewModel(group.Key, TestNodeKind.Class);
            foreach (var test in group.OrderBy(t => t.MethodName, StringComparer.Ordinal))
            {
                var testNode = new TestNodeViewModel(test.MethodName, TestNodeKind.Test)
                               {
                                   Test = test,
                                   Parent = classNode,
                               };

                classNode.Children.Add(testNode);
                _allTestNodes.Add(testNode);
                _nodesByName[test.FullyQualifiedName] = testNode;
            }

            Roots.Add(classNode);
        }

        OnPropertyChanged(nameof(DiscoveredCount));
        OnPropertyChanged(nameof(SelectedCount));
    }

    /// <summary>
    /// A class's status is the worst of its tests — anything failing fails the class, otherwise
    /// any pass passes it, and a class where nothing ran stays not-run.
    /// Without this the collapsed group would look green while hiding a failure one click away.
    /// </summary>
    private static void RollUpStatus(TestNodeViewModel node)
    {
        if (node.Kind == TestNodeKind.Test)
        {
            return;
        }

        // Only Failed and Passed children move the result, so a class whose tests were all skipped
        // stays NotRun. Recursion handles deeper nesting, although BuildTree only builds one
        // level.
        var worst = TestStatus.NotRun;
        foreach (var child in node.Children)
        {
            RollUpStatus(child);
            if (child.Status == TestStatus.Failed)
            {
                worst = TestStatus.Failed;
            }
            else if (worst != TestStatus.Failed && child.Status == TestStatus.Passed)
            {
                worst = TestStatus.Passed;
            }
        }

        node.Status = worst;
    }

    public void UpdateGeneratedCommand()
    {
        if (string.IsNullOrWhiteSpace(ProjectPath))
        {
            GeneratedCommand = string.Empty;
            return;
        }

        GeneratedCommand = DotnetTestCommandBuilder.Build(BuildRunOptions()).ToDisplayString();
    }

    /// <summary>
    /// Hides tree rows whose qualified name does not contain the trimmed, case-insensitive
    /// query, then collapses blank namespace/class groups (no visible test children).
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        // The text is trimmed, so a query of only spaces behaves like an empty one and shows every
        // row.
        var query = value?.Trim() ?? string.Empty;

        foreach (var node in Roots)
        {
            var anyMatch = false;
            foreach (var child in node.Children)
            {
                // A test also matches through any trait whose text contains the query.
                var matches = query.Length == 0
                              || child.FullyQualifiedName.Contains(query, StringComparison.OrdinalIgnoreCase)
                              || (child.Test?.Traits.Any(t => t.ToString().Contains(query, StringComparison.OrdinalIgnoreCase)) ?? false);
                child.IsVisible = matches;
                anyMatch |= matches;
            }

            // A class stays visible when its own name matches, even if none of its tests do.
            node.IsVisible = anyMatch
                             || query.Length == 0
                             || node.Name.Contains(query, StringComparison.OrdinalIgnoreCase);
        }

        // The selected count and the generated command both depend on the tree, so both are
        // refreshed after visibility changes.
        OnPropertyChanged(nameof(SelectedCount));
        UpdateGeneratedCommand();
    }

    async partial void OnSelectedSolutionProjectChanged(SolutionProjectViewModel? value)
    {
        // Selections made through SetPickerSelection must not read back as a switch to another
        // project.
        if (_syncingPicker || value is null || string.Equals(value.Path, ProjectPath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Going through the command rather than LoadResolvedAsync directly keeps the two paths
        // together and identical — there is one way to load a project, whoever asked for it.
        if (LoadProjectCommand.CanExecute(value.Path))
        {
            // Nothing else awaits a load started from the picker, so its failure is reported here.
            try
            {
                await LoadProjectCommand.ExecuteAsync(value.Path);
            }
            catch (Exception ex)
            {
                _log.Error("Tests", "Loading the project failed.", ex);
                StatusMessage = "Could not load the project: " + ex.Message;
            }

            return;
        }

        StatusMessage = "Still loading the previous project...";
    }

    partial void OnBuildChanged(bool value) => UpdateGeneratedCommand();
    partial void OnConfigurationChanged(string value) => UpdateGeneratedCommand();
    partial void OnVerbosityChanged(Verbosity value) => UpdateGeneratedCommand();

    partial void OnShowOnlyFailuresChanged(bool value)
    {
        if (LastRun is { } run)
        {
            ApplyRun(run);
        }
    }

    partial void OnEngineChanged(TestEngine value)
    {
        // SupportsLiveResults depends on the runner chosen for the engine, so it has to be raised
        // by hand here.
        OnPropertyChanged(nameof(SupportsLiveResults));
        UpdateGeneratedCommand();
    }
}
