/*
 * Builds a Roslyn compilation from C# source files and works out, for each method marked Fact or
 * Theory, which source-declared types it may depend on. Create parses every readable file into one
 * compilation, and Update replaces, adds or drops trees for changed files so that compilation can
 * be reused between runs. BuildMap walks each type declaration to record the types each file
 * declares and the type-to-type reference edges. It widens interface edges to their implementers
 * and takes a breadth-first closure per test. The result pairs each test's closure with the
 * file-to-type keys in an ImpactMap.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace TestBench.Core.Impact;

public sealed class ImpactAnalyzer {
    /// <summary>
    /// Preview is the language version used for every tree, in both Create and Update.
    /// </summary>
    private static readonly CSharpParseOptions ParseOptions = new CSharpParseOptions(LanguageVersion.Preview);

    /// <summary>
    /// Keys compare case-insensitively, so two spellings of one path share a slot. The stored tree
    /// must be the exact instance held by _compilation, because the compilation replace and remove
    /// calls look trees up by that instance.
    /// </summary>
    private readonly Dictionary<string, SyntaxTree> _treesByPath;

    /// <summary>
    /// Compilations are immutable, so every Update step reassigns this field with the returned
    /// copy.
    /// </summary>
    private CSharpCompilation _compilation;

    private ImpactAnalyzer(CSharpCompilation compilation, Dictionary<string, SyntaxTree> trees) {
        _compilation = compilation;
        _treesByPath = trees;
    }

    /// <summary>
    /// Returns a new list, so later Update calls do not change a collection already handed out.
    /// </summary>
    public IReadOnlyCollection<string> SourceFiles => _treesByPath.Keys.ToList();

    public static ImpactAnalyzer Create(IEnumerable<string> sourceFiles, IEnumerable<string>? referenceAssemblies = null, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(sourceFiles);
        var trees = new Dictionary<string, SyntaxTree>(StringComparer.OrdinalIgnoreCase);
        // When a path repeats, or differs only in case, the later parse overwrites the earlier
        // one, so the compilation gets one tree per key.
        foreach (var file in sourceFiles) {
            cancellationToken.ThrowIfCancellationRequested();
            var source = ReadOrNull(file);
            if (source is null) continue;
            trees[file] = CSharpSyntaxTree.ParseText(source, ParseOptions, path: file);
        }

        var compilation = CSharpCompilation.Create(
            "TestBench.Impact",
            trees.Values,
            BuildReferences(referenceAssemblies),
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));

        return new ImpactAnalyzer(compilation, trees);
    }

    public void Update(IEnumerable<string> changedFiles, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(changedFiles);
        foreach (var file in changedFiles) {
            cancellationToken.ThrowIfCancellationRequested();

            var source = ReadOrNull(file);
            // A file that can no longer be read counts as deleted. Its tree leaves both the
            // dictionary and the compilation, and a path never seen before is ignored.
            if (source is null) {
                if (_treesByPath.Remove(file, out var removed)) {
                    _compilation = _compilation.RemoveSyntaxTrees(removed);
                }

                continue;
            }

            var updated = CSharpSyntaxTree.ParseText(source, ParseOptions, path: file);
            // The previous tree is needed because ReplaceSyntaxTree swaps that exact instance.
            // Without it the old and new versions would both stay in the compilation.
            if (_treesByPath.TryGetValue(file, out var previous)) {
                _compilation = _compilation.ReplaceSyntaxTree(previous, updated);
            } else {
                _compilation = _compilation.AddSyntaxTrees(updated);
            }

            // This runs after the compilation change so the dictionary keeps pointing at the tree
            // the compilation now holds.
            _treesByPath[file] = updated;
        }
    }

    public ImpactMap BuildMap(CancellationToken cancellationToken = default) {
        // File path to the keys of types declared there. A partial type declared across two files
        // is listed under both.
        var typesByFile = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

        // Edges from a type key to the keys of source types it uses. The edges come from base
        // types, interfaces and member bodies.
        var typeReferences = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        var interfaceImplementations = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        var testsByContainingType = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var testDirectReferences = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

        foreach (var tree in _compilation.SyntaxTrees) {
            cancellationToken.ThrowIfCancellationRequested();

            var model = _compilation.GetSemanticModel(tree);
            var root = tree.GetRoot(cancellationToken);
            var filePath = ImpactMap.Normalize(tree.FilePath);

            // Nested type declarations are found here as their own entries. Their bodies are also
            // scanned as members of the enclosing type, so the outer type gets their references
            // too.
            foreach (var declaration in root.DescendantNodes().OfType<TypeDeclarationSyntax>()) {
                if (model.GetDeclaredSymbol(declaration, cancellationToken) is not { } declaredType) continue;

                var typeKey = TypeKey(declaredType);
                Add(typesByFile, filePath, typeKey);
                RecordInterfaces(interfaceImplementations, declaredType, typeKey);

                // Base types and interfaces become edges, so a test that reaches a derived class
                // also reaches its source-declared ancestors.
                foreach (var baseType in EnumerateBaseTypes(declaredType)) {
                    Add(typeReferences, typeKey, TypeKey(baseType));
                }

                foreach (var member in declaration.Members) {
                    CollectMemberReferences(
                        model,
                        member,
                        typeKey,
                        typeReferences,
                        testsByContainingType,
                        testDirectReferences,
                        declaredType,
                        cancellationToken);
                }
            }
        }

        // Calls routed through an interface can only be tracked via its
        // concrete implementations.
        ExpandInterfacesToImplementations(typeReferences, interfaceImplementations);

        var testDependencies = new Dictionary<string, IReadOnlyCollection<string>>(StringComparer.Ordinal);
        // Each test's seeds are its containing type plus the types its own body names. Any helper
        // or fixture used by the class therefore counts for every test in it.
        foreach (var (containingType, tests) in testsByContainingType) {
            foreach (var test in tests) {
                var seeds = new HashSet<string>(StringComparer.Ordinal) { containingType };
                if (testDirectReferences.TryGetValue(test, out var directReferences)) {
                    foreach (var type in directReferences) {
                        seeds.Add(type);
                    }
                }

                testDependencies[test] = TransitiveClosure(seeds, typeReferences);
            }
        }

        // The file map is copied into read-only views. Its inner sets are the same instances used
        // above.
        return new ImpactMap(testDependencies, typesByFile.ToDictionary(pair => pair.Key, pair => (IReadOnlyCollection<string>)pair.Value, StringComparer.Ordinal));
    }

    private void CollectMemberReferences(
        SemanticModel model,
        MemberDeclarationSyntax member,
        string containingTypeKey,
        Dictionary<string, HashSet<string>> typeReferences,
        Dictionary<string, List<string>> testsByContainingType,
        Dictionary<string, HashSet<string>> testDirectReferences,
        INamedTypeSymbol declaredType,
        CancellationToken cancellationToken) {
        // Stays null for non-test members, so their references are added only to the type graph.
        string? testKey = null;
        if (member is MethodDeclarationSyntax method && IsTestMethod(method)) {
            // The key is the type key plus the method name, with no parameters. For example, Fact
            // Works in A.Tests gives "A.Tests.Works".
            testKey = containingTypeKey + "." + method.Identifier.ValueText;

            if (!testsByContainingType.TryGetValue(containingTypeKey, out var tests)) {
                tests = [];
                testsByContainingType[containingTypeKey] = tests;
            }

            tests.Add(testKey);
        }

        foreach (var node in member.DescendantNodesAndSelf()) {
            cancellationToken.ThrowIfCancellationRequested();

            if (ResolveReferencedType(model, node, cancellationToken) is not { } referenced) continue;
            // A type using its own members would only add a self edge, which the closure does not
            // need.
            if (SymbolEqualityComparer.Default.Equals(referenced, declaredType)) continue;

            // Only user types can be affected by a source edit; framework and
            // NuGet symbols have no declaring syntax.
            if (referenced.DeclaringSyntaxReferences.Length == 0) continue;

            var referencedKey = TypeKey(referenced);
            Add(typeReferences, containingTypeKey, referencedKey);
            if (testKey is not null) {
                Add(testDirectReferences, testKey, referencedKey);
            }
        }
    }

    private static INamedTypeSymbol? ResolveReferencedType(SemanticModel model, SyntaxNode node, CancellationToken cancellationToken) {
        // Only names, member accesses, creations and invocations are bound. Keywords such as int
        // are PredefinedTypeSyntax and never get this far.
        if (node is not (IdentifierNameSyntax or GenericNameSyntax or MemberAccessExpressionSyntax or ObjectCreationExpressionSyntax or InvocationExpressionSyntax)) {
            return null;
        }

        var info = model.GetSymbolInfo(node, cancellationToken);
        // When binding is ambiguous or fails, the first candidate is still used, so code that
        // doesn't fully compile yields edges.
        var symbol = info.Symbol ?? info.CandidateSymbols.FirstOrDefault();

        // A member maps to the type that declares it. For Foo.Bar(), both the Foo name and the Bar
        // access resolve to Foo's symbol.
        return symbol switch {
            INamedTypeSymbol namedType => namedType,
            IMethodSymbol method => method.ContainingType,
            IPropertySymbol property => property.ContainingType,
            IFieldSymbol field => field.ContainingType,
            IEventSymbol evt => evt.ContainingType,
            _ => null,
        };
    }

    private static void ExpandInterfacesToImplementations(
        Dictionary<string, HashSet<string>> typeReferences,
        Dictionary<string, HashSet<string>> implementationsByInterface) {
        // Only the value sets change while the dictionary is being walked. Implementers are
        // gathered into a list first because the set being read cannot change during its own loop.
        // This runs once, so a type gets the implementers of interfaces it names directly, before
        // any closure is taken.
        foreach (var (typeKey, references) in typeReferences) {
            var expanded = new List<string>();
            foreach (var reference in references) {
                if (!implementationsByInterface.TryGetValue(reference, out var implementations)) continue;

                expanded.AddRange(implementations);
            }

            foreach (var implementation in expanded) {
                references.Add(implementation);
            }
        }
    }

    private static void RecordInterfaces(Dictionary<string, HashSet<string>> implementationsByInterface, INamedTypeSymbol type, string typeKey) {
        // AllInterfaces also holds inherited interfaces. A class implementing IDerived : IBase is
        // recorded as an implementer of both, as long as each interface is declared in source.
        foreach (var interfaceType in type.AllInterfaces) {
            if (interfaceType.DeclaringSyntaxReferences.Length == 0) continue;

            Add(implementationsByInterface, TypeKey(interfaceType), typeKey);
        }
    }

    private static IEnumerable<INamedTypeSymbol> EnumerateBaseTypes(INamedTypeSymbol type) {
        // The walk goes on past framework bases and yields only the source-declared ones along the
        // chain.
        for (var baseType = type.BaseType; baseType is not null; baseType = baseType.BaseType) {
            if (baseType.DeclaringSyntaxReferences.Length > 0) {
                yield return baseType;
            }
        }

        foreach (var interfaceType in type.AllInterfaces) {
            if (interfaceType.DeclaringSyntaxReferences.Length > 0) {
                yield return interfaceType;
            }
        }
    }

    /// <summary>
    /// Breadth-first closure over the type graph. The resulting set also includes
    /// the seed types themselves, so fixtures and helpers directly used by a test
    /// are part of its impact set.
    /// </summary>
    private static IReadOnlyCollection<string> TransitiveClosure(HashSet<string> seeds, Dictionary<string, HashSet<string>> graph) {
        var visited = new HashSet<string>(seeds, StringComparer.Ordinal);
        var queue = new Queue<string>(seeds);

        // Example: with edges A to B, B to C and C to A, and seed A, the result is {A, B, C}. The
        // visited set stops the cycle from looping.
        while (queue.Count > 0) {
            var current = queue.Dequeue();

            if (graph.TryGetValue(current, out var neighbors)) {
                foreach (var neighbor in neighbors) {
                    if (visited.Add(neighbor)) {
                        queue.Enqueue(neighbor);
                    }
                }
            }
        }

        return visited;
    }

    private static bool IsTestMethod(MethodDeclarationSyntax method) {
        foreach (var attributeList in method.AttributeLists) {
            foreach (var attribute in attributeList.Attributes) {
                // Only the last name segment counts, so Xunit.Fact and Fact both match. The check
                // is purely syntactic, and any attribute with one of these names marks a test.
                var name = attribute.Name switch {
                    QualifiedNameSyntax qualified => qualified.Right.Identifier.ValueText,
                    SimpleNameSyntax simple => simple.Identifier.ValueText,
                    _ => attribute.Name.ToString(),
                };

                if (name is "Fact" or "FactAttribute" or "Theory" or "TheoryAttribute") {
                    return true;
                }
            }
        }

        return false;
    }

    private static string TypeKey(INamedTypeSymbol type) {
        var nested = new List<string>();
        // Containing types are prepended so the outermost comes first. Outer.Inner in namespace
        // A.B gives "A.B.Outer+Inner". Type parameters are not part of the key.
        for (var current = type; current is not null; current = current.ContainingType) {
            nested.Insert(0, current.Name);
        }

        var @namespace = type.ContainingNamespace is { IsGlobalNamespace: false } containingNamespace
            ? containingNamespace.ToDisplayString()
            : string.Empty;

        var name = string.Join("+", nested);
        // A type in the global namespace keys on its name alone, with no leading dot.
        return @namespace.Length == 0 ? name : @namespace + "." + name;
    }

    private static void Add(Dictionary<string, HashSet<string>> map, string key, string value) {
        if (!map.TryGetValue(key, out var set)) {
            set = new HashSet<string>(StringComparer.Ordinal);
            map[key] = set;
        }

        set.Add(value);
    }

    private static string? ReadOrNull(string path) {
        try {
            // A missing file, an IOException and a denied read all yield null. Create skips such
            // files and Update removes them.
            return File.Exists(path) ? File.ReadAllText(path) : null;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            return null;
        }
    }

    private static IEnumerable<MetadataReference> BuildReferences(IEnumerable<string>? referenceAssemblies) {
        // Keyed by assembly file name without extension, so a caller's reference replaces a
        // runtime assembly of the same name.
        var paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // The trusted platform assemblies cover the entire shared runtime, so
        // symbols from the framework resolve without shipping BCL assemblies.
        if (AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") is string trusted) {
            foreach (var path in trusted.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)) {
                paths[Path.GetFileNameWithoutExtension(path)] = path;
            }
        }

        if (referenceAssemblies is not null) {
            foreach (var path in referenceAssemblies) {
                // Paths that do not exist are dropped without error.
                if (File.Exists(path)) {
                    paths[Path.GetFileNameWithoutExtension(path)] = path;
                }
            }
        }

        var references = new List<MetadataReference>(paths.Count);
        foreach (var path in paths.Values) {
            try {
                // One unreadable assembly only drops that reference, and the rest still load.
                references.Add(MetadataReference.CreateFromFile(path));
            } catch (Exception) {
                // Skip assemblies that are locked or are not valid metadata.
            }
        }

        return references;
    }
}
