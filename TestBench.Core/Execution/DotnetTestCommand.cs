using System.Text.RegularExpressions;

namespace TestBench.Core.Execution;

/// <summary>
/// A program, its arguments and the extra environment it runs with.
/// </summary>
public sealed record DotnetTestCommand(
    string FileName,
    IReadOnlyList<string> Arguments,
    IReadOnlyDictionary<string, string>? Environment = null)
{
    /// <summary>
    /// The command as one line that a POSIX shell runs as is: environment first, then each word,
    /// single-quoted when it holds anything the shell would read.
    /// </summary>
    public string ToDisplayString()
    {
        var words = (Environment ?? new Dictionary<string, string>())
            .Select(pair => pair.Key + "=" + Quote(pair.Value))
            .Append(Quote(FileName))
            .Concat(Arguments.Select(Quote));
        return string.Join(" ", words);
    }

    private static string Quote(string word) =>
        word.Length > 0 && Regex.IsMatch(word, @"^[A-Za-z0-9_./:=,@%+-]+$")
            ? word
            : "'" + word.Replace("'", @"'\''") + "'";
}

public static class DotnetTestCommandBuilder
{
    /// <summary>
    /// The <c>dotnet test</c> command for <paramref name="options"/>, with the run's environment.
    /// </summary>
    public static DotnetTestCommand Build(RunOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        var arguments = new List<string> { "test", options.ProjectPath, "-c", options.Configuration };
        if (!string.IsNullOrWhiteSpace(options.Framework))
        {
            arguments.AddRange(["-f", options.Framework]);
        }

        // Without a build there is nothing to restore either.
        if (!options.Build)
        {
            arguments.Add("--no-build");
        }
        else if (!options.Restore)
        {
            arguments.Add("--no-restore");
        }

        if (!string.IsNullOrWhiteSpace(options.Filter))
        {
            arguments.AddRange(["--filter", options.Filter]);
        }

        arguments.AddRange(["-v", options.Verbosity.ToString().ToLowerInvariant()]);
        return new DotnetTestCommand("dotnet", arguments, options.Environment);
    }
}
