/*
 * Each instance copies the sample fixture into its own directory under the temp path, so tests can
 * edit, build and archive it freely. The source directory is found once per process by walking up
 * from the test binaries. Dispose clears the SQLite pools, deletes the database file and then
 * removes the copy.
 */
namespace TestBench.Tests;

/// <summary>
/// A private copy of the fixture solution under tests/fixtures/Sample, deleted on dispose.
/// </summary>
public sealed class TempFixture : IDisposable
{
    /// <summary>
    /// Resolved in the static initializer, so a missing fixture fails the first construction with a
    /// type initializer error.
    /// </summary>
    private static readonly string Source = Locate();

    public TempFixture()
    {
        // A GUID in "N" format gives every instance its own directory name of 32 hex digits.
        Root = Path.Combine(Path.GetTempPath(), "testbench-tests", Guid.NewGuid().ToString("N"));
        foreach (var file in Directory.EnumerateFiles(Source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(Source, file);
            // Any path with a bin or obj segment is skipped, so build output from the source tree
            // is never copied and the copy builds from scratch.
            if (relative.Split(Path.DirectorySeparatorChar).Any(part => part is "bin" or "obj"))
            {
                continue;
            }

            var target = Path.Combine(Root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            System.IO.File.Copy(file, target);
        }
    }

    public string Root { get; }

    public string File(string relative) => Path.Combine(Root, relative);

    public string TestProject => File("Calc.Tests/Calc.Tests.csproj");

    /// <summary>A history database beside the copy, so captures of the copy never hold it.</summary>
    public string DatabasePath => Root + ".db";

    public void Dispose()
    {
        // Pooled connections can keep the database file open, and clearing them first lets the
        // delete go through.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        System.IO.File.Delete(DatabasePath);
        // A copy that cannot be fully removed is left behind rather than failing the test.
        try { Directory.Delete(Root, recursive: true); }
        catch (IOException) { }
    }

    private static string Locate()
    {
        // Walks up the directory tree until the root, whose Parent is null.
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            var candidate = Path.Combine(directory.FullName, "tests", "fixtures", "Sample");
            if (Directory.Exists(candidate))
            {
                return candidate;
            }
        }

        throw new DirectoryNotFoundException("tests/fixtures/Sample not found above " + AppContext.BaseDirectory);
    }
}
