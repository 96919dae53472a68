namespace TestBench.Core.Impact;

/// <summary>
/// The answer-shaped model of "what does this repository depend on".
///
/// Built once from a compilation, then held for the life of a Review so every
/// query races nothing. This is deliberately not a live mutable graph: a
/// drafted fix changes the disk, and that means the model is simply <em>wrong
/// now</em>. The session detects the change and rebuilds rather than patching
/// itself up, because an incremental graph maintainer is the exact component
/// that has historically silently desynchronised.
/// </summary>
/// <remarks>
/// <para>
/// Two maps are held: <see cref="TestDependencies"/> (test → types) and
/// <see cref="TypesByFile"/> (file → types). <see cref="TestsAffectedBy"/>
/// and <see cref="SuspectFilesFor"/> join the two; <see cref="DependenciesOf"/>
/// reads the first alone.
/// </para>
/// <para>
/// Every map is an upper-bound reachability closure. A test class that calls
/// nothing in the repository maps to an empty set and is unreachable; one that
/// so much as names a repository type is reachable. That errs toward running
/// too much, which costs time, and never toward running too little, which
/// costs trust.
/// </para>
/// </remarks>
public sealed class ImpactMap
{
    /// <summary>
    /// Builds a map from the model's analysis.
    /// </summary>
    public ImpactMap(
        IReadOnlyDictionary<string, IReadOnlyCollection<string>> testDependencies,
        IReadOnlyDictionary<string, IReadOnlyCollection<string>> typesByFile)
    {
        // The map keeps these exact instances rather than copying them, so a caller that mutates a
        // dictionary after construction changes what every later query sees.
        ArgumentNullException.ThrowIfNull(testDependencies);
        ArgumentNullException.ThrowIfNull(typesByFile);

        TestDependencies = testDependencies;
        TypesByFile = typesByFile;
    }

    /// <summary>
    /// Test class → fully-qualified names of the repository types it statically
    /// depends on.
    /// </summary>
    /// <remarks>
    /// Covers the transitively reachable closure: an interface that only this
    /// class names still shows up, because a change to that interface's source
    /// file must select the test even though the test no longer mentions it.
    /// </remarks>
    public IReadOnlyDictionary<string, IReadOnlyCollection<string>> TestDependencies { get; }

    /// <summary>
    /// File path → fully-qualified names of the types it declares.
    /// </summary>
    /// <remarks>
    /// Partial types declared across several files appear in every one of
    /// them, because a change to any part of a partial type is a change to the
    /// whole type. The files are absolute, as the compiler reports them — the
    /// caller normalises what it records, and <see cref="TestsAffectedBy"/>
    /// normalises its side, so the comparison is exact either way.
    /// </remarks>
    public IReadOnlyDictionary<string, IReadOnlyCollection<string>> TypesByFile { get; }

    /// <summary>Every test class the map knows about.</summary>
    public IReadOnlyCollection<string> AllTests => TestDependencies.Keys.ToList();

