namespace TestBench.Core.Execution;

/// <summary>How <see cref="RunReplayService.ReplayAsync"/> reconstructs and runs a run.</summary>
public sealed record ReplayOptions
{
	/// <summary>Directory to materialise into; a unique one under the replay root when omitted.</summary>
	public string? TargetDirectory { get; init; }

	/// <summary>Replace files in the target that already exist there (default leaves them alone).</summary>
	public bool Overwrite { get; init; }

	/// <summary>
	/// Passed straight to the runner; replaying with another configuration than the recorded run
	/// can change results unrelated to the archive.
	/// </summary>
	public string Configuration { get; init; } = "Debug";
	/// <summary>
	/// Null lets the runner pick its own target framework, which in a multi-targeted project may
	/// differ from the one recorded.
	/// </summary>
	public string? Framework { get; init; }

	/// <summary>
	/// A test-name filter. With one, replay verification reports reproduction of
	/// the subset rather than concluding tests are missing.
	/// </summary>
	public string? Filter { get; init; }

	/// <summary>
	/// Keep the materialised directory afterwards. It is kept by default; when
	/// false it is removed once the verification has been made, unless it existed
	/// before the replay.
	/// </summary>
	public bool KeepDirectory { get; init; } = true;

	/// <summary>
	/// Only materialise the tree; it is neither built nor run — useful to
	/// diff it against the live tree.
	/// </summary>
	public bool MaterializeOnly { get; init; }
}
