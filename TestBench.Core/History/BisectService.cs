using LinqToDB;
using TestBench.Core.Diagnostics;
using TestBench.Core.Execution;
using TestBench.Core.Filtering;
using TestBench.Core.Model;

namespace TestBench.Core.History;

/// <summary>
/// Answers the triage question two features could not: an investigation used to stop at
/// <i>this test started failing here</i>, even though the code needed to know <i>what changed
/// here</i> was already on disk.
/// </summary>
/// <remarks>
/// Two parts and they are deliberately kept apart. Finding the runs is a query over
/// <c>TestResults</c>. Attributing the failure to files rests on
/// <see cref="SourceSnapshotService.Diff"/>.
/// </remarks>
public sealed class BisectService
{
    public const int DefaultMaxTrials = 12;

    private readonly HistoryDatabase _database;
    private readonly IBisectTrialRunner _trials;
    private readonly ITestBenchLog _log;

    public BisectService(
        HistoryDatabase database,
        IBisectTrialRunner? trialRunner = null,
        ITestBenchLog? log = null)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _trials = trialRunner ?? new DotnetTestTrialRunner();
        _log = log ?? NullLog.Instance;
    }

    /// <summary>
    /// Finds the last run in which the test passed and the first later run in which it failed,
    /// together with the captured files that differ between them.
    /// </summary>
    public BisectTransition FindTransition(
        string test,
        string? projectPath = null,
        int runLimit = 500)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(test);

        // One joined query for this test rather than loading every run's whole test list.
        var entries = _database.Connection.GetTable<TestResultRecord>()
            .Join(_database.Connection.GetTable<RunRecord>(),
                result => result.RunId,
                run => run.IdenticalToRunId ?? run.Id,
                (result, run) => new { result, run })
            .Where(joined => joined.result.FullyQualifiedName == test)
            .OrderByDescending(joined => joined.run.Id)
            .Select(joined => new
            {
                joined.run.Id,
                joined.result.Status,
                joined.run.ManifestId,
                joined.run.FinishedUtcTicks,
                joined.run.ProjectPath,
            })
            .Take(Math.Max(runLimit, 2))
            .ToList();

        // The project filter runs after Take, so the window is the newest runLimit results for
        // this test across all projects. Fewer than runLimit may remain after filtering.
        var normalized = ProjectLocator.NormalizeForHistory(projectPath);
        if (normalized is not null)
        {
            entries = entries.Where(entry => entry.ProjectPath == normalized).ToList();
        }

        // The query sorts newest first so that Take keeps the latest runs; reversing puts them
        // oldest first for the index searches below.
        entries.Reverse();
        if (entries.Count == 0)
        {
            return new BisectTransition(
                test, null, null, null, null, 0,
                Array.Empty<ChangedFile>(),
                $"No recorded runs for '{test}'.");
        }

        // Narrowing needs a passing end, so a test that never passed in the window stops here.
        var lastPass = entries.FindLastIndex(entry => entry.Status == (int)TestStatus.Passed);
        if (lastPass < 0)
        {
            return new BisectTransition(
                test, null, null, null, null, 0,
                Array.Empty<ChangedFile>(),
                $"'{test}' has never passed in {entries.Count} recorded run(s), so there is no transition to find.");
        }

        // Only a status after the most recent pass counts. Warning and Error count as failing, and
        // any other status is skipped as if the run did not report the test.
        var firstFail = entries.FindIndex(
            lastPass + 1,
            entry => entry.Status == (int)TestStatus.Failed
                || entry.Status == (int)TestStatus.Warning
                || entry.Status == (int)TestStatus.Error);
        if (firstFail < 0)
        {
            return new BisectTransition(
                test, entries[lastPass].Id, null, ToUtc(entries[lastPass].FinishedUtcTicks), null, 0,
                Array.Empty<ChangedFile>(),
                $"'{test}' passed most recently in run {entries[lastPass].Id} and has not failed since.");
        }

        var passing = entries[lastPass];
        var failing = entries[firstFail];

        // A run without a manifest has no captured tree, so the transition is still reported but
        // with no changed files.
        var changed = passing.ManifestId is { } passingManifest && failing.ManifestId is { } failingManifest
            ? new SourceSnapshotService(_database).Diff(passingManifest, failingManifest)
            : Array.Empty<ChangedFile>();

        // firstFail - lastPass - 1 counts the entries strictly between the two. With the pass at
        // index 3 and the failure at index 6, that is 2 runs. Each of them reported this test with
        // a status that is neither Passed nor a failing one.
        return new BisectTransition(
            test,
            passing.Id,
            failing.Id,
            ToUtc(passing.FinishedUtcTicks),
            ToUtc(failing.FinishedUtcTicks),
            firstFail - lastPass - 1,
            changed,
            $"'{test}' passed in run {passing.Id} and failed in run {failing.Id}, with {changed.Count} file(s) "
            + $"different between them."
            + (firstFail - lastPass > 1 ? $" {firstFail - lastPass - 1} run(s) in between did not report this test." : string.Empty));
    }

    /// <summary>Transition, then a materialised passing tree, then half the changed files at a time.</summary>
    public async Task<BisectResult> BisectAsync(
        string test,
        string? projectPath = null,
        int maxTrials = DefaultMaxTrials,
        string? workingDirectory = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(test);

        var transition = FindTransition(test, projectPath);
        if (!transition.Found)
        {
            return new BisectResult(test, 0, 0, Array.Empty<string>(), Array.Empty<ChangedFile>(),
                Array.Empty<BisectTrial>(), string.Empty, false, transition.Summary);
        }

        // Found guarantees both run ids here; otherwise the method has already returned.
        var goodRunId = transition.LastPassingRunId!.Value;
        var badRunId = transition.FirstFailingRunId!.Value;

        var candidates = transition.ChangedFiles.ToList();
        if (candidates.Count == 0)
        {
            return new BisectResult(test, goodRunId, badRunId, Array.Empty<string>(), Array.Empty<ChangedFile>(),
                Array.Empty<BisectTrial>(), string.Empty, false,
                $"No captured file differs between runs {goodRunId} and {badRunId}. The cause is outside the "
                + "captured tree — an environment variable, a machine difference, or a flaky test.");
        }

        var replay = new RunReplayService(_database, log: _log);
        var materialized = replay.Materialize(goodRunId, workingDirectory, false, cancellationToken);
        var workingProject = materialized.ProjectPath;
        if (workingProject is null)
        {
            return new BisectResult(test, goodRunId, badRunId, Array.Empty<string>(), candidates,
                Array.Empty<BisectTrial>(), materialized.Directory, false,
                materialized.Note ?? "The good state could not be materialised, so nothing can be tested.");
        }

        var snapshots = new SourceSnapshotService(_database);
        // Both runs had manifests, or the diff above would have been empty and the method would
        // have returned at the zero-candidates check.
        var goodManifest = new RunHistoryStore(_database).ManifestFor(goodRunId)!.Value;
        var badManifest = new RunHistoryStore(_database).ManifestFor(badRunId)!.Value;

        var trials = new List<BisectTrial>();
        var allPaths = candidates.Select(file => file.Path).ToList();

        using var operation = _log.BeginOperation("Bisect", "Bisect " + test, materialized.Directory);

        // Two controls before any claim. The good end must pass or "this file causes it" can
        // never be said; the bad end must fail or there is nothing to reproduce.
        if (await TrialAsync(trials, snapshots, goodManifest, badManifest, allPaths,
                Array.Empty<string>(), materialized.Directory, workingProject, test, cancellationToken)
            .ConfigureAwait(false))
        {
            return new BisectResult(test, goodRunId, badRunId, Array.Empty<string>(), candidates, trials,
                materialized.Directory, false,
                $"'{test}' also fails in the archived good state from run {goodRunId}, so the failure does not "
                + "come from these file changes. Look at the environment, the machine, or a flaky test.");
        }

        // The second control applies every changed file from the bad manifest. A pass there means
        // the captured changes alone do not reproduce the failure.
        if (!await TrialAsync(trials, snapshots, goodManifest, badManifest, allPaths,
                allPaths, materialized.Directory, workingProject, test, cancellationToken).ConfigureAwait(false))
        {
            return new BisectResult(test, goodRunId, badRunId, Array.Empty<string>(), candidates, trials,
                materialized.Directory, false,
                $"'{test}' passes with every change from run {badRunId} applied, so the recorded failure is not "
                + "reproducible from the captured source alone. Treat it as flaky or environment-dependent.");
        }

        // Both controls count against maxTrials, so the default of 12 leaves 10 trials for
        // narrowing.
        var (suspects, exhausted) = await NarrowAsync(allPaths, trials, snapshots, goodManifest, badManifest,
            allPaths, materialized.Directory, workingProject, test, maxTrials, cancellationToken).ConfigureAwait(false);

        var summary = exhausted
            ? $"Narrowing ran out of trials after {trials.Count}. The failure is reproducible from the "
              + $"{candidates.Count} changed file(s), and was narrowed to {suspects.Count}, but not isolated "
              + "further. Raise maxTrials to continue."
            : suspects.Count == 1
                ? $"{suspects[0]} causes '{test}' to fail: applying it alone to the run {goodRunId} tree reproduces "
                  + $"the failure, and without it the tree passes. Proven in {trials.Count} trial(s)."
                : $"'{test}' needs {suspects.Count} of the changed files together to fail — no single one does it. "
                  + $"Proven in {trials.Count} trial(s): {string.Join(", ", suspects)}";

        return new BisectResult(test, goodRunId, badRunId, suspects, candidates, trials,
            materialized.Directory, !exhausted, summary);
    }

    /// <summary>
    /// Binary search with one property that matters: a trial failing is what proves the
    /// suspects reproduce it, so a run that stops early is reported as exactly that rather than
    /// dressed up as a finding.
    /// </summary>
    private async Task<(List<string> Suspects, bool Exhausted)> NarrowAsync(
        List<string> candidates,
        List<BisectTrial> trials,
        SourceSnapshotService snapshots,
        long goodManifest,
        long badManifest,
        IReadOnlyList<string> allPaths,
        string directory,
        string projectPath,
        string test,
        int maxTrials,
        CancellationToken cancellationToken)
    {
        // Each round applies one half alone to the good tree. Halving 8 candidates takes at most 3
        // rounds if every first half fails, and up to 6 trials if every first half passes.
        while (candidates.Count > 1)
        {
            if (trials.Count >= maxTrials)
            {
                _log.Warn("Bisect", $"Stopping after {trials.Count} trial(s); {candidates.Count} candidate(s) left.");
                return (candidates, true);
            }

            // With an odd count, the first half is the smaller one: 5 candidates split into 2 and
            // 3.
            var half = candidates.Count / 2;
            var first = candidates.Take(half).ToList();
            var second = candidates.Skip(half).ToList();

            if (await TrialAsync(trials, snapshots, goodManifest, badManifest, allPaths, first,
                    directory, projectPath, test, cancellationToken).ConfigureAwait(false))
            {
                // Only the failing half is kept. The other half is dropped without proof that it
                // is harmless on its own.
                candidates = first;
                continue;
            }

            // The budget is checked again before probing `second`: a half that was never run is
            // reported as unexplored rather than cleared.
            if (trials.Count >= maxTrials)
            {
                return (candidates, true);
            }

            if (await TrialAsync(trials, snapshots, goodManifest, badManifest, allPaths, second,
                    directory, projectPath, test, cancellationToken).ConfigureAwait(false))
            {
                candidates = second;
                continue;
            }

            // Neither half reproduces alone, so any single suspect is a guess. Stopping here
            // keeps the candidate set as the finding instead of inventing a culprit.
            return (candidates, false);
        }

        // Reached only when one candidate remains, and that candidate alone was seen to fail in
        // the trial that narrowed to it.
        return (candidates, false);
    }

    private async Task<bool> TrialAsync(
        List<BisectTrial> trials,
        SourceSnapshotService snapshots,
        long goodManifest,
        long badManifest,
        IReadOnlyList<string> allPaths,
        IReadOnlyList<string> subset,
        string directory,
        string projectPath,
        string test,
        CancellationToken cancellationToken)
    {
        // Always rebuild from scratch rather than diffing the last state: a partial write from a
        // cancelled trial cannot leak into the next one.
        ApplyState(snapshots, goodManifest, allPaths, directory);
        // The good state is restored first across every changed path, which also deletes files the
        // good manifest lacks. Then only the subset is overwritten with the bad versions.
        ApplyState(snapshots, badManifest, subset, directory);

        var started = DateTimeOffset.UtcNow;
        var fails = await _trials.DoesTestFailAsync(projectPath, test, cancellationToken).ConfigureAwait(false);

        // Trial numbers start at 1 and follow the shared list, so the control trials come first.
        var trial = new BisectTrial(trials.Count + 1, subset.ToList(), fails, DateTimeOffset.UtcNow - started);
        trials.Add(trial);
        _log.Info("Bisect", trial.ToString());
        return fails;
    }

    /// <summary>Writes the files as recorded, removing any path the manifest does not hold.</summary>
    private static void ApplyState(
        SourceSnapshotService snapshots,
        long manifestId,
        IEnumerable<string> paths,
        string directory)
    {
        var root = Path.GetFullPath(directory);
        foreach (var relative in paths)
        {
            var target = Path.GetFullPath(Path.Combine(root, relative));
            // A relative path that resolves outside the working root is skipped, so nothing is
            // written or deleted beyond it. The prefix test ignores case.
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A null result means the manifest does not hold this path, so it is removed to match
            // that state.
            var content = snapshots.ReadFileBytes(manifestId, relative);
            if (content is null)
            {
                if (File.Exists(target))
                {
                    File.Delete(target);
                }

                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllBytes(target, content);
        }
    }

    /// <summary>
    /// The ticks are treated as UTC, so no offset is applied.
    /// </summary>
    private static DateTimeOffset ToUtc(long ticks) =>
        new(new DateTime(ticks, DateTimeKind.Utc));
}

