using LinqToDB.Mapping;

namespace TestBench.Core.History;

/// <summary>One recorded run.</summary>
[Table("Runs")]
public sealed class RunRecord
{
    [PrimaryKey, Identity] public long Id { get; set; }
    [Column] public string RunGuid { get; set; } = string.Empty;
    [Column] public long StartedUtcTicks { get; set; }
    [Column] public long FinishedUtcTicks { get; set; }
    [Column] public string Command { get; set; } = string.Empty;
    [Column] public string? Configuration { get; set; }
    [Column] public string? ProjectPath { get; set; }
    [Column] public int ExitCode { get; set; }
    [Column] public bool DidBuild { get; set; }

    /// <summary>The source snapshot taken before the run; null when none was captured.</summary>
    [Column] public long? ManifestId { get; set; }

    [Column] public int Passed { get; set; }
    [Column] public int Failed { get; set; }
    [Column] public int Skipped { get; set; }

    /// <summary>Who made the change the run tested, free text.</summary>
    [Column] public string? Agent { get; set; }

    [Column] public string? Note { get; set; }
    [Column] public string ResultsFingerprint { get; set; } = string.Empty;

    /// <summary>The earlier run whose results this metadata-only run shares.</summary>
    [Column] public long? IdenticalToRunId { get; set; }
}

/// <summary>One test result of a run; <see cref="Status"/> is a <see cref="Model.TestStatus"/>.</summary>
[Table("TestResults")]
public sealed class TestResultRecord
{
    [Column] public long RunId { get; set; }
    [Column] public string FullyQualifiedName { get; set; } = string.Empty;
    [Column] public string? DisplayName { get; set; }
    [Column] public int Status { get; set; }
    [Column] public double DurationMs { get; set; }
    [Column] public string? Output { get; set; }
    [Column] public string? ErrorMessage { get; set; }
    [Column] public string? StackTrace { get; set; }
}

/// <summary>
/// One source snapshot of a root folder. Its files are the changes against
/// <see cref="ParentManifestId"/>, or the whole tree when it has no parent.
/// </summary>
[Table("SourceManifests")]
public sealed class SourceManifestRecord
{
    [PrimaryKey, Identity] public long Id { get; set; }
    [Column] public string RootPath { get; set; } = string.Empty;
    [Column] public long? ParentManifestId { get; set; }
}

/// <summary>One file of a manifest, by content hash; a removed file has an empty hash.</summary>
[Table("SourceFiles")]
public sealed class SourceFileRecord
{
    [Column] public long ManifestId { get; set; }
    [Column] public string Path { get; set; } = string.Empty;
    [Column] public string Hash { get; set; } = string.Empty;
    [Column] public bool IsRemoved { get; set; }
}

/// <summary>A file's content, stored once per SHA-256 hash.</summary>
[Table("SourceBlobs")]
public sealed class SourceBlobRecord
{
    [PrimaryKey] public string Hash { get; set; } = string.Empty;
    [Column] public byte[] Content { get; set; } = [];
}

/// <summary>A run kept under a name, to compare later runs' output against.</summary>
[Table("Baselines")]
public sealed class BaselineRecord
{
    [PrimaryKey, Identity] public long Id { get; set; }
    [Column] public string Name { get; set; } = string.Empty;
    [Column] public long RunId { get; set; }
    [Column] public long CreatedUtcTicks { get; set; }
    [Column] public string? ProjectPath { get; set; }
    [Column] public string? Note { get; set; }
}
