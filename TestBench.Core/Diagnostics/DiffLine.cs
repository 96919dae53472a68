namespace TestBench.Core.Diagnostics;

/// <summary>
/// One row of a log diff: a <see cref="Marker"/> of '+' (gained), '-' (lost) or ' ' (kept), with the
/// line text.
/// </summary>
public sealed record DiffLine(char Marker, string Text)
{
    /// <summary>True for a gained or lost line, false for context.</summary>
    public bool IsChange => Marker is '+' or '-';

    /// <summary>
    /// The text with its marker, the way the line looks in a plain transcript.
    /// </summary>
    public override string ToString() => $"{Marker}{Text}";
}
