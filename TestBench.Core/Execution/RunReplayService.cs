using LinqToDB;
using TestBench.Core.Diagnostics;
using TestBench.Core.History;
using TestBench.Core.Model;

namespace TestBench.Core.Execution;

/// <summary>
/// Materialises the tree a recorded run executed — byte for byte, from the
/// archive rather than from the live tree — and optionally runs it again.
/// </summary>
/// <remarks>
/// Two moves are available because they answer different questions.
/// <list type="bullet">
///   <item><description>
///     <see cref="Materialize"/> only writes. Use it when the caller wants the
///     exact source of a run — to diff it against the live tree, to hand it to a
///     tool, or simply to look.
///   </description></item>
///   <item><description>
///     <see cref="ReplayAsync"/> also builds and runs. The archive is
///     self-contained, so this needs nothing else on the machine — which is what
///     turns a past failure into a regression test instead of a screenshot. The
///     verification it runs afterwards shows whether the archive reproduces the run.
///   </description></item>
/// </list>
/// <para>
/// A run with no archived source cannot reproduce anything and is refused with
/// the reason rather than run against an empty directory.
/// </para>
/// </remarks>
public sealed class RunReplayService
{
	private readonly HistoryDatabase _database;
	private readonly ITestRunner _runner;
	private readonly ITestBenchLog _log;

	/// <param name="runner">
	/// Runs the replayed tree. <see cref="DotnetTestRunner"/> by default.
	/// </param>
	public RunReplayService(
		HistoryDatabase database,
		ITestRunner? runner = null,
		ITestBenchLog? log = null)
	{
		_database = database ?? throw new ArgumentNullException(nameof(database));
		_runner = runner ?? new DotnetTestRunner();
		_log = log ?? NullLog.Instance;
	}

	/// <summary>Materialise a run's archived tree and report what was written.</summary>
	public ReplayMaterialization Materialize(
		long runId,
		string? targetDirectory = null,
		bool overwrite = false,
		CancellationToken cancellationToken = default)
	{
		// An unknown id is a caller error and throws; a known run without an archive is an
		// ordinary outcome and is reported instead.
		var run = _database.Connection.GetTable<RunRecord>().FirstOrDefault(record => record.Id == runId)
			?? throw new ArgumentException($"No run {runId} was recorded.", nameof(runId));
		if (run.ManifestId is not { } manifestId)
		{
			// Manifest id 0, an empty directory and zero files mark "nothing materialised"; the
			// note carries the reason and conflicts stay null.
			return new ReplayMaterialization(runId, 0, string.Empty, 0, null,
				"No source was archived for that run.", null);
		}

		// A caller-supplied target is made absolute so the log, the returned directory and the
		// later project path all name the same place.
		var directory = targetDirectory is null
			? TestBenchPaths.CreateReplayDirectory(runId)
			: Path.GetFullPath(targetDirectory);

		using var scope = _log.BeginOperation("Replay", $"Materialize run {runId}", directory);
		var store = new SourceSnapshotService(_database);
		var restored = store.RestoreAll(manifestId, directory, overwrite, cancellationToken);
		var written = restored.Count(file => file.Written);
		// A restored file that was not written is one already present and differing from the
		// archive, left alone because overwrite was off.
		var conflicts = restored.Where(file => !file.Written).ToList();

		// Located after restoring, since both lookups check files on disk under the materialised
		// directory.
		var (projectPath, note) = LocateProject(run, manifestId, directory);
		_log.Info("Replay",
			$"Run {runId} materialised: {written} file(s) into {directory}"
			+ (conflicts.Count > 0 ? $", {conflicts.Count} skipped" : string.Empty)
			+ (projectPath is null ? " (" + note + ")" : ", project " + projectPath));

		return new ReplayMaterialization(runId, manifestId, directory, written, projectPath, note, conflicts);
	}

	/// <summary>Materialise a run's archived tree, run it, and verify the result.</summary>
	public async Task<ReplayVerification> ReplayAsync(
		long runId,
		ReplayOptions? options = null,
		CancellationToken cancellationToken = default)
	{
		var settings = options ?? new ReplayOptions();
		// A target that already exists is the caller's own and may hold unrelated files, so it is
		// never removed afterwards; only a directory this replay created is.
		var callersDirectory = settings.TargetDirectory is { } target && Directory.Exists(target);
		var materialized = Materialize(runId, settings.TargetDirectory, settings.Overwrite, cancellationToken);

		// Checked before materialise-only so a tree whose project cannot be found reports that
		// reason rather than a misleading success.
		if (materialized.ProjectPath is not { } project)
		{
			return new ReplayVerification(runId, materialized.Directory, false,
				Array.Empty<string>(), Array.Empty<TestStatusChange>(),
				Array.Empty<string>(), Array.Empty<string>(), null,
				materialized.Note ?? "The archived tree could not be run.");
		}

		if (settings.MaterializeOnly)
		{
			return new ReplayVerification(runId, materialized.Directory, false,
				Array.Empty<string>(), Array.Empty<TestStatusChange>(),
				Array.Empty<string>(), Array.Empty<string>(), null,
				$"Materialised {materialized.FilesWritten} file(s) into {materialized.Directory}. "
				+ (materialized.Conflicts.Count > 0
					? $"{materialized.Conflicts.Count} existing file(s) differ from the archive and were left alone; "
						+ "pass overwrite to replace them. "
					: string.Empty)
				+ $"Test project: {project}. Not run (materialise-only).");
		}

		if (materialized.Conflicts.Count > 0)
		{
			// A run against a directory that already held edited files would
			// "verify" against those files — not the recorded run. Refusing here
			// is the difference between a regression test and one that lies.
			return new ReplayVerification(runId, materialized.Directory, false,
				Array.Empty<string>(), Array.Empty<TestStatusChange>(),
				Array.Empty<string>(), Array.Empty<string>(), null,
				$"Not run: {materialized.Conflicts.Count} file(s) in {materialized.Directory} differ from the archived "
				+ "state and were left alone. Replay into a fresh directory (omit the target), or pass overwrite to replace them.");
		}

		var runOptions = new RunOptions
		{
			ProjectPath = project,
			Configuration = settings.Configuration,
			Framework = settings.Framework,
			Filter = settings.Filter,
			Build = true,
			Restore = true,
			WorkingDirectory = Path.GetDirectoryName(project),
		};

		using var scope = _log.BeginOperation("Replay", $"Run replay of {runId}", project);
		var replayed = await _runner.RunAsync(runOptions, null, cancellationToken).ConfigureAwait(false);

		// A filter turns "missing" tests from a failure into the expected subset.
		var verification = Verify(runId, materialized.Directory, replayed, filtered: settings.Filter is not null);
		// Removal happens only after verification, because the runner's output may still live
		// inside the directory.
		if (!settings.KeepDirectory && !callersDirectory)
		{
			TryDelete(materialized.Directory);
		}

		_log.Info("Replay", verification.Summary);
		return verification;
	}

