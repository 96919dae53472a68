using CommunityToolkit.Mvvm.ComponentModel;
using TestBench.Core.Snapshots;

namespace TestBench.ViewModels;

/// <summary>
/// A single row in a CopySnapshot confirmation list — shows the test name,
/// how many JSON properties differ, and a checkbox to include/exclude it.
/// </summary>
public sealed partial class SnapshotChangeViewModel : ObservableObject
{
    public SnapshotChangeViewModel(SnapshotChange change)
    {
        // Rejects null here so the pass-through properties below never need null checks.
        Change = change ?? throw new ArgumentNullException(nameof(change));
    }

    public SnapshotChange Change { get; }

    public string Name => Change.Name;

    public bool IsNew => Change.IsNew;

    public IReadOnlyList<JsonDifference> Differences => Change.Differences;

    /// <summary>
    /// New snapshots show no count, since there is nothing to compare against; otherwise e.g. 3
    /// differences gives "3 difference(s)".
    /// </summary>
    public string Summary => Change.IsNew
        ? "new snapshot"
        : $"{Change.Differences.Count} difference(s)";

    /// <summary>
    /// Generated IsChecked property raises change notification; starts true so every change is
    /// included unless the user unchecks it.
    /// </summary>
    [ObservableProperty]
    private bool _isChecked = true;
}
