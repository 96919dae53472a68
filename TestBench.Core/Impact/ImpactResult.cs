namespace TestBench.Core.Impact;

/// <summary>
/// The answer to "which tests does this patch affect?".
///
/// Two shapes, deliberately distinct. When <see cref="IsComplete"/> is true,
/// <see cref="AffectedTests"/> is the whole truth and a <c>--only-affected</c>
/// run may trust it. When it is false, <see cref="AffectedTests"/> is empty
/// because nothing was proven — <see cref="Reason"/> says why, and the caller
/// must run the full suite rather than treat empty as "run nothing".
/// </summary>
/// <remarks>
/// <para>
/// Keeping "proven empty" separate from "gave up" is the whole point of the
/// impact system: collapsing the two would mean an unreadable patch
/// silently selects zero tests and passes its own PR.
/// </para>
/// </remarks>
public sealed record ImpactResult(
    IReadOnlyList<string> AffectedTests,
    bool IsComplete,
    string? Reason)
{
    /// <summary>
    /// The result used whenever analysis cannot prove the patch's effect.
    /// </summary>
    public static ImpactResult RunEverything(string reason) =>
        new(Array.Empty<string>(), IsComplete: false, reason);
}
