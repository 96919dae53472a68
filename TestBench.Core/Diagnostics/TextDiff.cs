namespace TestBench.Core.Diagnostics;

/// <summary>
/// A line diff of two texts, by longest common subsequence.
/// </summary>
public static class TextDiff
{
    public static bool Differs(string? before, string? after) =>
        !string.Equals(before ?? string.Empty, after ?? string.Empty, StringComparison.Ordinal);

    /// <summary>
    /// The lost ('-') and gained ('+') lines, each change surrounded by up to
    /// <paramref name="contextLines"/> kept (' ') lines.
    /// </summary>
    public static IReadOnlyList<DiffLine> Compare(string? before, string? after, int contextLines = 2)
    {
        var left = Split(before);
        var right = Split(after);

        // common[i, j] is the length of the longest common subsequence of left[i..] and right[j..].
        var common = new int[left.Length + 1, right.Length + 1];
        for (var i = left.Length - 1; i >= 0; i--)
        {
            for (var j = right.Length - 1; j >= 0; j--)
            {
                common[i, j] = left[i] == right[j]
                    ? common[i + 1, j + 1] + 1
                    : Math.Max(common[i + 1, j], common[i, j + 1]);
            }
        }

        var all = new List<DiffLine>();
        int l = 0, r = 0;
        while (l < left.Length || r < right.Length)
        {
            if (l < left.Length && r < right.Length && left[l] == right[r])
            {
                all.Add(new DiffLine(' ', left[l++]));
                r++;
            }
            else if (l < left.Length && (r == right.Length || common[l + 1, r] >= common[l, r + 1]))
            {
                all.Add(new DiffLine('-', left[l++]));
            }
            else
            {
                all.Add(new DiffLine('+', right[r++]));
            }
        }

        // Each change keeps itself and up to contextLines rows on either side.
        var context = Math.Max(contextLines, 0);
        var keep = new bool[all.Count];
        for (var index = 0; index < all.Count; index++)
        {
            if (all[index].IsChange)
            {
                for (var near = Math.Max(0, index - context); near <= Math.Min(all.Count - 1, index + context); near++)
                {
                    keep[near] = true;
                }
            }
        }

        return all.Where((_, index) => keep[index]).ToList();
    }

    private static string[] Split(string? text) =>
        string.IsNullOrEmpty(text) ? [] : text.Replace("\r\n", "\n").Split('\n');
}
