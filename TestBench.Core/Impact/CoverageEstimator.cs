namespace TestBench.Core.Impact;

/// <summary>
/// One file with no test whose dependencies reach it: <paramref name="Path"/>
/// is the file's key in the map, and <paramref name="Types"/> are the fully
/// qualified type names the map says live in it.
/// </summary>
public sealed record UntestedFile(string Path, IReadOnlyList<string> Types);

/// <summary>
/// A surface type paired with how many of the map's test dependency sets
/// name it.
/// </summary>
public sealed record TypeReach(string Type, int TestCount);

/// <summary>
/// What one pass over an <see cref="ImpactMap"/> says about how much of the
/// map's declared surface the mapped tests actually reach.
///
/// <para>Computed from the map alone, never by running code. Counts start at
/// the non-test types rather than all declared types, so the estimate is
/// about production code and not about which types happen to be tests.</para>
/// </summary>
public sealed record CoverageEstimate(
    /// <summary>Non-test types the map declares, after deduplication.</summary>
    int TotalTypes,
    /// <summary>How many of those at least one test dependency set names.</summary>
    int ReachedTypes,
    /// <summary>Distinct declaring types across <c>TestDependencies</c>.</summary>
    int TestTypeCount,
    /// <summary>Non-test types no test's dependency set names, ordinal-sorted.</summary>
    IReadOnlyList<string> UnreachedTypes,
    /// <summary>Files in <c>TypesByFile</c> none of whose non-test types any test reaches, path-sorted. A file whose only types are tests is not listed.</summary>
    IReadOnlyList<UntestedFile> UnreachedFiles,
    /// <summary>Non-test surface types ranked by how many tests reach them, descending (ties ordinal, truncated to the requested count).</summary>
    IReadOnlyList<TypeReach> HighestBlastRadius,
    /// <summary><c>ReachedTypes / TotalTypes * 100</c>, zero when the map names no surface at all.</summary>
    double ReachedPercent,
    /// <summary>A readable statement of the numbers above.</summary>
    string Summary);

/// <summary>
/// Compiles a <see cref="CoverageEstimate"/> out of an <see cref="ImpactMap"/>.
/// </summary>
public static class CoverageEstimator
{
    /// <summary>
    /// How many entries <see cref="CoverageEstimate.HighestBlastRadius"/>
    /// holds by default.
    /// </summary>
    public const int DefaultBlastRadiusCount = 10;

    /// <summary>
    /// Derives the coverage estimate. Every list in the result is sorted
    /// ordinally. Throws <see cref="ArgumentNullException"/> on a null map;
    /// a non-positive <paramref name="blastRadiusCount"/> empties the ranking.
    /// </summary>
    public static CoverageEstimate Estimate(ImpactMap map, int blastRadiusCount = DefaultBlastRadiusCount)
    {
        ArgumentNullException.ThrowIfNull(map);

        // The types that declare the mapped tests.
        var testTypes = new HashSet<string>(
            map.TestDependencies.Keys.Select(DeclaringType).Where((type) => type is not null).Select((type) => type!),
            StringComparer.Ordinal);

        // Frequency of each set member across all edges: in how many of the
        // map's test dependency sets does this type appear.
        var reachCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var dependencies in map.TestDependencies.Values)
        {
            foreach (var name in dependencies)
            {
                // Counts sets, not tests per type: a type named in three sets scores 3. A set that
                // repeats a name would count it twice.
                reachCounts[name] = reachCounts.GetValueOrDefault(name) + 1;
            }
        }

        // The surface: every type any file declares, minus the test types.
        var declared = new HashSet<string>(StringComparer.Ordinal);
        foreach (var types in map.TypesByFile.Values)
        {
            foreach (var type in types)
            {
                declared.Add(type);
            }
        }
        // A type that declares tests is excluded even if it is also listed in a production file,
        // so it counts neither as reached nor unreached.
        var surface = declared.Where((type) => !testTypes.Contains(type)).ToHashSet(StringComparer.Ordinal);
        // Reach names outside the surface, such as external or test types, are ignored here and
        // never raise the count.
        var reached = surface.Where(reachCounts.ContainsKey).ToHashSet(StringComparer.Ordinal);

        var unreachedTypes = surface.Except(reached, StringComparer.Ordinal).OrderBy((type) => type, StringComparer.Ordinal).ToList();

        // Per file, over its non-test types: a file with none (a tests-only
        // file) is never "untested", and one with at least one reached type
        // is covered.
        var unreachedFiles = new List<UntestedFile>();
        foreach (var pair in map.TypesByFile)
        {
            var fileTypes = pair.Value.Where((type) => !testTypes.Contains(type)).ToList();
            // A file with one reached type is covered even if its other types are not; those still
            // appear in UnreachedTypes.
            if (fileTypes.Count == 0 || fileTypes.Any(reached.Contains))
            {
                continue;
            }
            // The same type declared in two files is listed under each, while TotalTypes counts it
            // once.
            unreachedFiles.Add(new UntestedFile(pair.Key, fileTypes.OrderBy((type) => type, StringComparer.Ordinal).ToList()));
        }
        // Dictionary order is not guaranteed, so sorting keeps output stable between runs.
        unreachedFiles.Sort((left, right) => string.CompareOrdinal(left.Path, right.Path));

        var highestBlastRadius = reachCounts
            .Where((pair) => surface.Contains(pair.Key))
            .OrderByDescending((pair) => pair.Value)
            .ThenBy((pair) => pair.Key, StringComparer.Ordinal)
            .Take(Math.Max(blastRadiusCount, 0))
            .Select((pair) => new TypeReach(pair.Key, pair.Value))
            .ToList();

        // With 3 of 8 types reached this is 37.5, shown as 38 in the summary by F0 rounding.
        var reachedPercent = surface.Count == 0 ? 0.0 : (double)reached.Count / surface.Count * 100.0;

        // An empty surface yields 0% and a distinct message rather than dividing by zero.
        var summary = surface.Count == 0
            ? "The map declares no non-test types, so there is nothing to report."
            : $"{reached.Count} of {surface.Count} non-test type(s) are reachable from a test ({reachedPercent:F0}%). {unreachedFiles.Count} file(s) have no test that can reach anything they declare.";

        return new CoverageEstimate(
            TotalTypes: surface.Count,
            ReachedTypes: reached.Count,
            TestTypeCount: testTypes.Count,
            UnreachedTypes: unreachedTypes,
            UnreachedFiles: unreachedFiles,
            HighestBlastRadius: highestBlastRadius,
            ReachedPercent: reachedPercent,
            Summary: summary);
    }

    /// <summary>
    /// The type a fully qualified test method name lives in: everything
    /// before the last <c>.</c>. Null when there is no qualifier.
    /// </summary>
    private static string? DeclaringType(string testFullyQualifiedName)
    {
        var dot = testFullyQualifiedName.LastIndexOf('.');
        // Requiring dot > 0 rather than >= 0 means a name starting with "." also yields null;
        // "Ns.Cls.Method" gives "Ns.Cls".
        return dot > 0 ? testFullyQualifiedName[..dot] : null;
    }
}
