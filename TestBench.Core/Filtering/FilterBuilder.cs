using Microsoft.VisualStudio.TestPlatform.ObjectModel.Utilities;

namespace TestBench.Core.Filtering;

public static class FilterBuilder
{
    /// <summary>
    /// An exact-name filter, <c>FullyQualifiedName=A|FullyQualifiedName=B</c>, each name escaped
    /// as vstest's filter grammar requires.
    /// </summary>
    public static string FromFullyQualifiedNames(IEnumerable<string> names)
    {
        ArgumentNullException.ThrowIfNull(names);
        return string.Join("|", names.Select(name => "FullyQualifiedName=" + FilterHelper.Escape(name)));
    }
}
