namespace TestBench.Core.History;

/// <summary>
/// One episode of work: a cluster of consecutive runs with no long human gap between them.
/// </summary>
/// <remarks>
/// The point of the object is the sentence it produces. "Claude worked for forty minutes
/// and changed twelve files, and the suite went from red to green" means something to a
/// reader; forty rows in a table do not. <see cref="Headline"/> is that sentence.
/// </remarks>
/// <param name="Index">One-based position in the timeline, for display.</param>
/// <param name="Entries">The runs in the session, oldest first.</param>
/// <param name="Agents">Distinct non-empty agent tags across the session, A–Z.</param>
public sealed record RunSession(int Index, IReadOnlyList<SessionEntry> Entries, IReadOnlyList<string> Agents)
{
    /// <summary>Gets when the session started — the first run's testing-finished time, UTC.</summary>
    public DateTimeOffset Started => Entries[0].FinishedUtc;

    /// <summary>Gets when the session ended — the last run's testing-finished time, UTC.</summary>
    public DateTimeOffset Ended => Entries[^1].FinishedUtc;

    /// <summary>Gets how long the session ran, from its first run to its last.</summary>
    /// <remarks>
    /// A single-run session has a duration of zero — and that is <i>not</i> an error to
    /// hand back as an exception, because a session of one run is information rather than
    /// bad data.
    /// </remarks>
    public TimeSpan Duration => Ended - Started;

    /// <summary>Gets whether the session's last run was green.</summary>
    public bool EndedGreen => Entries[^1].IsGreen;

    /// <summary>Gets how many distinct files were edited across the whole session.</summary>
    public int FilesTouched =>
        Entries.SelectMany(entry => entry.ChangedFiles).Select(file => file.Path).Distinct(StringComparer.Ordinal).Count();

    /// <summary>
    /// Gets the longest time spent in a stretch of <i>consecutive runs</i> that were all red.
    /// </summary>
    /// <remarks>
    /// This is the number that separates "wandered through half a dozen failures for five
    /// minutes" from "sat on a red build for forty minutes" — two sessions can have the
    /// same end state and very different pain, and this is where that shows. A streak is
    /// measured from its first red run to the green run that ends it, or to the end of the
    /// session while still red.
    /// </remarks>
    public TimeSpan LongestRedStreak()
    {
        // With no red runs, or an all-green session, the streak stays zero.
        var longest = TimeSpan.Zero;
        DateTimeOffset? streakStart = null;

        foreach (var entry in Entries)
        {
            if (!entry.IsGreen)
            {
                // Only the first red run of a streak sets the start; later reds leave it
                // unchanged.
                streakStart ??= entry.FinishedUtc;
                continue;
            }

            if (streakStart is { } start)
            {
                // The green run that ends a streak is its end point, so three reds at 0, 5 and 10
                // minutes followed by a green at 12 count as 12 minutes.
                longest = Max(longest, entry.FinishedUtc - start);
                streakStart = null;
            }
        }

        // A streak still open at the end is measured to the last run, so a session ending red
        // after reds at 0 and 20 minutes counts 20 minutes.
        if (streakStart is { } openStreak)
        {
            longest = Max(longest, Ended - openStreak);
        }

        return longest;
    }

    /// <summary>Gets the one-line summary a session viewer bolds, e.g. "42 run(s) over 38m, claude-code, 12 file(s) touched, ended green."</summary>
    public string Headline()
    {
        // Agents are already distinct and sorted by the builder, so joining them keeps a stable
        // order.
        var actor = Agents.Count == 0 ? "no tagged agent" : string.Join(", ", Agents);
        return $"{Entries.Count} run(s) over {Format(Duration)}, {actor}, {FilesTouched} file(s) touched, ended {(EndedGreen ? "green" : "red")}.";
    }

    private static TimeSpan Max(TimeSpan left, TimeSpan right) => left > right ? left : right;

    /// <summary>
    /// Under a minute shows whole seconds and under an hour whole minutes; beyond that hours to one
    /// decimal, so 90 minutes prints "1.5h".
    /// </summary>
    internal static string Format(TimeSpan span) => span.TotalMinutes switch
    {
        < 1 => $"{span.TotalSeconds:F0}s",
        < 60 => $"{span.TotalMinutes:F0}m",
        _ => $"{span.TotalHours:F1}h"
    };
}

/// <summary>One run's place inside a <see cref="RunSession"/>, and what it changed.</summary>
/// <param name="Run">The stored run.</param>
/// <param name="Broke">
/// Tests that were <b>Passed</b> in the run before this one and are not now — the
/// regression edge of the per-test diff.
/// </param>
/// <param name="Fixed">Tests that were not Passed before this run and are now.</param>
/// <param name="OutputChanged">
/// Tests that kept their status but whose output changed — same assertion, different
/// message. <b>This is the field that finds rewritten assertions.</b>
/// </param>
/// <param name="ChangedFiles">The files the manifest shows changed into this run.</param>
public sealed record SessionEntry(
    RunRecord Run,
    IReadOnlyList<TestStatusChange> Broke,
    IReadOnlyList<TestStatusChange> Fixed,
    IReadOnlyList<string> OutputChanged,
    IReadOnlyList<FileTransition> ChangedFiles)
{
    /// <summary>Gets when the run finished, in UTC.</summary>
    /// <remarks>
    /// This — and only this — is the session clock. A storage time would make a run you
    /// re-opened months later land where it was <i>recorded</i>, so two sessions would
    /// merge and a long session would split for no reason the user could see.
    /// </remarks>
    public DateTimeOffset FinishedUtc => new(Run.FinishedUtcTicks, TimeSpan.Zero);

    /// <summary>Gets whether the run had no failures and at least one pass.</summary>
    /// <remarks>Zero tests is not <i>green</i>, it is <i>nothing ran</i> — a build error or a filter that matched nothing.</remarks>
    public bool IsGreen => Run.Failed == 0 && Run.Passed > 0;

    /// <summary>Gets the one-line account of what this run did — "broke 3, fixed 1, 4 file(s) edited" — or "green, no change" when it did nothing.</summary>
    public string Headline()
    {
        var parts = new List<string>();
        if (Broke.Count > 0)
        {
            parts.Add($"broke {Broke.Count}");
        }

        if (Fixed.Count > 0)
        {
            parts.Add($"fixed {Fixed.Count}");
        }

        if (OutputChanged.Count > 0)
        {
            parts.Add($"{OutputChanged.Count} output change(s)");
        }

        if (parts.Count == 0)
        {
            // The fallback applies only when nothing broke, was fixed or changed output; a red run
            // with no change reports its failure count.
            parts.Add(IsGreen ? "green, no change" : $"{Run.Failed} still failing");
        }

        if (ChangedFiles.Count > 0)
        {
            // Edited files are appended after the fallback, so a quiet run can read "green, no
            // change, 2 file(s) edited".
            parts.Add($"{ChangedFiles.Count} file(s) edited");
        }

        return string.Join(", ", parts);
    }
}
