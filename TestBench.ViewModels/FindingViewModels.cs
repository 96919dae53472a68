using TestBench.Core.History;

namespace TestBench.ViewModels;

/// <summary>One discarded change in the insights list.</summary>
public sealed class LostUpdateViewModel
{
    public LostUpdateViewModel(LostUpdate update)
    {
        Update = update ?? throw new ArgumentNullException(nameof(update));
    }

    public LostUpdate Update { get; }

    /// <summary>Whether the work was lost between two different agents.</summary>
    public bool IsCrossAgent => Update.DifferentAgents;

    public string Description => Update.Describe();

    public override string ToString() => Description;
}

/// <summary>One test whose output changed between runs.</summary>
public sealed class DriftViewModel
{
    public DriftViewModel(OutputDrift drift)
    {
        Drift = drift ?? throw new ArgumentNullException(nameof(drift));
    }

    public OutputDrift Drift { get; }

    public string Summary => Drift.Summary();

    /// <summary>The diff as a plain transcript, one line per row.</summary>
    public string DiffText => string.Join(Environment.NewLine, Drift.Diff);

    public override string ToString() => Summary;
}

/// <summary>One flaky test with its evidence.</summary>
public sealed class FlakyViewModel
{
    public FlakyViewModel(FlakyTest test)
    {
        Test = test ?? throw new ArgumentNullException(nameof(test));
    }

    public FlakyTest Test { get; }

    public string Summary => Test.Summary();

    public IReadOnlyList<string> Evidence => Test.Evidence.Select(item => item.ToString()).ToList();

    public override string ToString() => Summary;
}
