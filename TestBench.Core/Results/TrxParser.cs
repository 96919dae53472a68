using System.Xml.Linq;
using TestBench.Core.Model;

namespace TestBench.Core.Results;

/// <summary>
/// Reads the results out of a TRX file written by vstest's trx logger.
/// </summary>
public static class TrxParser
{
    /// <summary>
    /// One result per <c>UnitTestResult</c>. The name comes from the test method's class and name,
    /// so theory rows share one name; the row's own name is the display name.
    /// </summary>
    public static IReadOnlyList<TestResult> Parse(string trxPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(trxPath);

        var document = XDocument.Load(trxPath);
        XNamespace ns = document.Root?.Name.Namespace ?? XNamespace.None;

        var namesById = document.Descendants(ns + "UnitTest")
            .Select(test => (Id: (string?)test.Attribute("id"), Method: test.Element(ns + "TestMethod")))
            .Where(test => test.Id is not null && test.Method is not null)
            .ToDictionary(
                test => test.Id!,
                test => (string?)test.Method!.Attribute("className") + "." + (string?)test.Method!.Attribute("name"));

        var results = new List<TestResult>();
        foreach (var result in document.Descendants(ns + "UnitTestResult"))
        {
            var testName = (string?)result.Attribute("testName") ?? string.Empty;
            var output = result.Element(ns + "Output");
            var error = output?.Element(ns + "ErrorInfo");
            results.Add(new TestResult
            {
                FullyQualifiedName = namesById.GetValueOrDefault((string?)result.Attribute("testId") ?? string.Empty) ?? testName,
                DisplayName = testName,
                Status = MapOutcome((string?)result.Attribute("outcome")),
                Duration = TimeSpan.TryParse((string?)result.Attribute("duration"), out var duration) ? duration : TimeSpan.Zero,
                Output = (string?)output?.Element(ns + "StdOut"),
                ErrorMessage = (string?)error?.Element(ns + "Message"),
                StackTrace = (string?)error?.Element(ns + "StackTrace"),
            });
        }

        return results;
    }

    /// <summary>
    /// Removes a theory row's argument list: <c>Ns.Type.Method(x: 1)</c> gives <c>Ns.Type.Method</c>.
    /// </summary>
    public static string StripDataRow(string fullyQualifiedName)
    {
        ArgumentNullException.ThrowIfNull(fullyQualifiedName);
        var open = fullyQualifiedName.IndexOf('(');
        return open < 0 ? fullyQualifiedName : fullyQualifiedName[..open];
    }

    private static TestStatus MapOutcome(string? outcome) => outcome switch
    {
        "Passed" => TestStatus.Passed,
        "Failed" => TestStatus.Failed,
        "NotExecuted" => TestStatus.Skipped,
        "Timeout" => TestStatus.TimedOut,
        "Aborted" => TestStatus.Cancelled,
        "Error" => TestStatus.Error,
        "Warning" => TestStatus.Warning,
        _ => TestStatus.NotRun
    };
}
