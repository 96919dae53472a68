using LinqToDB.Mapping;

namespace TestBench.Core.History;

/// <summary>
/// One row of the file-hash cache: for a given absolute path, the modification stamp and
/// hash last observed. The cache lets repeated structural-hash passes skip re-hashing
/// workspace directories that have not changed and seed the materialiser's structural cache
/// from the database instead of rebuilding it by walking the workspace.
/// </summary>
[Table("FileHashCache")]
public sealed class FileHashCacheRecord
{
    /// <summary>
    /// Primary key, so each path holds at most one row; a later observation of the same path
    /// replaces the stamp rather than adding history.
    /// </summary>
    [PrimaryKey] public string Path { get; set; } = string.Empty;

    [Column] public long ModifiedTicks { get; set; }

    [Column] public long Length { get; set; }

    /// <summary>
    /// Valid only while both ModifiedTicks and Length still match the file on disk.
    /// </summary>
    [Column] public string Hash { get; set; } = string.Empty;
}
