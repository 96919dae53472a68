/*
 * Builds human-readable reports of run history, either as a plain-text timeline or as a single
 * HTML page with inline styling, and can write that page to disk. Both renderers list sessions
 * newest first, add a longest-red-streak line only when the streak is positive, and then walk each
 * session's entries in order. The HTML path adds lost updates, which it groups by the run that
 * overwrote them, and escapes text through one shared helper. WriteHtml picks a target path and
 * delegates the markup to ToHtml.
 */
using System.Net;
using System.Text;

namespace TestBench.Core.History;

/// <summary>
/// Renders run history as a plain-text timeline or a self-contained HTML page.
/// Both formats read from the same sessions and differ only in presentation.
/// </summary>
public static class SessionNarrator
{
    /// <summary>
    /// Produces one block per session: a header, a headline, an optional streak line, then one line
    /// per entry with its note and its broken and fixed tests. Broken and fixed test lists are each
    /// cut to maxTestsPerRun names. Only broken tests get an "... and N more" line, so with a limit
    /// of 5 and 8 broken tests, 5 names print and then "... and 3 more".
    /// </summary>
    public static string ToText(
        IReadOnlyList<RunSession> sessions,
        int maxTestsPerRun = 5)
    {
        ArgumentNullException.ThrowIfNull(sessions);

        // An empty list returns a fixed message instead of an empty string.
        if (sessions.Count == 0)
        {
            return "No recorded sessions.";
        }

        var sb = new StringBuilder();
        // Sessions are ordered by Started descending, so the most recent session prints first
        // whatever order the caller passed.
        foreach (var session in sessions.OrderByDescending(s => s.Started))
        {
            sb.AppendLine($"Session {session.Index} — {session.Started.ToLocalTime():yyyy-MM-dd HH:mm} to {session.Ended.ToLocalTime():HH:mm}");
            sb.AppendLine("  " + session.Headline());

            var longest = session.LongestRedStreak();
            if (longest > TimeSpan.Zero)
            {
                sb.AppendLine($"  Longest red streak: {RunSession.Format(longest)}");
            }

            sb.AppendLine();
            foreach (var entry in session.Entries)
            {
                var agent = entry.Run.Agent is null ? string.Empty : "  " + entry.Run.Agent;
                // The run id is left-aligned in 5 columns and the result in 12, so the agent names
                // line up. For example, run 7 with 3 failures gives "run 7    3 failed    " before
                // the agent. A null agent adds nothing to the line, not even the two-space
                // separator.
                sb.AppendLine($"  {entry.FinishedUtc.ToLocalTime():HH:mm}  run {entry.Run.Id,-5}{(entry.IsGreen ? "green" : entry.Run.Failed + " failed"),-12}{agent}");
                sb.AppendLine("          " + entry.Headline());

                if (entry.Run.Note is { } note)
                {
                    sb.AppendLine($"          \"{note}\"");
                }

                foreach (var change in entry.Broke.Take(maxTestsPerRun))
                {
                    sb.AppendLine($"          broke  {change.FullyQualifiedName}");
                }
                if (entry.Broke.Count > maxTestsPerRun)
                {
                    sb.AppendLine($"          ... and {entry.Broke.Count - maxTestsPerRun} more");
                }

                foreach (var change in entry.Fixed.Take(maxTestsPerRun))
                {
                    sb.AppendLine($"          fixed  {change.FullyQualifiedName}");
                }
            }
            sb.AppendLine();
        }

        // TrimEnd removes the blank lines added after the last session, so the text ends on
        // content.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Renders a self-contained HTML page: no scripts, no external assets. Safe
    /// to email or open locally without a server. Everything that came from an
    /// agent — notes, paths — is HTML-escaped before it reaches the page.
    /// </summary>
    public static string ToHtml(
        IReadOnlyList<RunSession> sessions,
        IReadOnlyList<LostUpdate>? lostUpdates = null,
        string title = "TestBench session history")
    {
        ArgumentNullException.ThrowIfNull(sessions);

        // A null lostUpdates list counts as empty. Grouping by OverwritingRunId gives each
        // overwriting run one key, so ToDictionary never sees a duplicate key.
        var lostByRun = (lostUpdates ?? Array.Empty<LostUpdate>())
            .GroupBy(update => update.OverwritingRunId)
            .ToDictionary(group => group.Key, group => group.ToList());

        var sb = new StringBuilder();
        sb.AppendLine("<!doctype html>");
        sb.AppendLine("<html lang=\"en\"><head><meta charset=\"utf-8\">");
        sb.AppendLine($"<title>{Escape(title)}</title>");
        // The stylesheet is embedded inline, so the page needs no separate CSS file.
        sb.AppendLine(Style);
        sb.AppendLine("</head><body>");
        sb.AppendLine($"<h1>{Escape(title)}</h1>");

        // With no sessions the page is still complete, with its title and heading, and closes
        // right after the empty message.
        if (sessions.Count == 0)
        {
            sb.AppendLine("<p class=\"empty\">No recorded sessions.</p>");
            sb.AppendLine("</body></html>");
            return sb.ToString();
        }

        foreach (var session in sessions.OrderByDescending(s => s.Started))
        {
            sb.AppendLine("<section>");
            sb.AppendLine($"<h2>Session {session.Index}<span class=\"when\">{session.Started.ToLocalTime():yyyy-MM-dd HH:mm} &ndash; {session.Ended.ToLocalTime():HH:mm}</span></h2>");
            sb.AppendLine($"<p class=\"summary\">{Escape(session.Headline())}</p>");

            var longest = session.LongestRedStreak();
            if (longest > TimeSpan.Zero)
            {
                sb.AppendLine($"<p class=\"summary\">Longest red streak: {RunSession.Format(longest)}</p>");
            }

            sb.AppendLine("<table><thead><tr><th>Time</th><th>Run</th><th>Agent</th><th>Result</th><th>What happened</th></tr></thead><tbody>");

            foreach (var entry in session.Entries)
            {
                // The row class drives the result colour set in Style: green or red text for the
                // result cell.
                var rowClass = entry.IsGreen ? "green" : "red";
                sb.AppendLine($"<tr class=\"{rowClass}\">");
                sb.AppendLine($"<td class=\"time\">{entry.FinishedUtc.ToLocalTime():HH:mm}</td>");
                sb.AppendLine($"<td class=\"run\">{entry.Run.Id}</td>");
                // A null agent is shown as an em dash here, while the text format leaves it out.
                sb.AppendLine($"<td>{Escape(entry.Run.Agent ?? "—")}</td>");
                // Green rows show the passed count and red rows show the failed count, so each row
                // shows only one of the two numbers.
                sb.AppendLine($"<td class=\"result\">{(entry.IsGreen ? entry.Run.Passed + " passed" : entry.Run.Failed + " failed")}</td>");
                sb.AppendLine("<td>");
                sb.AppendLine($"<div>{Escape(entry.Headline())}</div>");

                if (entry.Run.Note is { } note)
                {
                    sb.AppendLine($"<div class=\"note\">&ldquo;{Escape(note)}&rdquo;</div>");
                }

                // Unlike ToText, the HTML lists every broken and fixed test with no cap.
                foreach (var change in entry.Broke)
                {
                    sb.AppendLine($"<div class=\"broke\">broke {Escape(change.FullyQualifiedName)}</div>");
                }
                foreach (var change in entry.Fixed)
                {
                    sb.AppendLine($"<div class=\"fixed\">fixed {Escape(change.FullyQualifiedName)}</div>");
                }

                // A lost update is recorded against the later run and surfaced
                // on that run's row.
                if (lostByRun.TryGetValue(entry.Run.Id, out var lost))
                {
                    foreach (var update in lost)
                    {
                        // The lost agent appears in parentheses only when present, and it is
                        // escaped like the path.
                        sb.AppendLine($"<div class=\"lost\">discarded {Escape(update.Path)} from run {update.LostRunId}{(update.LostAgent is null ? string.Empty : " (" + Escape(update.LostAgent) + ")")}</div>");
                    }
                }

                sb.AppendLine("</td></tr>");
            }

            sb.AppendLine("</tbody></table>");
            sb.AppendLine("</section>");
        }

        sb.AppendLine("<footer>Generated by TestBench from local run history.</footer>");
        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Writes the HTML report somewhere durable rather than a temp directory:
    /// under the TestBench reports area by default.
    /// </summary>
    public static string WriteHtml(
        IReadOnlyList<RunSession> sessions,
        IReadOnlyList<LostUpdate>? lostUpdates = null,
        string? path = null)
    {
        // A caller-supplied path is resolved against the current directory. Without one, a
        // timestamped name such as sessions-2024-01-31-142530.html under the reports directory
        // keeps successive reports from clashing at one-second resolution.
        var target = path is not null
            ? Path.GetFullPath(path)
            : Path.Combine(
                TestBenchPaths.ReportsDirectory,
                $"sessions-{DateTime.Now:yyyy-MM-dd-HHmmss}.html");

        // The directory is created first so that the write does not fail on a missing folder. If
        // the folder already exists, the call does nothing.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The HTML always uses ToHtml's default title. Encoding.UTF8 writes a byte-order mark, and
        // any existing file at the target is replaced.
        File.WriteAllText(target, ToHtml(sessions, lostUpdates), Encoding.UTF8);
        return target;
    }

    /// <summary>
    /// All agent- or test-derived text goes through WebUtility.HtmlEncode so that characters such
    /// as &lt; and &amp; show as text rather than markup.
    /// </summary>
    private static string Escape(string value) => WebUtility.HtmlEncode(value);

    private const string Style = """
<style>
  :root { color-scheme: light dark; }
  body { font: 14px/1.5 system-ui, -apple-system, Segoe UI, sans-serif; margin: 2rem auto; max-width: 68rem; padding: 0 1rem; }
  h1 { font-size: 1.4rem; margin-bottom: 1.5rem; }
  h2 { font-size: 1.05rem; margin: 2rem 0 .35rem; display: flex; justify-content: space-between; align-items: baseline; }
  .when { font-weight: 400; opacity: .6; font-size: .85rem; }
  .summary { margin: .15rem 0; opacity: .75; }
  table { border-collapse: collapse; width: 100%; margin-top: .75rem; }
  th, td { text-align: left; padding: .4rem .6rem; border-bottom: 1px solid rgba(128,128,128,.25); vertical-align: top; }
  th { font-weight: 600; font-size: .8rem; text-transform: uppercase; letter-spacing: .04em; opacity: .6; }
  .time, .run { font-variant-numeric: tabular-nums; white-space: nowrap; }
  tr.green .result { color: #1a7f37; }
  tr.red .result { color: #c0392b; font-weight: 600; }
  .note { opacity: .75; font-style: italic; margin-top: .2rem; }
  .broke { color: #c0392b; }
  .fixed { color: #1a7f37; }
  .lost { color: #b35c00; font-weight: 600; }
  .empty { opacity: .6; }
  footer { margin-top: 3rem; opacity: .5; font-size: .8rem; }
</style>
""";
}

/// <summary>
/// A source file that differs between two captures.
/// </summary>
public sealed record ChangedFile(string Path, SourceChangeKind Kind)
{
    /// <summary>
    /// Prefixes the path with "+ " for Added, "- " for Removed and "* " for any other kind, so an
    /// added src/a.cs prints as "+ src/a.cs".
    /// </summary>
    public override string ToString() =>
        (Kind switch { SourceChangeKind.Added => "+ ", SourceChangeKind.Removed => "- ", _ => "* " }) + Path;
}
