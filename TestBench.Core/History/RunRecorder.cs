using TestBench.Core.Diagnostics;
using TestBench.Core.Model;

namespace TestBench.Core.History;

/// <summary>
/// Turns a finished <see cref="TestRun"/> into rows in the history store.
/// </summary>
/// <remarks>
/// <para>
/// This is the single place a run's lifecycle is sequenced:
/// </para>
/// <list type="number">
///   <item><description>
///   <b>Before</b> the build — <see cref="CaptureSource"/>. If this ran after the build,
///   snapshotting would hash a project's <i>build outputs</i>, so the manifest would
///   record the worst of both worlds: not the source a reader expects, and not the
///   artifacts either. Capturing first means the manifest really is "the files the human
///   had", and a failed build still carries the change that caused it.
///   </description></item>
///   <item><description>
///   <b>After</b> the run — <see cref="SaveRun"/>, which links the run to that manifest
///   through the shared store.
///   </description></item>
/// </list>
/// <para>
/// A store that cannot be read or written degrades to "not recorded", never to a failed run.
/// </para>
/// </remarks>
public sealed class RunRecorder
{
    private const string Category = "History";

    private readonly string? _databasePath;
    private readonly ITestBenchLog _log;

    /// <summary>
    /// Records runs into the given history database.
    /// </summary>
    /// <param name="databasePath">
    /// The database to open, or <c>null</c> to use the default location.
    /// </param>
    /// <param name="log">Receives the recorder's diagnostics; <c>null</c> is dropped.</param>
    public RunRecorder(string? databasePath = null, ITestBenchLog? log = null)
    {
        _databasePath = databasePath;
        _log = log ?? NullLog.Instance;
    }

    /// <summary>
    /// Snapshots the project's <b>source</b> into the store.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Call this <i>before</i> building, for the reason described on the class. A
    /// <c>null</c> or missing <paramref name="sourceRoot"/> is not a failure: there may be
    /// no project solution root yet, and a run of a loose test file still has useful
    /// results to record.
    /// </para>
    /// <para>
    /// A file too large to hash is skipped and counted rather than snapshotted as
    /// half-assembled bytes.
    /// </para>
    /// </remarks>
    public SourceCaptureResult? CaptureSource(string? sourceRoot,
        CancellationToken cancellationToken = default)
    {
        // A blank or missing root is logged as a warning rather than thrown, so a loose test file
        // still reaches SaveRun with a null manifest id.
        if (string.IsNullOrWhiteSpace(sourceRoot) || !Directory.Exists(sourceRoot))
        {
            _log.Warn(Category, $"Skipping source capture: '{sourceRoot}' is not a directory.");
            return null;
        }

        try
        {
            // The operation scope wraps the open and the capture, so its timing covers the whole
            // snapshot including opening the store.
            using var operation = _log.BeginOperation(Category, "Capture source", sourceRoot);

            // The database is opened per call and disposed before returning, so the recorder holds
            // no connection between capture and save.
            using var database = HistoryDatabase.Open(_databasePath);
            var result = new SourceSnapshotService(database).Capture(sourceRoot, cancellationToken);

            _log.Info(
                Category,
                $"Captured manifest {result.ManifestId}: {result.FileCount} file(s), " +
                $"{result.NewBlobCount} new blob(s), {result.NewBlobBytes:N0} bytes" +
                (result.SkippedFileCount > 0 ? $", {result.SkippedFileCount} skipped (too large)" : string.Empty));

            return result;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            // A null result here means SaveRun gets no manifest id, so the run is stored without a
            // source state.
            _log.Error(Category, "Source capture failed; the run will not be linked to a source state.", ex);
            return null;
        }
    }

    /// <summary>
    /// Writes a finished run into the store, linked to the captured source state.
    /// </summary>
    /// <param name="run">The run to record.</param>
    /// <param name="projectPath">The <c>.csproj</c> that produced it.</param>
    /// <param name="didBuild">Whether a build preceded the run.</param>
    /// <param name="manifestId">
    /// The id returned by <see cref="CaptureSource"/>, or <c>null</c> when there is none.
    /// </param>
    /// <param name="agent">
    /// Which coding agent made the change — <c>"claude-code"</c>, <c>"copilot"</c>. This is
    /// the dimension for comparing "did Claude's change break more tests than Copilot's".
    /// </param>
    /// <param name="note">A free-text label for the run.</param>
    /// <returns>The run's id, or <c>null</c> when the run could not be recorded.</returns>
    /// <remarks>
    /// Recording is best-effort: a locked or corrupt store logs and returns <c>null</c>
    /// without throwing, because the run's results are already on screen.
    /// </remarks>
    public long? SaveRun(TestRun run, string? projectPath, bool didBuild, long? manifestId, string? agent = null,
        string? note = null)
    {
        // A null run is a caller error and throws, unlike store failures, which are absorbed
        // below.
        ArgumentNullException.ThrowIfNull(run);

        try
        {
            using var operation = _log.BeginOperation(Category, "Save run");

            using var database = HistoryDatabase.Open(_databasePath);
            // The returned id comes from the store; manifestId and agent pass through unchanged.
            var runId = new RunHistoryStore(database).SaveRun(run, projectPath, didBuild, manifestId, agent, note);

            _log.Info(
                Category,
                $"Saved run {runId}: {run.Passed} passed, {run.Failed} failed, {run.Skipped} skipped, " +
                $"manifest {manifestId?.ToString() ?? "none"}" +
                (agent == null ? string.Empty : $", agent={agent}") +
                (note == null ? string.Empty : $", note=\"{note}\""));

            return runId;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            // Returning null rather than throwing keeps a storage failure from failing a run whose
            // results are already shown.
            _log.Error(Category, "Saving the run failed; results are still shown but not recorded.", ex);
            return null;
        }
    }
}
