/*
 * Lists a solution's test projects. Project paths come from a .slnx read as XML, or from a .sln
 * read with a line regex. Each path is resolved against the solution's folder, and only existing
 * files whose project XML marks them as tests are kept. IsSolution only checks the extension, so a
 * caller can route a path here before Find opens anything.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace TestBench.Core;

/// <summary>
/// Finds the test projects of a solution (.sln or .slnx).
/// </summary>
public static class TestProjectFinder
{
    /// <summary>
    /// Matches a .sln Project line and captures its third quoted value, the relative path, which
    /// must end in a dot, optional word characters and "proj" (so .csproj or .fsproj). Multiline
    /// lets ^ match at the start of every line, not only the first.
    /// </summary>
    private static readonly Regex SlnProject = new(@"^Project\(""[^""]*""\)\s*=\s*""[^""]*""\s*,\s*""(?<path>[^""]+\.\w*proj)""", RegexOptions.Multiline);

    public static bool IsSolution(string? path) =>
        path is not null && (path.EndsWith(".sln", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".slnx", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Full paths of the solution's projects that exist and are test projects (they reference
    /// Microsoft.NET.Test.Sdk or set IsTestProject), in solution order; none for a missing solution.
    /// </summary>
    public static IReadOnlyList<string> Find(string solutionPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(solutionPath);
        var solution = Path.GetFullPath(solutionPath);
        if (!File.Exists(solution))
        {
            return [];
        }

        var directory = Path.GetDirectoryName(solution)!;

        // A .slnx lists Project elements with a Path attribute, and OfType drops entries without
        // one. Descendants("Project") uses no XML namespace, so it matches only unqualified
        // elements.
        var relativePaths = solution.EndsWith(".slnx", StringComparison.OrdinalIgnoreCase)
            ? XDocument.Load(solution).Descendants("Project").Select(project => (string?)project.Attribute("Path")).OfType<string>()
            : SlnProject.Matches(File.ReadAllText(solution)).Select(match => match.Groups["path"].Value);

        // Backslashes become '/' so Windows-style solution entries resolve on any platform, and
        // GetFullPath collapses '..' segments. Distinct runs after resolving, so a project listed
        // twice keeps only its first position.
        return relativePaths
            .Select(relative => Path.GetFullPath(Path.Combine(directory, relative.Replace('\\', '/'))))
            .Where(project => File.Exists(project) && IsTestProject(project))
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Any element in any namespace counts. It is a test project if there is a PackageReference
    /// whose Include is Microsoft.NET.Test.Sdk (case-insensitive), or an IsTestProject element
    /// whose trimmed text is "true".
    /// </summary>
    private static bool IsTestProject(string projectPath)
    {
        var elements = XDocument.Load(projectPath).Descendants().ToList();
        return elements.Any(element => element.Name.LocalName == "PackageReference"
                && string.Equals((string?)element.Attribute("Include"), "Microsoft.NET.Test.Sdk", StringComparison.OrdinalIgnoreCase))
            || elements.Any(element => element.Name.LocalName == "IsTestProject"
                && string.Equals(element.Value.Trim(), "true", StringComparison.OrdinalIgnoreCase));
    }
}
