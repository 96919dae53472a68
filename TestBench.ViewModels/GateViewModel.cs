/*
 * Pairs a gate's name and on/off state with the environment variable and value it corresponds to;
 * only the enabled flag can change after construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TestBench.ViewModels;

/// <summary>
/// A safety gate plus its environment variable.
/// </summary>
public sealed partial class GateViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit generates an IsEnabled property that raises change notifications from this
    /// field.
    /// </summary>
    [ObservableProperty]
    private bool _isEnabled;

    public GateViewModel(string name, string environmentVariable, string enabledValue = "1")
    {
        Name = name;
        EnvironmentVariable = environmentVariable;
        EnabledValue = enabledValue;
    }

    public string Name { get; }

    public string EnvironmentVariable { get; }

    public string EnabledValue { get; }
}
