using TestBench.Core.History;
using TestBench.Core.Model;

namespace TestBench.Core.Execution;

/// <summary>
/// The outcome of replaying a recorded run — the data that eventually decides
/// whether a capture level is faithful enough to reason with.
/// </summary>
/// <remarks>
/// Replay is what turns "a test failed" into "this exact source reproduced that
/// failure". While the compact capture level is still unvalidated, the rate at
/// which replay reproduces a run's archived results is the number that justifies
/// (or refutes) leaving projects, resources and generated files out of it.
/// </remarks>
/// <param name="IsFaithful">
/// True when replay reproduced the archived result set exactly — same tests, same
/// statuses. False when the run did not build, when some tests changed status, or
/// when it introduced results the archive never recorded.
/// </param>
/// <param name="Matched">Test names whose status matched the archive.</param>
/// <param name="Differed">Tests whose status changed between the recorded run and the replay.</param>
/// <param name="MissingInReplay">
/// Tests the archive has but the replay did not report — a filtered replay, or a
/// runner that stopped.
/// </param>
/// <param name="NewInReplay">Tests the replay reported that the archive never saw.</param>
/// <param name="Replayed">The live result of running the materialised tree.</param>
/// <param name="Summary">One-line statement suitable to show a user.</param>
public sealed record ReplayVerification(
	long RunId,
	string Directory,
	bool IsFaithful,
	IReadOnlyList<string> Matched,
	IReadOnlyList<TestStatusChange> Differed,
	IReadOnlyList<string> MissingInReplay,
	IReadOnlyList<string> NewInReplay,
	TestRun? Replayed,
	string Summary);
