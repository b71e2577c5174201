// Stand-in for RoslynPad.Roslyn's RoslynHostReferences (package not served here): an immutable set
// of namespace imports and metadata references that a script host hands to Roslyn.
using System.Collections.Immutable;
using System.Reflection;
using Microsoft.CodeAnalysis;

namespace RoslynPad.Roslyn;

public class RoslynHostReferences
{
    private static readonly RoslynHostReferences Empty = new(ImmutableArray<string>.Empty, ImmutableDictionary<string, Func<DocumentationProvider?, MetadataReference>>.Empty);

    /// <summary>
    /// The namespaces every script sees without a using directive.
    /// </summary>
    public static RoslynHostReferences NamespaceDefault { get; } = Empty.With(imports:
    [
        "System",
        "System.Collections",
        "System.Collections.Generic",
        "System.IO",
        "System.Linq",
        "System.Text",
        "System.Threading",
        "System.Threading.Tasks"
    ]);

    // References are keyed by file path (or display name for in-memory ones) so that the same
    // assembly reached twice is referenced once; the value makes the reference with a
    // documentation provider chosen at GetReferences.
    private readonly ImmutableDictionary<string, Func<DocumentationProvider?, MetadataReference>> _references;

    private RoslynHostReferences(ImmutableArray<string> imports, ImmutableDictionary<string, Func<DocumentationProvider?, MetadataReference>> references)
    {
        Imports = imports;
        _references = references;
    }

    public ImmutableArray<string> Imports { get; }

    /// <summary>
    /// Returns a copy with the given references and imports added. An assembly with no file (one
    /// emitted in memory) cannot be referenced and is skipped; each type adds its namespace to the
    /// imports and its assembly to the references.
    /// </summary>
    public RoslynHostReferences With(IEnumerable<MetadataReference>? references = null, IEnumerable<string>? imports = null,
        IEnumerable<Assembly>? assemblyReferences = null, IEnumerable<string>? assemblyPathReferences = null,
        IEnumerable<Type>? typeNamespaceImports = null)
    {
        var types = typeNamespaceImports?.ToList() ?? [];
        var result = _references.ToBuilder();
        foreach (var reference in references ?? [])
            result[reference.Display ?? reference.GetHashCode().ToString()] = _ => reference;
        foreach (var path in (assemblyPathReferences ?? [])
                     .Concat((assemblyReferences ?? []).Concat(types.Select(x => x.Assembly))
                         .Where(x => !x.IsDynamic && !string.IsNullOrEmpty(x.Location))
                         .Select(x => x.Location)))
            result[Path.GetFullPath(path)] = documentation => MetadataReference.CreateFromFile(path, documentation: documentation);

        var newImports = Imports.Concat(imports ?? [])
            .Concat(types.Select(x => x.Namespace).OfType<string>())
            .Distinct().ToImmutableArray();
        return new RoslynHostReferences(newImports, result.ToImmutable());
    }

    /// <summary>
    /// Makes the metadata references, asking the factory (when one is given) for the
    /// documentation provider of each file.
    /// </summary>
    public ImmutableArray<MetadataReference> GetReferences(Func<string, DocumentationProvider>? documentationProviderFactory = null) =>
        _references.Select(x => x.Value(documentationProviderFactory?.Invoke(x.Key))).ToImmutableArray();
}
