using TestBench.Core.History;

namespace TestBench.Core.Execution;

/// <summary>
/// What <see cref="RunReplayService.Materialize"/> wrote: the folder, how many files, the project
/// found in it (null with the reason in <paramref name="Note"/>), and the existing files that
/// differ from the archive and were left alone.
/// </summary>
public sealed record ReplayMaterialization(
    long RunId,
    long ManifestId,
    string Directory,
    int FilesWritten,
    string? ProjectPath,
    string? Note,
    IReadOnlyList<RestoredFile>? Conflicts);
