namespace TestBench.ViewModels;

/// <summary>
/// One runnable project entry in the solution tree: path and display name.
/// </summary>
public sealed class SolutionProjectViewModel
{
    public SolutionProjectViewModel(string path)
    {
        // Null, empty or whitespace paths throw here, so Path is never blank.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        Path = path;
        // Name is the file name without its extension, e.g. "src/App/App.csproj" gives "App".
        Name = System.IO.Path.GetFileNameWithoutExtension(path);
    }

    public string Path { get; }

    public string Name { get; }
}
