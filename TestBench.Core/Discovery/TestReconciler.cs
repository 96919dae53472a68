using TestBench.Core.Model;
using TestBench.Core.Results;

namespace TestBench.Core.Discovery;

/// <summary>
/// Joins the test names known from source discovery with the names known from test results.
///
/// A theory case is reported as <c>Ns.Type.Method(args)</c>, which does not match the name found
/// in source; <see cref="TrxParser.StripDataRow"/> removes the argument part first.
/// </summary>
public static class TestReconciler
{
    /// <summary>
    /// Matches discovered tests with their results, returning every test from either side.
    /// </summary>
    public static IReadOnlyList<ReconciledTest> Reconcile(
        IReadOnlyList<DiscoveredTest> discovered,
        IReadOnlyList<TestResult> results)
    {
        ArgumentNullException.ThrowIfNull(discovered);
        ArgumentNullException.ThrowIfNull(results);

        // Index results by their stripped name once, so the lookup below is O(1) per test.
        var byName = new Dictionary<string, List<TestResult>>(StringComparer.Ordinal);
        foreach (var result in results)
        {
            var key = TrxParser.StripDataRow(result.FullyQualifiedName);
            if (!byName.TryGetValue(key, out var bucket))
            {
                bucket = [];
                byName[key] = bucket;
            }
            bucket.Add(result);
        }

        var merged = new List<ReconciledTest>(discovered.Count);
        foreach (var test in discovered)
        {
            // Consume the bucket so whatever remains unmatched afterwards is a leftover result.
            byName.Remove(test.FullyQualifiedName, out var matched);
            merged.Add(new ReconciledTest
            {
                FullyQualifiedName = test.FullyQualifiedName,
                Discovered = test,
                Results = matched ?? []
            });
        }

        // Anything still in the index never matched discovery, so it keeps its results intact.
        foreach (var leftover in byName)
        {
            merged.Add(new ReconciledTest
            {
                FullyQualifiedName = leftover.Key,
                Discovered = null,
                Results = leftover.Value
            });
        }

        return merged;
    }
}
