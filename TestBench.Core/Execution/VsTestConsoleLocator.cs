using System.Runtime.InteropServices;

namespace TestBench.Core.Execution;

/// <summary>
/// <para>
/// Locates the newest <c>vstest.console.dll</c> the installed .NET SDK ships
/// (<c>&lt;dotnet&gt;/sdk/&lt;version&gt;/vstest.console.dll</c>). An override path from the
/// environment takes precedence.
/// </para>
/// </summary>
public static class VsTestConsoleLocator
{
    public const string OverrideEnvironmentVariable = "TESTBENCH_VSTEST_CONSOLE";
    public const string ConsoleFileName = "vstest.console.dll";

    /// <summary>The newest <c>vstest.console.dll</c> available, or <c>null</c>.</summary>
    public static string? Find()
    {
        var overridePath = Environment.GetEnvironmentVariable(OverrideEnvironmentVariable);
        // An override that points to a file that does not exist is ignored silently, and the SDK
        // search runs instead.
        if (!string.IsNullOrWhiteSpace(overridePath) && File.Exists(overridePath))
        {
            return overridePath;
        }

        // Roots are tried in order, and the first root with any SDK console wins. A newer SDK
        // under a later root is never considered.
        foreach (var root in CandidateDotnetRoots())
        {
            var console = FindInDotnetRoot(root);
            if (console is not null)
            {
                return console;
            }
        }

        return null;
    }

    /// <summary>The newest <c>vstest.console.dll</c> under <paramref name="dotnetRoot"/>'s SDK directory.</summary>
    public static string? FindInDotnetRoot(string dotnetRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dotnetRoot);
        var sdkDirectory = Path.Combine(dotnetRoot, "sdk");
        if (!Directory.Exists(sdkDirectory))
        {
            return null;
        }

        var candidates = new List<(Version Version, string Console)>();
        foreach (var directory in Directory.EnumerateDirectories(sdkDirectory))
        {
            var console = Path.Combine(directory, ConsoleFileName);
            if (File.Exists(console))
            {
                // SDK folders without a vstest.console.dll are skipped, so a partially removed SDK
                // cannot be picked.
                candidates.Add((ParseSdkVersion(Path.GetFileName(directory)), console));
            }
        }

        if (candidates.Count == 0)
        {
            return null;
        }

        // Sorts in descending order. Unparseable names become 0.0 and land last. Equal versions,
        // such as 9.0.100 and 9.0.100-preview, keep enumeration order.
        candidates.Sort((left, right) => right.Version.CompareTo(left.Version));
        return candidates[0].Console;
    }

    /// <summary>
    /// Orders SDK directories such as <c>9.0.304</c> and <c>8.0.401</c>. A suffix such as
    /// <c>-preview.7</c> is ignored. Directories that do not parse sort last rather than
    /// failing the locate.
    /// </summary>
    public static Version ParseSdkVersion(string directoryName)
    {
        ArgumentNullException.ThrowIfNull(directoryName);
        // "9.0.100-preview.7" becomes "9.0.100". A name with no '-' is used whole.
        var core = directoryName.Split('-')[0];
        return Version.TryParse(core, out var version) ? version : new Version(0, 0);
    }

    private static IEnumerable<string> CandidateDotnetRoots()
    {
        // An explicit root wins.
        var fromEnvironment = Environment.GetEnvironmentVariable("DOTNET_ROOT");
        if (!string.IsNullOrWhiteSpace(fromEnvironment))
        {
            yield return fromEnvironment;
        }

        // Climb from the running .NET runtime directory rather than the app's base directory.
        var fromRuntime = TryClimbToDotnetRoot(RuntimeEnvironment.GetRuntimeDirectory());
        if (fromRuntime is not null)
        {
            yield return fromRuntime;
        }

        // These are the default install locations, tried last. The same root can be yielded twice,
        // which only repeats a lookup.
        if (OperatingSystem.IsWindows())
        {
            yield return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet");
        }
        else
        {
            yield return "/usr/share/dotnet";
            yield return "/usr/local/share/dotnet";
        }
    }

    private static string? TryClimbToDotnetRoot(string runtimeDirectory)
    {
        var directory = new DirectoryInfo(runtimeDirectory);
        // The runtime directory is typically <root>/shared/Microsoft.NETCore.App/<version>, so the
        // root is three levels up. The limit of four levels also stops the climb from reaching
        // unrelated ancestors.
        for (var i = 0; i < 4 && directory is not null; i++, directory = directory.Parent)
        {
            if (Directory.Exists(Path.Combine(directory.FullName, "sdk")))
            {
                return directory.FullName;
            }
        }

        return null;
    }
}
