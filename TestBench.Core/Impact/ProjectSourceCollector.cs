using System.Xml;

namespace TestBench.Core.Impact;

/// <summary>
/// Finds the source files and referenced assemblies an impact map is built
/// from.
///
/// This exists so that the <c>testbench run</c> and <c>testbench bisect</c>
/// entry points do not need a <c>ProjectLoadResult</c> before they can use
/// impact analysis, and so that every caller agrees on which files the map
/// was built over.
/// </summary>
public static class ProjectSourceCollector
{
    /// <summary>
    /// Every C# source file reachable from <paramref name="projectPath"/>,
    /// through the project itself and the closure of its
    /// <c>ProjectReference</c> elements.
    /// </summary>
    /// <remarks>
    /// Files under <c>bin</c> or <c>obj</c>, at any depth, are excluded.
    /// </remarks>
    public static IReadOnlyList<string> CollectSourceFiles(string projectPath)
    {
        var collected = new List<string>();

        foreach (var project in CollectProjects(projectPath))
        {
            var directory = Path.GetDirectoryName(project);

            // A project path with no directory part, or whose directory has since vanished,
            // contributes no files instead of throwing.
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            {
                continue;
            }

            // Every .cs file below the project folder is taken, including files in nested project
            // folders, so a file can be listed once for each project that contains it.
            foreach (var file in Directory.EnumerateFiles(directory, "*.cs", SearchOption.AllDirectories))
            {
                // The relative path is split on both separators, so this check works whichever
                // separator the enumerator returns.
                if (!IsBuildOutput(file, directory))
                {
                    collected.Add(file);
                }
            }
        }

        return collected;
    }

    /// <summary>
    /// The project itself plus every project it reaches through
    /// <c>ProjectReference</c> elements, transitively.
    ///
    /// Compilation needs the whole graph, not just the root's immediate
    /// references: a project reached only through another project would
    /// otherwise be left out of the map.
    /// </summary>
    /// <remarks>
    /// Missing referenced projects are skipped rather than thrown on, so the
    /// map degrades by omitting that project's sources rather than by
    /// crashing.
    /// </remarks>
    public static IReadOnlyList<string> CollectProjects(string projectPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectPath);

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var queue = new Queue<string>();
        // The root is made absolute so that it and the referenced paths, which are also absolute,
        // deduplicate against each other in seen.
        queue.Enqueue(Path.GetFullPath(projectPath));

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();

            // Marking a path as seen before checking that it exists stops reference cycles from
            // looping forever, and stops a missing project from being tried again.
            if (!seen.Add(current) || !File.Exists(current))
            {
                continue;
            }

            foreach (var reference in ReadProjectReferences(current))
            {
                queue.Enqueue(reference);
            }
        }

        // seen also holds paths that were missing on disk, so they are filtered out here; the
        // order follows the set's enumeration, not the order of discovery.
        return seen.Where(File.Exists).ToList();
    }

    /// <summary>
    /// Every assembly in the directory of <paramref name="assemblyPath"/>, for
    /// resolving the compilation's references. Empty when the path is blank
    /// or its directory does not exist.
    /// </summary>
    public static IReadOnlyList<string> CollectReferenceAssemblies(string assemblyPath)
    {
        if (string.IsNullOrWhiteSpace(assemblyPath))
        {
            return Array.Empty<string>();
        }

        var directory = Path.GetDirectoryName(assemblyPath);

        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
        {
            return Array.Empty<string>();
        }

        return Directory.GetFiles(directory, "*.dll", SearchOption.TopDirectoryOnly);
    }

    /// <summary>
    /// <c>ProjectReference</c>s are resolved the same way <c>dotnet build</c>
    /// does: the <c>Include</c> path is relative to the project's own
    /// directory, and Windows backslash separators are converted so they
    /// resolve on every host.
    /// </summary>
    private static IEnumerable<string> ReadProjectReferences(string projectPath)
    {
        System.Xml.Linq.XDocument document;

        try
        {
            // A project file that is malformed or cannot be read yields no references, so the walk
            // keeps going without that file's children.
            document = System.Xml.Linq.XDocument.Load(projectPath);
        }
        catch (Exception ex) when (ex is XmlException or IOException)
        {
            yield break;
        }

        var directory = Path.GetDirectoryName(projectPath);
        if (string.IsNullOrEmpty(directory))
        {
            yield break;
        }

        // Namespace-agnostic: project files in the wild mix default and
        // explicit MSBuild namespaces.
        foreach (var element in document.Descendants())
        {
            // A reference whose Include is missing or blank is skipped rather than resolved to the
            // project's own directory.
            if (element.Name.LocalName is not "ProjectReference" ||
                element.Attribute("Include")?.Value is not { } value ||
                string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            // Converting separators before combining paths matters because, on Unix, GetFullPath
            // would keep a backslash as an ordinary character in the file name.
            yield return Path.GetFullPath(Path.Combine(
                directory,
                value.Replace('\\', Path.DirectorySeparatorChar)));
        }
    }

    /// <summary>
    /// True when the file sits under a <c>bin</c> or <c>obj</c> folder, at any
    /// depth below the project directory.
    /// </summary>
    private static bool IsBuildOutput(string file, string projectDirectory)
    {
        foreach (var segment in Path.GetRelativePath(projectDirectory, file)
                     .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
        {
            if (string.Equals(segment, "bin", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(segment, "obj", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