/// <summary>
/// Runs <c>dotnet test</c> once, filtered to the one test under investigation, in a materialised
/// tree. The outcome read back is the test's own status rather than the process exit code, so a
/// project with other failures elsewhere does not count as a reproduction.
/// </summary>
public sealed class DotnetTestTrialRunner : IBisectTrialRunner
{
    private readonly ITestRunner _runner;
    private readonly string _configuration;

    public DotnetTestTrialRunner(ITestRunner? runner = null, string configuration = "Debug")
    {
        // Trials need only the one status, so the default runner keeps no TRX folder.
        _runner = runner ?? new DotnetTestRunner(keepResults: false);
        _configuration = configuration;
    }

    public async Task<bool> DoesTestFailAsync(
        string projectPath,
        string test,
        CancellationToken cancellationToken)
    {
        var options = new RunOptions
        {
            ProjectPath = projectPath,
            Configuration = _configuration,
            Filter = FilterBuilder.FromFullyQualifiedNames([test]),
            WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(projectPath)),
        };

        var run = await _runner.RunAsync(options, null, cancellationToken).ConfigureAwait(false);

        // A runner failure, such as a build that does not finish, counts as the test failing.
        if (run.IsRunnerFailure)
        {
            return true;
        }

        // Names are compared ordinally, matching the exact-name filter used for the run.
        var result = run.Tests.FirstOrDefault(candidate =>
            string.Equals(candidate.FullyQualifiedName, test, StringComparison.Ordinal));

        // A test that reported no result counts as failing too.
        return result is null || result.Status != TestStatus.Passed;
    }
}
