using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using TestBench.Core.Model;

namespace TestBench.ViewModels;

public enum TestNodeKind
{
    Class,
    Test
}

/// <summary>
/// One row of the test tree: a class, or a test inside it.
/// </summary>
public sealed partial class TestNodeViewModel : ObservableObject
{
    public TestNodeViewModel(string name, TestNodeKind kind)
    {
        Name = name;
        Kind = kind;
    }

    public string Name { get; }

    public TestNodeKind Kind { get; }

    /// <summary>The discovered test; null on a class.</summary>
    public DiscoveredTest? Test { get; init; }

    public TestNodeViewModel? Parent { get; init; }

    public ObservableCollection<TestNodeViewModel> Children { get; } = [];

    [ObservableProperty] private TestStatus _status;
    [ObservableProperty] private TimeSpan _duration;
    [ObservableProperty] private bool _isVisible = true;

    /// <summary>The test's name; a class node's own name.</summary>
    public string FullyQualifiedName => Test?.FullyQualifiedName ?? Name;

    /// <summary>
    /// The visible tests at or below this node: a hidden node takes its whole subtree out of the
    /// run.
    /// </summary>
    public IEnumerable<TestNodeViewModel> SelectedTests()
    {
        if (!IsVisible)
        {
            return [];
        }

        return Kind == TestNodeKind.Test ? [this] : Children.SelectMany(child => child.SelectedTests());
    }
}
