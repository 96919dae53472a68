/*
 * Finds xUnit-style test methods by parsing a project's C# files into syntax trees; nothing is
 * compiled or loaded. DiscoverAsync runs DiscoverProject on the thread pool. DiscoverProject picks
 * a directory from the given path, reads every .cs file outside bin and obj folders, and passes
 * each file's text to DiscoverFromSource. That method sorts each method declaration by its
 * attributes, drops methods in unsupported types, and builds the names, line, traits, display name
 * and skip reason from syntax alone. The combined list is sorted ordinally by fully qualified
 * name.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using TestBench.Core.Model;

namespace TestBench.Core.Discovery;

/// <summary>
/// Finds xUnit tests by parsing source files with Roslyn.
///
/// This intentionally performs whole-file syntax analysis only. It does not compile a
/// project or load an assembly, and it keeps the discovered source location on every
/// returned test for navigation.
/// </summary>
public sealed class RoslynTestDiscoverer : ITestDiscoverer
{
    /// <summary>
    /// Compared with the simple attribute name, case-sensitively, so "Fact" and "FactAttribute"
    /// both count but "fact" does not.
    /// </summary>
    private static readonly HashSet<string> FactAttributeNames = new(StringComparer.Ordinal)
    {
        "Fact", "FactAttribute"
    };

    private static readonly HashSet<string> TheoryAttributeNames = new(StringComparer.Ordinal)
    {
        "Theory", "TheoryAttribute"
    };

    /// <summary>
    /// Preview lets files that use the newest syntax parse; DocumentationMode.None skips parsing
    /// doc comments, which discovery never reads.
    /// </summary>
    private static readonly CSharpParseOptions ParseOptions = new(
        LanguageVersion.Preview,
        DocumentationMode.None,
        SourceCodeKind.Regular);

    public Task<IReadOnlyList<DiscoveredTest>> DiscoverAsync(string projectPath, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectPath);
        // The token can stop the task before it starts, and DiscoverProject also checks it between
        // files.
        return Task.Run(() => DiscoverProject(projectPath, cancellationToken), cancellationToken);
    }

    public IReadOnlyList<DiscoveredTest> DiscoverProject(string projectPath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectPath);

        var fullPath = Path.GetFullPath(projectPath);
        // An existing directory is used as is; any other path, such as a .csproj file, is treated
        // as a file, and its parent directory is searched.
        var projectDirectory = Directory.Exists(fullPath)
            ? fullPath
            : Path.GetDirectoryName(fullPath);

        // GetDirectoryName returns null for a root path, so that case and a missing parent both
        // end here.
        if (string.IsNullOrEmpty(projectDirectory) || !Directory.Exists(projectDirectory))
        {
            throw new DirectoryNotFoundException($"Project directory not found for '{projectPath}'.");
        }

        var discovered = new List<DiscoveredTest>();
        foreach (var file in EnumerateSourceFiles(projectDirectory))
        {
            cancellationToken.ThrowIfCancellationRequested();

            string sourceText;
            try
            {
                // Only IOException skips a file; other read failures propagate to the caller.
                sourceText = File.ReadAllText(file);
            }
            catch (IOException)
            {
                continue;
            }

            // The resolved full path, not the directory, is what gets stamped on each test as its
            // project path.
            discovered.AddRange(DiscoverFromSource(sourceText, file, fullPath));
        }

        // Ordinal ordering does not depend on culture: "A.B.Zeta" sorts before "A.B.alpha" because
        // uppercase letters have lower code points.
        discovered.Sort(static (left, right) => string.CompareOrdinal(left.FullyQualifiedName, right.FullyQualifiedName));
        return discovered;
    }

    public IReadOnlyList<DiscoveredTest> DiscoverFromSource(
        string sourceText,
        string? filePath = null,
        string? projectPath = null)
    {
        ArgumentNullException.ThrowIfNull(sourceText);

        var tree = CSharpSyntaxTree.ParseText(
            sourceText,
            ParseOptions,
            path: filePath ?? string.Empty,
            cancellationToken: default);

        var root = tree.GetRoot();
        var discovered = new List<DiscoveredTest>();

        // DescendantNodes also reaches methods of nested types; each one is then tied to its
        // innermost enclosing type.
        foreach (var method in root.DescendantNodes().OfType<MethodDeclarationSyntax>())
        {
            var kind = ClassifyMethod(method, out var factAttribute);
            if (kind == TestKind.None)
            {
                continue;
            }

            // FirstAncestorOrSelf returns the nearest enclosing type, so a method in Outer.Inner
            // is attributed to Inner.
            var type = method.FirstAncestorOrSelf<TypeDeclarationSyntax>();
            if (type is null || !IsSupportedTestContainer(type) || factAttribute is null)
            {
                continue;
            }

            var namespaceName = BuildNamespace(type);
            var className = BuildClassName(type);
            var methodName = method.Identifier.ValueText;
            var fullyQualifiedName = Combine(namespaceName, className, methodName);
            var line = tree.GetLineSpan(method.Identifier.Span).StartLinePosition.Line + 1;

            discovered.Add(new DiscoveredTest
            {
                FullyQualifiedName = fullyQualifiedName,
                DisplayName = GetNamedStringArgument(factAttribute, "DisplayName") ?? fullyQualifiedName,
                Namespace = namespaceName,
                ClassName = className,
                MethodName = methodName,
                SourceFile = filePath is { Length: > 0 } ? filePath : null,
                SourceLine = line,
                Traits = CollectTraits(type, method),
                IsTheory = kind == TestKind.Theory,
                SkipReason = GetNamedStringArgument(factAttribute, "Skip"),
                ProjectPath = projectPath
            });
        }

        return discovered;
    }

    private enum TestKind
    {
        None,
        Fact,
        Theory
    }

    private static IEnumerable<string> EnumerateSourceFiles(string projectDirectory)
    {
        foreach (var file in Directory.EnumerateFiles(projectDirectory, "*.cs", SearchOption.AllDirectories))
        {
            if (IsGeneratedOrOutput(file, projectDirectory))
            {
                continue;
            }

            yield return file;
        }
    }

    private static bool IsGeneratedOrOutput(string file, string projectDirectory)
    {
        var relative = Path.GetRelativePath(projectDirectory, file);
        // Any path segment named bin or obj, in any letter case, excludes the file:
        // "src/Obj/Helpers.cs" is skipped just like "obj/Debug/x.cs".
        foreach (var segment in relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
        {
            if (string.Equals(segment, "bin", StringComparison.OrdinalIgnoreCase)
                || string.Equals(segment, "obj", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The first Fact or Theory attribute in declaration order decides the kind: [Fact, Theory]
    /// yields Fact, and [Theory, Fact] yields Theory. The same attribute is returned for reading
    /// DisplayName and Skip.
    /// </summary>
    private static TestKind ClassifyMethod(MethodDeclarationSyntax method, out AttributeSyntax? factAttribute)
    {
        factAttribute = null;

        foreach (var attributeList in method.AttributeLists)
        {
            foreach (var attribute in attributeList.Attributes)
            {
                var name = GetSimpleAttributeName(attribute);
                if (TheoryAttributeNames.Contains(name))
                {
                    factAttribute = attribute;
                    return TestKind.Theory;
                }

                if (FactAttributeNames.Contains(name))
                {
                    factAttribute = attribute;
                    return TestKind.Fact;
                }
            }
        }

        return TestKind.None;
    }

    private static bool IsSupportedTestContainer(TypeDeclarationSyntax type)
    {
        // Only classes and records qualify. Only the type's own modifiers are checked, so a
        // non-static class nested in a static class still counts.
        if (type is not ClassDeclarationSyntax and not RecordDeclarationSyntax)
        {
            return false;
        }

        foreach (var modifier in type.Modifiers)
        {
            if (modifier.IsKind(SyntaxKind.StaticKeyword))
            {
                return false;
            }
        }

        return true;
    }

    private static string BuildNamespace(SyntaxNode node)
    {
        var namespaces = new List<string>();
        // Walks outward from the type and inserts at the front, so namespace A { namespace B.C { }
        // } yields "A.B.C". A type outside any namespace yields an empty string.
        for (var current = node.Parent; current is not null; current = current.Parent)
        {
            if (current is FileScopedNamespaceDeclarationSyntax fileScoped)
            {
                namespaces.Insert(0, fileScoped.Name.ToString());
            }
            else if (current is NamespaceDeclarationSyntax namespaceDeclaration)
            {
                namespaces.Insert(0, namespaceDeclaration.Name.ToString());
            }
        }

        return string.Join(".", namespaces);
    }

    private static string BuildClassName(TypeDeclarationSyntax type)
    {
        // Nested types are joined with "+", the way reflection names them: a test in Inner inside
        // Outer gets "Outer+Inner".
        var names = new List<string>(4) { type.Identifier.ValueText };
        for (var parent = type.Parent; parent is not null; parent = parent.Parent)
        {
            if (parent is TypeDeclarationSyntax parentType)
            {
                names.Insert(0, parentType.Identifier.ValueText);
            }
        }

        return string.Join("+", names);
    }

    /// <summary>
    /// With an empty namespace, the leading dot is left out, giving "Type.Method".
    /// </summary>
    private static string Combine(string namespaceName, string className, string methodName)
        => string.IsNullOrEmpty(namespaceName)
            ? $"{className}.{methodName}"
            : $"{namespaceName}.{className}.{methodName}";

    /// <summary>
    /// Class-level traits come before method-level ones. Duplicates are kept, so a class and a
    /// method can both add the same pair.
    /// </summary>
    private static IReadOnlyList<TestTrait> CollectTraits(TypeDeclarationSyntax declaringType, MethodDeclarationSyntax method)
    {
        var traits = new List<TestTrait>();
        AddTraits(traits, declaringType.AttributeLists);
        AddTraits(traits, method.AttributeLists);
        return traits;
    }

    private static void AddTraits(List<TestTrait> traits, SyntaxList<AttributeListSyntax> attributeLists)
    {
        foreach (var attributeList in attributeLists)
        {
            foreach (var attribute in attributeList.Attributes)
            {
                var name = GetSimpleAttributeName(attribute);
                // Only the first two arguments are read. A key that is not a string literal drops
                // the trait, while a value that is not a literal becomes empty: Trait("Category",
                // Names.Slow) gives ("Category", "").
                if (name is not ("Trait" or "TraitAttribute"))
                {
                    continue;
                }

                var arguments = attribute.ArgumentList?.Arguments;
                if (arguments is null || arguments.Value.Count < 2)
                {
                    continue;
                }

                var key = GetStringLiteral(arguments.Value[0].Expression);
                var value = GetStringLiteral(arguments.Value[1].Expression);
                if (key is not null)
                {
                    traits.Add(new TestTrait(key, value ?? string.Empty));
                }
            }
        }
    }

    /// <summary>
    /// Only named arguments written as Name = value are considered, and the first one with a
    /// matching name decides; positional arguments are ignored.
    /// </summary>
    private static string? GetNamedStringArgument(AttributeSyntax attribute, string name)
    {
        var arguments = attribute.ArgumentList?.Arguments;
        if (arguments is null)
        {
            return null;
        }

        foreach (var argument in arguments.Value)
        {
            if (argument.NameEquals?.Name.Identifier.ValueText != name)
            {
                continue;
            }

            return GetStringLiteral(argument.Expression);
        }

        return null;
    }

    /// <summary>
    /// ValueText is the unescaped string, so "a\\b" gives a single backslash. Constants, nameof and
    /// interpolated strings are not literals and yield null.
    /// </summary>
    private static string? GetStringLiteral(ExpressionSyntax expression)
        => expression is LiteralExpressionSyntax literal && literal.IsKind(SyntaxKind.StringLiteralExpression)
            ? literal.Token.ValueText
            : null;

    /// <summary>
    /// A qualified name such as Xunit.Fact reduces to its rightmost identifier, so qualified and
    /// unqualified attributes match the same sets.
    /// </summary>
    private static string GetSimpleAttributeName(AttributeSyntax attribute)
        => attribute.Name switch
        {
            QualifiedNameSyntax qualified => qualified.Right.Identifier.ValueText,
            SimpleNameSyntax simple => simple.Identifier.ValueText,
            _ => attribute.Name.ToString()
        };
}
