namespace TestBench.Core.History;

/// <summary>
/// One trial of a bisection — one selective overlay built from a subset of the candidate files, and its
/// pass/fail result for the failing test.
/// </summary>
/// <param name="Index">
/// 1-based trial number as the bisector issued them.
/// </param>
/// <param name="AppliedFiles">
/// The repository-relative paths of the candidates applied to the workspace for this trial — the subset
/// being tested.
/// </param>
/// <param name="Reproduced">
/// <see langword="true"/> when the test failed — the trial reproduced the regression; <see langword="false"/>
/// when it passed.
/// </param>
/// <param name="Duration">
/// Wall-clock time the trial took: workspace prep, build, and the single test run.
/// </param>
public sealed record BisectTrial(
    int Index,
    IReadOnlyList<string> AppliedFiles,
    bool Reproduced,
    TimeSpan Duration)
{
    /// <inheritdoc />
    public override string ToString()
    {
        // Reproduced is true when the test failed, so a reproducing trial reads FAILS in capitals
        // and a passing one reads passes in lower case. The casing is the only thing that sets the
        // two apart when a list of trials is scanned.
        var outcome = Reproduced ? "FAILS" : "passes";
        // Only the number of applied files is printed, not their paths, so the line stays short
        // for large subsets. Duration uses TotalSeconds, so minutes are folded into seconds rather
        // than shown on their own: 90 seconds prints as 90.0s, not 1:30. F1 rounds to one decimal
        // place under the current culture, so the decimal separator can be a comma on some
        // machines. For example, trial 3 with four files that failed after 12.345 seconds renders
        // as "trial 3: 4 file(s) applied -> FAILS (12.3s)". Count and Index are printed as they
        // are, so an empty applied set shows "0 file(s)".
        return $"trial {Index}: {AppliedFiles.Count} file(s) applied -> {outcome} ({Duration.TotalSeconds:F1}s)";
    }
}

/// <summary>
/// The outcome of a <em>bisection</em> — the search that narrows a regression to the smallest set of changed
/// files that still reproduces it.
/// </summary>
/// <remarks>
/// <para>
/// A bisection works across a gap between two runs: it takes the changed files between a <c>good</c> pointer and a
/// <c>bad</c> pointer and replays them as selective overlays until it isolates the smallest subset that still fails
/// the test.
/// </para>
/// <para>
/// One half of the result carries a hard guarantee and one half does not.
/// <list type="bullet">
/// <item>
/// <b>Proven by differential execution.</b> Every reported culprit file was confirmed three times — it
/// reproduces the failing test, a superset also reproduces it, and its complement passes. An automated maintainer
/// acts on those facts without taking a leap of faith.
/// </item>
/// <item>
/// <b>An affected-set estimate, not a proof.</b> When two changes interact — each passing alone, the failure
/// appearing only in combination — a contiguous test range cannot isolate one side of the pair. The proven
/// subset still reproduces, and the minimum of the whole range still fails. The result reports that side as a
/// superset rather than a lie.
/// </item>
/// </list>
/// </para>
/// </remarks>
/// <param name="Test">
/// Fully-qualified name of the test being bisected — the one that fails at
/// <paramref name="BadRunId"/>, absent at <paramref name="GoodRunId"/>.
/// </param>
/// <param name="GoodRunId">
/// The passing pointer — the older end of the bisected range.
/// </param>
/// <param name="BadRunId">
/// The failing pointer — the newer end of the bisected range.
/// </param>
/// <param name="CulpritFiles">
/// The repository-relative paths of the files proven to reproduce the failure. Three properties hold by
/// construction, not by passing a test: the range minimum fails, the proven subset fails, and its complement
/// passes — so the repository with <em>only</em> these files is exactly as good as <c>good</c> and exactly as
/// bad as <c>bad</c>.
/// </param>
/// <param name="CandidateFiles">
/// Every file changed between the two pointers — the whole search space. Identical to
/// <see cref="BisectTransition.ChangedFiles"/>.
/// </param>
/// <param name="Trials">
/// The full evidence: each trial's applied set and outcome, in the order the search issued them.
/// </param>
/// <param name="Directory">
/// The <c>bisect-&lt;test&gt;-&lt;good&gt;-&lt;bad&gt;</c> folder that holds the rendered report.
/// </param>
/// <param name="IsProven">
/// <see langword="true"/> when the reported files were isolated exactly and verified to reproduce.
/// </param>
/// <param name="Summary">
/// One-paragraph explanation — what was bisected, how long it took, and whether the result is exact or an
/// affected-set estimate.
/// </param>
public sealed record BisectResult(
    string Test,
    long GoodRunId,
    long BadRunId,
    IReadOnlyList<string> CulpritFiles,
    IReadOnlyList<ChangedFile> CandidateFiles,
    IReadOnlyList<BisectTrial> Trials,
    string Directory,
    bool IsProven,
    string Summary);
