/*
 * Builds an impact map from the sample fixture's source files and checks which tests a set of
 * changed files selects. It also checks that a map cached to disk loads only while the hashes of
 * its sources still match, and what coverage estimate the map yields. Each test instance owns a
 * fresh fixture copy, so the source edits made here never reach another test.
 */
using TestBench.Core.Impact;

namespace TestBench.Tests;

public sealed class ImpactTests : IDisposable
{
    private const string Adds = "Calc.Tests.CalculatorTests.Adds";
    /// <summary>
    /// The '+' joins a nested type to its outer class. This test must stay unselected when only
    /// Calculator.cs changes.
    /// </summary>
    private const string Inner = "Calc.Tests.CalculatorTests+Nested.Inner";
    private readonly TempFixture _fixture = new();
    private readonly IReadOnlyList<string> _files;

    public ImpactTests()
    {
        // The file list is collected once, before any edit. The analyzer, the map, the cache
        // hashes and the coverage estimate are all built from this same list.
        _files = ProjectSourceCollector.CollectSourceFiles(_fixture.TestProject);
    }

    private string Calculator => _fixture.File("Calc/Calculator.cs");

    private string Unused => _fixture.File("Calc/Unused.cs");

    public void Dispose() => _fixture.Dispose();

    [Fact]
    public void MapSelectsTestsThroughInterfacesAndUpdatesAfterAnEdit()
    {
        Assert.Contains(_files, file => file.EndsWith("Calc/Calculator.cs", StringComparison.Ordinal));
        var analyzer = ImpactAnalyzer.Create(_files);
        var map = analyzer.BuildMap();

        // Calculator.cs is a file the map knows, so the result is complete. Adds reaches it, while
        // the nested Inner test does not.
        var affected = map.TestsAffectedBy([Calculator]);
        Assert.True(affected.IsComplete);
        Assert.Contains(Adds, affected.AffectedTests);
        Assert.DoesNotContain(Inner, affected.AffectedTests);
        // Of the two candidate files, only the one that Adds depends on is kept, so Unused.cs is
        // dropped.
        Assert.Equal([Calculator], map.SuspectFilesFor(Adds, [Calculator, Unused]));
        Assert.Contains("Calc.Calculator", map.DependenciesOf(Adds));

        // Elsewhere.cs is unknown to the map, so the whole answer is marked incomplete and lists
        // no tests, not even the tests that Calculator.cs alone would select.
        var unknown = map.TestsAffectedBy([Calculator, _fixture.File("Calc/Elsewhere.cs")]);
        Assert.False(unknown.IsComplete);
        Assert.Empty(unknown.AffectedTests);

        Assert.Empty(map.TestsAffectedBy([Unused]).AffectedTests);
        var testFile = _fixture.File("Calc.Tests/CalculatorTests.cs");
        // The rewritten call now constructs Unused. After Update re-reads only this file, a
        // freshly built map must show that Inner reaches Unused.
        File.WriteAllText(testFile, File.ReadAllText(testFile).Replace("Greeter.Greet(\"x\")", "Greeter.Greet(new Unused().Value.ToString())"));
        analyzer.Update([testFile]);
        Assert.Contains(Inner, analyzer.BuildMap().TestsAffectedBy([Unused]).AffectedTests);
    }

    [Fact]
    public void CachedMapLoadsOnlyWhileItsSourcesAreUnchanged()
    {
        var map = ImpactAnalyzer.Create(_files).BuildMap();
        var cachePath = _fixture.File("cache/impact.json");
        // The saved map is stored with the hashes of every source file, and TryLoad compares them
        // with the hashes taken at load time.
        ImpactMapCache.Save(cachePath, map, ImpactMapCache.HashFiles(_files));

        var loaded = ImpactMapCache.TryLoad(cachePath, ImpactMapCache.HashFiles(_files), out var reason);
        Assert.Null(reason);
        Assert.Equal(map.TestsAffectedBy([Calculator]).AffectedTests, loaded!.TestsAffectedBy([Calculator]).AffectedTests);
        // Each test project gets its own default cache location.
        Assert.NotEqual(ImpactMapCache.DefaultPath(_fixture.TestProject), ImpactMapCache.DefaultPath(_fixture.File("Other.Tests/Other.Tests.csproj")));

        File.AppendAllText(Unused, "// edited");
        // Appending a comment to any tracked file is enough to reject the cache. The reason names
        // the file by its file name only.
        Assert.Null(ImpactMapCache.TryLoad(cachePath, ImpactMapCache.HashFiles(_files), out reason));
        Assert.Equal("'Unused.cs' changed since the map was built.", reason);
    }

    [Fact]
    public void CoverageEstimateNamesUnreachedTypesAndFiles()
    {
        var estimate = CoverageEstimator.Estimate(ImpactAnalyzer.Create(_files).BuildMap());

        // Unused is the only type no test reaches, three types are reached, and Calculator is
        // among the types whose change would touch the most tests.
        Assert.Equal(["Calc.Unused"], estimate.UnreachedTypes);
        Assert.EndsWith("Calc/Unused.cs", Assert.Single(estimate.UnreachedFiles).Path);
        Assert.Equal(3, estimate.ReachedTypes);
        Assert.Contains(estimate.HighestBlastRadius, reach => reach.Type == "Calc.Calculator");
    }
}
