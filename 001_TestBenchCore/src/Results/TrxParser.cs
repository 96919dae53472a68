namespace TestBench.Core.Results;

public static class TrxParser
{
    /// <summary>
    /// Removes a theory row's argument list: <c>Ns.Type.Method(x: 1)</c> gives <c>Ns.Type.Method</c>.
    /// </summary>
    public static string StripDataRow(string fullyQualifiedName)
    {
        ArgumentNullException.ThrowIfNull(fullyQualifiedName);
        var open = fullyQualifiedName.IndexOf('(');
        return open < 0 ? fullyQualifiedName : fullyQualifiedName[..open];
    }
}
