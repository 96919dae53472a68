using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TestBench.Core.Diagnostics;
using TestBench.Core.History;
using TestBench.Core.Impact;

namespace TestBench.ViewModels;

/// <summary>
/// What the runs have found across runs: discarded changes, output that changed without a test
/// saying so, and tests that fail for no reason.
/// </summary>
/// <remarks>
/// <para>
/// Every other surface shows one run and then forgets it. These findings only mean something
/// across the whole history, so this is where the recorded runs earn their keep.
/// </para>
/// <para>
/// The database factory is injected because the view model owns no database and no project
/// selection either, and these detections are read-only queries against whatever the
/// <see cref="TestBench.Core.History.HistoryDatabase" /> holds.
/// </para>
/// </remarks>
public sealed partial class InsightsViewModel : ObservableObject
{
    private readonly Func<HistoryDatabase> _openDatabase;
    private readonly Func<ImpactMap?> _impactMapFactory;
    private readonly ITestBenchLog _log;

    /// <summary>Discarded changes, newest first.</summary>
    public ObservableCollection<LostUpdateViewModel> LostUpdates { get; } = new();

    /// <summary>Output that changed without a test, silent ones first.</summary>
    public ObservableCollection<DriftViewModel> Drifts { get; } = new();

    /// <summary>Tests that fail and pass without their code changing, worst first.</summary>
    public ObservableCollection<FlakyViewModel> FlakyTests { get; } = new();

    /// <summary>
    /// Lines nothing reaches, largest first.
    /// </summary>
    public ObservableCollection<UntestedFile> UntestedFiles { get; } = new();

    /// <summary>
    /// How far a change to a type carries through its consumers, widest first.
    /// </summary>
    public ObservableCollection<TypeReach> BlastRadius { get; } = new();

    [ObservableProperty]
    private LostUpdateViewModel? _selectedLostUpdate;

    [ObservableProperty]
    private DriftViewModel? _selectedDrift;

    [ObservableProperty]
    private FlakyViewModel? _selectedFlaky;

    [ObservableProperty]
    private string _narrative = "No runs recorded yet.";

    [ObservableProperty]
    private string _statusMessage = "Open a project and run the tests to build up history.";

    [ObservableProperty]
    private string _lostUpdateSummary = string.Empty;

    [ObservableProperty]
    private string _driftSummary = string.Empty;

    [ObservableProperty]
    private string _flakySummary = string.Empty;

    [ObservableProperty]
    private string _coverageSummary = string.Empty;

    [ObservableProperty]
    private string? _projectPath;

    [ObservableProperty]
    private string? _sourceRoot;

    [ObservableProperty]
    private int _runLimit = 100;

    /// <param name="log">Where this view model records what it is doing. Absent in tests.</param>
    public InsightsViewModel(
        Func<HistoryDatabase>? openDatabase = null,
        Func<ImpactMap?>? impactMapFactory = null,
        ITestBenchLog? log = null)
    {
        _openDatabase = openDatabase ?? (() => HistoryDatabase.Open());
        _impactMapFactory = impactMapFactory ?? (() => null);
        _log = log ?? NullLog.Instance;
    }

    /// <summary>
    /// Re-reads the history, running every detection against one open database.
    /// </summary>
    [RelayCommand]
    public void Refresh()
    {
        // The operation scope is declared before the database so the database is disposed first
        // and the logged operation spans the whole refresh, including closing it.
        using var operation = _log.BeginOperation("Insights", "Refresh");
        // Every detection below reads this one database; it is disposed when Refresh returns, so
        // no loader may keep it.
        using var database = _openDatabase();
        var findings = new List<string>();
        // Each loader clears and refills its own collections, so calling Refresh again replaces
        // results rather than adding to them. If one throws, the loaders after it keep their
        // previous contents and the status message is not updated.
        LoadLostUpdates(database, findings);
        LoadDrift(database, findings);
        LoadFlaky(database, findings);
        LoadCoverage();
        LoadNarrative(database);

        // The findings are joined with three spaces into one status line, for example "2 discarded
        // change(s) between agents.   3 flaky test(s.)".
        StatusMessage = findings.Count == 0
            ? "Nothing to flag: no discarded work, no output drift, no flaky tests."
            : string.Join("   ", findings);
        _log.Info("Insights", StatusMessage);
    }

