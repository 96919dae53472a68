/*
 * Finds the compiled test assembly for a project file and reads build settings from that file.
 * Find works out the bin/<Configuration> directory, takes the DLL name from ReadAssemblyName or
 * falls back to the project file name, searches that directory recursively, and then narrows and
 * orders the matches. ReadFirstTargetFramework gives callers a default framework to pass into
 * Find. Both readers return null when the project file cannot be read or parsed as XML.
 */
using System.Xml;
using System.Xml.Linq;

namespace TestBench.Core.Execution;

/// <summary>
/// Finds the built test assembly, named after the project's <c>AssemblyName</c> (or the project
/// file name), anywhere under <c>bin/&lt;Configuration&gt;/</c>. A file in the selected framework's
/// directory is preferred, and the newest file wins.
/// </summary>
public static class TestAssemblyLocator
{
    public static string? Find(string projectPath, string configuration, string? framework = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(configuration);

        var fullProjectPath = Path.GetFullPath(projectPath);
        // GetDirectoryName returns null or empty for a root path, so there is no directory to
        // search and the method returns null.
        var projectDirectory = Path.GetDirectoryName(fullProjectPath);
        if (string.IsNullOrEmpty(projectDirectory))
        {
            return null;
        }

        var binDirectory = Path.Combine(projectDirectory, "bin", configuration);
        if (!Directory.Exists(binDirectory))
        {
            return null;
        }

        // With no AssemblyName element, "Foo.Tests.csproj" gives "Foo.Tests.dll".
        var assemblyName = ReadAssemblyName(fullProjectPath) ?? Path.GetFileNameWithoutExtension(fullProjectPath);
        var expectedFileName = assemblyName + ".dll";

        // The recursive search also finds copies in deeper folders, such as a runtime-identifier
        // folder under the framework folder.
        var candidates = Directory
            .EnumerateFiles(binDirectory, expectedFileName, SearchOption.AllDirectories)
            .ToList();
        if (candidates.Count == 0)
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(framework))
        {
            // Only the immediate parent folder is compared, so bin/Debug/net8.0/Foo.dll matches
            // "net8.0" but bin/Debug/net8.0/win-x64/Foo.dll does not.
            var frameworkMatches = candidates
                .Where(path => string.Equals(Path.GetFileName(Path.GetDirectoryName(path)),
                    framework,
                    StringComparison.OrdinalIgnoreCase))
                .ToList();
            // When no candidate sits in the framework folder, the filter is dropped and every
            // candidate stays in play.
            if (frameworkMatches.Count > 0)
            {
                candidates = frameworkMatches;
            }
        }

        return candidates.OrderByDescending(path => File.GetLastWriteTimeUtc(path)).First();
    }

    public static string? ReadAssemblyName(string projectPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectPath);

        try
        {
            var document = XDocument.Load(projectPath);
            // Matching on LocalName ignores any XML namespace; the first non-blank value in
            // document order wins, whatever property group it is in.
            return document.Descendants()
                .Where(element => element.Name.LocalName == "AssemblyName")
                .Select(element => element.Value.Trim())
                .FirstOrDefault(value => value.Length > 0);
        }
        catch (Exception ex) when (ex is XmlException or IOException)
        {
            return null;
        }
    }

    public static string? ReadFirstTargetFramework(string projectPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectPath);

        try
        {
            var document = XDocument.Load(projectPath);
            var singular = document.Descendants()
                .Where(element => element.Name.LocalName == "TargetFramework")
                .Select(element => element.Value.Trim())
                .FirstOrDefault(value => value.Length > 0);
            // A singular TargetFramework takes precedence over TargetFrameworks.
            if (singular is not null)
            {
                return singular;
            }

            // For "net8.0;net9.0" the first listed entry, "net8.0", is returned.
            return document.Descendants()
                .Where(element => element.Name.LocalName == "TargetFrameworks")
                .Select(element => element.Value.Split(';', StringSplitOptions.RemoveEmptyEntries))
                .Where(values => values.Length > 0)
                .Select(values => values[0].Trim())
                .FirstOrDefault();
        }
        catch (Exception ex) when (ex is XmlException or IOException)
        {
            return null;
        }
    }
}