	private ReplayVerification Verify(long runId, string directory, TestRun replayed, bool filtered)
	{
		var archived = TestResultGrouping.ByName(new RunHistoryStore(_database).ResultsFor(runId));
		var actual = TestResultGrouping.ByName(replayed.Tests);

		var matched = new List<string>();
		var differed = new List<TestStatusChange>();
		foreach (var (name, result) in archived)
		{
			// Tests absent from the replay are counted below as missing, not as status changes.
			if (!actual.TryGetValue(name, out var now))
			{
				continue;
			}
			// The archive stores status as an integer, so the live enum is cast to compare.
			if (result.Status == (int)now.Status)
			{
				matched.Add(name);
			}
			else
			{
				differed.Add(new TestStatusChange(name, ((TestStatus)result.Status).ToString(), now.Status.ToString()));
			}
		}

		// A filtered run reproduces a subset by design, so "missing" would be noise.
		var missing = archived.Keys.Where(name => !actual.ContainsKey(name))
			.OrderBy(name => name, StringComparer.Ordinal).ToList();
		// Unlike missing tests, unexpected ones always break faithfulness, filter or not.
		var newTests = actual.Keys.Where(name => !archived.ContainsKey(name))
			.OrderBy(name => name, StringComparer.Ordinal).ToList();
		matched.Sort(StringComparer.Ordinal);

		var faithful = differed.Count == 0
			&& newTests.Count == 0
			&& (filtered || missing.Count == 0)
			&& matched.Count > 0;

		// A runner failure takes precedence in the summary even when the counts happen to look
		// faithful.
		var summary = replayed.IsRunnerFailure
			? "The replayed tree did not build or produced no results. Materialised at " + directory + "."
			: faithful
				? $"Replay reproduced all {matched.Count} archived result(s) exactly. The archive is complete for run {runId}."
				: $"Replay differed: {matched.Count} matched, {differed.Count} changed status, "
					+ $"{missing.Count} not reproduced, {newTests.Count} unexpected. Materialised at {directory}.";

		return new ReplayVerification(runId, directory, faithful, matched, differed, missing, newTests, replayed, summary);
	}

	/// <summary>Find the project the run executed, preferring its capture-relative path.</summary>
	private (string? ProjectPath, string? Note) LocateProject(RunRecord run, long manifestId, string directory)
	{
		var rootPath = _database.Connection.GetTable<SourceManifestRecord>()
			.Where(manifest => manifest.Id == manifestId)
			.Select(manifest => manifest.RootPath)
			.FirstOrDefault();

		if (!string.IsNullOrWhiteSpace(run.ProjectPath) && !string.IsNullOrWhiteSpace(rootPath))
		{
			// Re-root the original path under the materialised directory. This is
			// exact, and unlike a file-name search it cannot pick the wrong project
			// out of a solution that holds several with the same name.
			var relative = Path.GetRelativePath(rootPath, run.ProjectPath);
			// A leading ".." or a rooted result means the project lay outside the capture root, so
			// re-rooting it would point outside the materialised tree.
			if (!relative.StartsWith("..", StringComparison.Ordinal) && !Path.IsPathRooted(relative))
			{
				var candidate = Path.Combine(directory, relative);
				if (File.Exists(candidate))
				{
					return (candidate, null);
				}
			}
		}

		var fileName = string.IsNullOrWhiteSpace(run.ProjectPath) ? null : Path.GetFileName(run.ProjectPath);
		if (fileName is not null)
		{
			// Only a single match is accepted; two projects sharing the name would make any choice
			// a guess.
			var matches = Directory.GetFiles(directory, fileName, SearchOption.AllDirectories);
			if (matches.Length == 1)
			{
				return (matches[0], "Matched the project by file name; its recorded path was outside the capture root.");
			}
		}

		return (null, "The archived tree does not contain the project this run executed, so it cannot be replayed. "
			+ "Use list_files_at_run to see what was captured.");
	}

	private void TryDelete(string directory)
	{
		try
		{
			Directory.Delete(directory, recursive: true);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			_log.Warn("Replay", $"Could not remove the replay directory {directory}: {ex.Message}");
		}
	}
}
