namespace TestBench.Core.Model;

/// <summary>
/// One entry from a test method's <c>[Trait]</c> attributes.
/// </summary>
public readonly record struct TestTrait(string Name, string Value)
{
    /// <summary>
    /// No escaping, so a name containing "=" cannot be split back unambiguously from this text.
    /// </summary>
    public override string ToString() => Name + "=" + Value;
}