    private void LoadLostUpdates(HistoryDatabase database, List<string> findings)
    {
        LostUpdates.Clear();
        var report = new LostUpdateDetector(database).Detect(ProjectPath, RunLimit);
        foreach (var update in report.LostUpdates)
        {
            LostUpdates.Add(new LostUpdateViewModel(update));
        }

        LostUpdateSummary = report.Note
            ?? $"{report.LostUpdates.Count} discarded change(s), {report.CrossAgent.Count} between different agents, " +
               $"across {report.RunsExamined} run(s).";
        // A change discarded between different agents is selected first when there is one;
        // otherwise the newest. With an empty list the selection becomes null.
        SelectedLostUpdate = LostUpdates.FirstOrDefault(u => u.IsCrossAgent) ?? LostUpdates.FirstOrDefault();

        if (report.CrossAgent.Count > 0)
        {
            findings.Add($"{report.CrossAgent.Count} discarded change(s) between agents.");
        }
    }

    private void LoadDrift(HistoryDatabase database, List<string> findings)
    {
        Drifts.Clear();
        var latest = new RunHistoryStore(database).LatestRun();
        // With no recorded run there is nothing to compare against, so the drift list stays empty
        // and no finding is added.
        if (latest is null)
        {
            DriftSummary = "No runs recorded yet.";
            return;
        }

        // Drift compares only the latest run with the one before it, not the whole run limit.
        var drift = new OutputDriftDetector(database).AgainstPrevious(latest.Id);
        // Silent first: those are the ones worth the operator's attention.
        foreach (var item in drift.Drifts.OrderByDescending(d => d.IsSilent))
        {
            Drifts.Add(new DriftViewModel(item));
        }

        DriftSummary = drift.Summary;
        SelectedDrift = Drifts.FirstOrDefault();

        if (drift.Silent.Count > 0)
        {
            findings.Add($"{drift.Silent.Count} silent output change(s).");
        }
    }

    private void LoadFlaky(HistoryDatabase database, List<string> findings)
    {
        FlakyTests.Clear();
        // The factory is called here and again in LoadCoverage, so each refresh builds or fetches
        // the map twice. A null map is passed on to the detector as it stands.
        var report = new FlakyDetector(database).Detect(ProjectPath, RunLimit, _impactMapFactory(), SourceRoot);
        foreach (var test in report.Tests)
        {
            FlakyTests.Add(new FlakyViewModel(test));
        }

        FlakySummary = report.Summary;
        SelectedFlaky = FlakyTests.FirstOrDefault();

        if (report.Tests.Count > 0)
        {
            findings.Add($"{report.Tests.Count} flaky test(s).");
        }
    }

    private void LoadCoverage()
    {
        UntestedFiles.Clear();
        BlastRadius.Clear();

        var map = _impactMapFactory();
        // Without a map both coverage lists stay empty after the clears above, and the summary
        // tells the operator how to build one.
        if (map is null)
        {
            CoverageSummary =
                "No dependency map is cached for this project, so untested code cannot be worked out. " +
                "Run 'testbench impact' once to build it.";
            return;
        }

        var estimate = CoverageEstimator.Estimate(map);
        foreach (var file in estimate.UnreachedFiles)
        {
            UntestedFiles.Add(file);
        }

        foreach (var reach in estimate.HighestBlastRadius)
        {
            BlastRadius.Add(reach);
        }

        CoverageSummary = estimate.Summary +
            " This is reachability, not execution coverage: a reached type has a test that can get to it, not necessarily one that checks it.";
    }

    private void LoadNarrative(HistoryDatabase database)
    {
        var sessions = SessionBuilder.Build(database, ProjectPath, RunLimit);
        Narrative = SessionNarrator.ToText(sessions);
    }

    /// <summary>
    /// Writes the whole session history as one page. Done here rather than in the narrator,
    /// because it needs the discarded-change detector too.
    /// </summary>
    public string ExportReport(string? path = null)
    {
        // This opens its own database rather than reusing one from Refresh, so an export works
        // before any refresh has run.
        using var database = _openDatabase();
        var sessions = SessionBuilder.Build(database, ProjectPath, RunLimit);
        var lostUpdates = new LostUpdateDetector(database).Detect(ProjectPath, RunLimit).LostUpdates;
        // A null path lets the narrator choose where to write; the path it returns is the one
        // logged, shown and returned.
        var written = SessionNarrator.WriteHtml(sessions, lostUpdates, path);
        _log.Path("Insights", "Session report", written);
        StatusMessage = $"Report written to {written}";
        return written;
    }

    [RelayCommand]
    private void ExportHtml()
    {
        // The returned path is dropped here; the status message already shows it.
        ExportReport();
    }
}
