using TestBench.Core.Impact;
using TestBench.Core.Model;

namespace TestBench.Core.History;

/// <summary>
/// Finds tests that flip between passing and failing without a source change that reaches them:
/// on identical source (proven), or, with an impact map, across changes the map shows cannot
/// reach the test.
/// </summary>
public sealed class FlakyDetector
{
    public const int DefaultRunLimit = 200;

    private readonly HistoryDatabase _database;

    public FlakyDetector(HistoryDatabase database)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
    }

    /// <param name="impactMap">Without one, only flips on identical source count.</param>
    /// <param name="sourceRoot">The captured root, which makes changed paths absolute for the map.</param>
    public FlakyReport Detect(string? projectPath = null, int runLimit = DefaultRunLimit, ImpactMap? impactMap = null, string? sourceRoot = null)
    {
        var runs = ManifestTimeline.RunsForTimeline(_database, projectPath, runLimit);
        var store = new RunHistoryStore(_database);

        // Each test's passes and failures in run order; other statuses say nothing about flakiness.
        var observations = new Dictionary<string, List<(RunRecord Run, TestStatus Status)>>(StringComparer.Ordinal);
        foreach (var run in runs)
        {
            foreach (var (name, result) in TestResultGrouping.ByName(store.ResultsFor(run.Id)))
            {
                var status = (TestStatus)result.Status;
                if (status is TestStatus.Passed or TestStatus.Failed or TestStatus.Crashed or TestStatus.TimedOut or TestStatus.Error)
                {
                    (observations.TryGetValue(name, out var seen) ? seen : observations[name] = []).Add((run, status));
                }
            }
        }

        var snapshots = new SourceSnapshotService(_database);
        var diffs = new Dictionary<(long, long), IReadOnlyList<ChangedFile>>();
        var tests = new List<FlakyTest>();
        foreach (var (name, seen) in observations)
        {
            var flips = 0;
            var evidence = new List<FlakyEvidence>();
            for (var index = 1; index < seen.Count; index++)
            {
                var (before, after) = (seen[index - 1], seen[index]);
                if ((before.Status == TestStatus.Passed) == (after.Status == TestStatus.Passed))
                {
                    continue;
                }

                flips++;
                var (from, to) = (before.Run.ManifestId!.Value, after.Run.ManifestId!.Value);
                if (!diffs.TryGetValue((from, to), out var changed))
                {
                    diffs[(from, to)] = changed = from == to ? [] : snapshots.Diff(from, to);
                }

                var unreachable = changed.Count == 0 || (impactMap is not null && sourceRoot is not null
                    && impactMap.TestsAffectedBy(changed.Select(file => Path.GetFullPath(Path.Combine(sourceRoot, file.Path)))) is { IsComplete: true } impact
                    && !impact.AffectedTests.Contains(name, StringComparer.Ordinal));
                if (unreachable)
                {
                    evidence.Add(new FlakyEvidence(before.Run.Id, after.Run.Id, before.Status.ToString(), after.Status.ToString(),
                        changed.Count == 0, changed.Count));
                }
            }

            if (evidence.Count > 0)
            {
                var confidence = evidence.Any(item => item.SameCodeState) ? FlakyConfidence.Proven : FlakyConfidence.Likely;
                tests.Add(new FlakyTest(name, seen.Count, flips, evidence, confidence));
            }
        }

        tests.Sort((left, right) => right.Confidence != left.Confidence
            ? right.Confidence.CompareTo(left.Confidence)
            : right.Flips != left.Flips ? right.Flips.CompareTo(left.Flips) : string.CompareOrdinal(left.FullyQualifiedName, right.FullyQualifiedName));

        var proven = tests.Count(test => test.Confidence == FlakyConfidence.Proven);
        var summary = tests.Count == 0
            ? $"No flaky tests found across {runs.Count} run(s)."
            : $"{tests.Count} flaky test(s), {proven} proven on identical source, across {runs.Count} run(s).";
        return new FlakyReport(tests, runs.Count, impactMap is not null, summary);
    }
}