    /// <summary>
    /// The tests a change to these files can affect.
    /// </summary>
    /// <param name="changedFiles">
    /// Paths of the changed non-test source files. They need not exist on disk
    /// — a patch can legitimately delete a file, and a deleted file is still a
    /// change that must select its covering tests — but a path this map has
    /// never seen is treated as evidence of a stale map, not a clean diff.
    /// </param>
    /// <remarks>
    /// <para>
    /// <b>An unknown path defeats the whole query.</b> A path the map does not
    /// know returns <see cref="ImpactResult.RunEverything"/> naming up to three
    /// of the unknown paths; when some of them do not exist on disk, the
    /// reason says so instead. A deleted-but-mapped file still selects its
    /// tests normally.
    /// </para>
    /// </remarks>
    public ImpactResult TestsAffectedBy(IEnumerable<string> changedFiles)
    {
        ArgumentNullException.ThrowIfNull(changedFiles);

        var changedTypes = new HashSet<string>(StringComparer.Ordinal);
        var unknownFiles = new List<string>();

        foreach (var file in changedFiles)
        {
            // Only slashes are unified; casing is left alone, so the lookup is exactly as
            // case-sensitive as the dictionary TypesByFile was built with.
            var path = Normalize(file);

            if (!TypesByFile.TryGetValue(path, out var types))
            {
                // Unknown paths are collected rather than returned at once, so the reason can
                // count and name every one of them.
                unknownFiles.Add(path);
                continue;
            }

            foreach (var type in types)
            {
                changedTypes.Add(type);
            }
        }

        // An unknown path voids even the types already gathered from known files, because a
        // partial answer marked complete would select too few tests.
        if (unknownFiles.Count > 0)
        {
            // Nothing here proves an unknown path is a non-source change, and
            // running every test is cheap next to acting on a green result
            // built partly on evidence that was never collected.
            var missing = unknownFiles
                .Where(file => !File.Exists(file))
                .ToList();

            // Absent files are reported alone, and without the "and n more" tail, so two unknown
            // paths of which one is missing produce a reason naming only the missing one.
            if (missing.Count > 0)
            {
                // An unknown path that is also absent from disk is most likely
                // a mistyped path, so the reason asks to check the paths.
                return ImpactResult.RunEverything(
                    $"{missing.Count} changed file(s) do not exist on disk — " +
                    $"{string.Join(", ", missing.Select(Path.GetFileName).Take(3))}. " +
                    "Check the paths. Running everything.");
            }

            // Path.GetFileName trims the names to keep the reason short; for example, five unknown
            // paths show three names followed by " (and 2 more)".
            return ImpactResult.RunEverything(
                $"{unknownFiles.Count} changed file(s) are not in the dependency map — " +
                $"{string.Join(", ", unknownFiles.Select(Path.GetFileName).Take(3))}" +
                $"{(unknownFiles.Count > 3 ? $" (and {unknownFiles.Count - 3} more)" : string.Empty)}. " +
                "Running everything.");
        }

        // Reached when changedFiles is empty or every known file declares no types; this is a
        // proven "nothing to run", so IsComplete stays true.
        if (changedTypes.Count == 0)
        {
            return new ImpactResult(Array.Empty<string>(), IsComplete: true, Reason: "No source types changed.");
        }

        var affected = new List<string>();

        // Each test is added at most once, because the break stops at its first matching type; the
        // cost is roughly tests × changed types × dependency-set size.
        foreach (var (test, dependencies) in TestDependencies)
        {
            foreach (var changed in changedTypes)
            {
                // The Contains call with a comparer is a linear scan even when the set is a
                // HashSet, so this check does not rely on the set's own comparer.
                if (dependencies.Contains(changed, StringComparer.Ordinal))
                {
                    affected.Add(test);
                    break;
                }
            }
        }

        // Ordinal so the result is byte-for-byte reproducible regardless of
        // the current culture.
        affected.Sort(StringComparer.Ordinal);

        return new ImpactResult(affected, IsComplete: true, Reason: null);
    }

    /// <summary>
    /// The repository types a test statically depends on, for the
    /// "likely culprit" row in the TUI.
    ///
    /// Empty both for an unknown test and for one that depends on nothing in
    /// the repository — the two callers want the same answer there: say
    /// nothing.
    /// </summary>
    public IReadOnlyCollection<string> DependenciesOf(string testFullyQualifiedName)
    {
        // A blank name throws instead of returning empty, so only a real but unmapped name gets
        // the quiet empty answer.
        ArgumentException.ThrowIfNullOrWhiteSpace(testFullyQualifiedName);

        return TestDependencies.TryGetValue(testFullyQualifiedName, out var dependencies)
            ? dependencies
            : Array.Empty<string>();
    }

    /// <summary>
    /// The files between <paramref name="changedFiles"/> and this test — the
    /// honest answer to "what did you change that touches it?".
    /// </summary>
    /// <remarks>
    /// Answered from the map rather than substring search over the diff. A
    /// substring match would attribute a change to every file that happens to
    /// mention a related identifier. Here a file is named only if it declares
    /// a type this test actually reaches.
    /// </remarks>
    public IReadOnlyList<string> SuspectFilesFor(
        string testFullyQualifiedName,
        IEnumerable<string> changedFiles)
    {
        ArgumentNullException.ThrowIfNull(changedFiles);

        // An unknown test also gets an empty list here, never a run-everything signal; this method
        // only explains, it never selects tests.
        var dependencies = DependenciesOf(testFullyQualifiedName);

        if (dependencies.Count == 0)
        {
            return Array.Empty<string>();
        }

        var suspects = new List<string>();

        foreach (var file in changedFiles)
        {
            var path = Normalize(file);

            // Unknown paths are skipped rather than defeating the query, because a suspect list
            // missing a file is only less helpful, not wrong.
            if (!TypesByFile.TryGetValue(path, out var types))
            {
                continue;
            }

            foreach (var type in types)
            {
                if (dependencies.Contains(type, StringComparer.Ordinal))
                {
                    // The normalised path is returned, so suspect paths always use forward slashes
                    // whatever form the caller passed in.
                    suspects.Add(path);
                    break;
                }
            }
        }

        suspects.Sort(StringComparer.Ordinal);
        return suspects;
    }

    /// <summary>
    /// Normalises a path for comparison against <see cref="TypesByFile"/>.
    /// </summary>
    /// <remarks>
    /// The map stores whatever the compiler reported; the caller hands over
    /// whatever the diff provider reported. Slashes are the one source of a
    /// mismatch the caller cannot be trusted to have neutralised, so they are
    /// neutralised here, on both sides' shared path.
    /// </remarks>
    internal static string Normalize(string path) => path.Replace('\\', '/');
}
