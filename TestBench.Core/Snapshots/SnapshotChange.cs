namespace TestBench.Core.Snapshots;

/// <summary>One differing JSON property between a stored snapshot and a new one.</summary>
public sealed record JsonDifference(string Path, string? Before, string? After);

/// <summary>A test's snapshot that a run changed: new, or differing in these properties.</summary>
public sealed record SnapshotChange(string Name, bool IsNew, IReadOnlyList<JsonDifference> Differences);
