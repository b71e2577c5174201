// Stand-in for RoslynPad.Roslyn's RoslynHost (package not served here): holds the default imports
// that scripts compile with. The editor services the real host composes for
// RoslynPad's WPF editor are not part of this stand-in.
using System.Collections.Immutable;
using System.Reflection;

namespace RoslynPad.Roslyn;

public class RoslynHost
{
    public RoslynHost(IEnumerable<Assembly>? additionalAssemblies = null, RoslynHostReferences? references = null)
    {
        DefaultImports = (references ?? RoslynHostReferences.NamespaceDefault).Imports;
    }

    public ImmutableArray<string> DefaultImports { get; }
}
