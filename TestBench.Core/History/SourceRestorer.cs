/*
 * Declares result records for source capture and restore: per-file restore outcomes with a reason,
 * and counts from one capture.
 */
namespace TestBench.Core.History;

public sealed record RestoredFile(string Path, string TargetPath, bool Written, string Reason)
{
    public const string ExistsAndDiffers = "exists and differs; pass overwrite to replace";
}

public sealed record SourceCaptureResult(
    long ManifestId,
    int FileCount,
    int SkippedFileCount,
    int NewBlobCount,
    long NewBlobBytes,
    int ManifestRowsWritten = 0);
