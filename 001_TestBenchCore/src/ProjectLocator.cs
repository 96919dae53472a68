namespace TestBench.Core;

/// <summary>
/// Turns the paths a user gives into the project paths the rest of TestBench uses.
/// </summary>
public static class ProjectLocator
{
    /// <summary>
    /// The form a project path is stored and looked up under in the history: the full path, or
    /// null for a blank one.
    /// </summary>
    public static string? NormalizeForHistory(string? path) =>
        string.IsNullOrWhiteSpace(path) ? null : Path.GetFullPath(path);
}
