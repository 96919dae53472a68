/*
 * Tests the file log. One test checks level filtering and the line format on a temporary file; the
 * other checks that the daily log lands under the product's logs folder.
 */
using TestBench.Core;
using TestBench.Core.Diagnostics;

namespace TestBench.Tests;

public sealed class FileLogTests
{
    [Fact]
    public void WritesLevelCategoryThreadAndTimedOperations()
    {
        var path = Path.Combine(Path.GetTempPath(), "testbench-tests", Guid.NewGuid().ToString("N") + ".log");
        using (var log = new FileLog(path, LogLevel.Info))
        {
            // Debug is below the Info threshold. Only the warning and the two operation lines are
            // expected, three lines in all.
            log.Debug("Cat", "hidden");
            log.Warn("Cat", "careful");
            // An operation writes a '>' line with its detail when it begins and a '<' line with
            // elapsed milliseconds when disposed.
            using (log.BeginOperation("Run", "Build", "project"))
            {
            }
        }

        var lines = File.ReadAllLines(path);
        Assert.Equal(3, lines.Length);
        Assert.Matches(@"^\d\d:\d\d:\d\d\.\d{3} WRN \[Cat\] careful  \(thread=\d+\)$", lines[0]);
        Assert.Contains("INF [Run] > Build: project", lines[1]);
        Assert.Matches(@"INF \[Run\] < Build \(\d+ ms\)", lines[2]);
        File.Delete(path);
    }

    [Fact]
    public void DailyLogLivesUnderTheProductFolder()
    {
        // This writes into the real per-user product folder under local application data, not a
        // temporary one.
        var log = FileLog.TryOpenDaily();
        var file = Assert.IsType<FileLog>(log);
        file.Info("Test", "daily");
        file.Dispose();
        Assert.StartsWith(TestBenchPaths.LogsDirectory, file.FilePath);
        Assert.Contains("[Test] daily", File.ReadAllText(file.FilePath));
    }
}
