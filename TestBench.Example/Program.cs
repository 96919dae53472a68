// Usage: TestBench.Example <project-or-solution> [dotnet|vstest]
// Loads the tests, runs them, records the run in the default history, then prints the insights.
using TestBench.Core;
using TestBench.Core.Diagnostics;
using TestBench.Core.Execution;
using TestBench.Core.History;
using TestBench.Core.Impact;
using TestBench.ViewModels;

// With no arguments the program prints usage and exits with 2. It returns 1 when loading leaves no
// project, and 0 after a full run.
if (args.Length == 0)
{
    Console.Error.WriteLine("Usage: TestBench.Example <project-or-solution> [dotnet|vstest]");
    return 2;
}

// The same log instance goes to the main view model, its run recorder and the insights view model.
var log = FileLog.TryOpenDaily();
// A second argument other than "vstest" (in any case) selects the dotnet test engine.
var main = new MainViewModel(log: log, recorder: new RunRecorder(log: log))
{
    Engine = args.Length > 1 && args[1].Equals("vstest", StringComparison.OrdinalIgnoreCase) ? TestEngine.VsTest : TestEngine.DotnetTest,
};

await main.LoadProjectCommand.ExecuteAsync(args[0]);
Console.WriteLine(main.StatusMessage);
// The status message is printed even when loading fails. The project path captured here is used by
// the later run and by the insights.
if (main.ProjectPath is not { } project)
{
    return 1;
}

foreach (var root in main.Roots)
{
    Console.WriteLine(root.Name);
    foreach (var test in root.Children)
    {
        Console.WriteLine("  " + test.Name);
    }
}

Console.WriteLine(main.GeneratedCommand);

// Passes a null parameter to run the loaded tests. Each result is printed on one line, with its
// status padded to 8 characters and only the first line of the primary result's error message.
await main.RunCommand.ExecuteAsync(null);
Console.WriteLine(main.StatusMessage);
Console.WriteLine(main.ResultsSummary);
foreach (var result in main.Results)
{
    Console.WriteLine($"  {result.Status,-8} {result.FullyQualifiedName}  {result.PrimaryResult?.ErrorMessage?.Split('\n')[0]}");
}

// A local function handed to InsightsViewModel as its map factory. It hashes the project's source
// files and reuses a cached impact map stored for those hashes. Otherwise it builds a new map and
// saves it under the project's default cache path.
ImpactMap? LoadOrBuildMap()
{
    var files = ProjectSourceCollector.CollectSourceFiles(project);
    var hashes = ImpactMapCache.HashFiles(files);
    var cachePath = ImpactMapCache.DefaultPath(project);
    if (ImpactMapCache.TryLoad(cachePath, hashes, out _) is { } cached)
    {
        return cached;
    }

    var map = ImpactAnalyzer.Create(files).BuildMap();
    ImpactMapCache.Save(cachePath, map, hashes);
    return map;
}

var insights = new InsightsViewModel(impactMapFactory: LoadOrBuildMap, log: log)
{
    ProjectPath = project,
    SourceRoot = ProjectLocator.FindSourceRoot(project),
};
insights.RefreshCommand.Execute(null);
Console.WriteLine(insights.StatusMessage);
Console.WriteLine(insights.LostUpdateSummary);
Console.WriteLine(insights.DriftSummary);
Console.WriteLine(insights.FlakySummary);
Console.WriteLine(insights.CoverageSummary);
Console.WriteLine(insights.Narrative);
Console.WriteLine("Report: " + insights.ExportReport());
return 0;
