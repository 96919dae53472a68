using System.Diagnostics.CodeAnalysis;

namespace TestBench.Core;

/// <summary>
/// Turns the paths a user gives into the project paths the rest of TestBench uses.
/// </summary>
public static class ProjectLocator
{
    /// <summary>
    /// A .csproj, or a folder holding exactly one, gives its full path; otherwise false with one
    /// sentence saying why.
    /// </summary>
    public static bool TryResolve(string? path, [NotNullWhen(true)] out string? resolved, out string? failure)
    {
        resolved = null;
        if (string.IsNullOrWhiteSpace(path))
        {
            failure = "No project path was given.";
            return false;
        }

        var full = Path.GetFullPath(path);
        if (Directory.Exists(full))
        {
            var projects = Directory.GetFiles(full, "*.csproj");
            failure = projects.Length switch
            {
                0 => $"'{full}' holds no .csproj file.",
                > 1 => $"'{full}' holds {projects.Length} .csproj files; open one of them.",
                _ => null,
            };
            resolved = projects.Length == 1 ? projects[0] : null;
            return resolved is not null;
        }

        if (!full.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
        {
            failure = $"'{full}' is not an existing .csproj file or folder.";
            return false;
        }

        failure = null;
        resolved = full;
        return true;
    }

    /// <summary>
    /// The nearest folder at or above the project's that holds .git, a .sln or a .slnx; the
    /// project's own folder when there is none.
    /// </summary>
    public static string FindSourceRoot(string projectPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectPath);
        var projectDirectory = Path.GetDirectoryName(Path.GetFullPath(projectPath))!;
        for (var directory = new DirectoryInfo(projectDirectory); directory is not null; directory = directory.Parent)
        {
            if (Directory.Exists(Path.Combine(directory.FullName, ".git"))
                || directory.EnumerateFiles("*.sln").Any()
                || directory.EnumerateFiles("*.slnx").Any())
            {
                return directory.FullName;
            }
        }

        return projectDirectory;
    }

    /// <summary>
    /// The form a project path is stored and looked up under in the history: the full path, or
    /// null for a blank one.
    /// </summary>
    public static string? NormalizeForHistory(string? path) =>
        string.IsNullOrWhiteSpace(path) ? null : Path.GetFullPath(path);
}
