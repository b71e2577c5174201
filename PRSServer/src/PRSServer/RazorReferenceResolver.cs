/*
 * Builds the assembly reference set for compiling Razor templates. It first yields whatever the
 * stock current-assemblies resolver returns, then every DLL in the application base directory
 * except files whose names start with pdfium, gsdll or ikvm-native. Both sequences are produced
 * lazily and are not de-duplicated, so a DLL that is already loaded can appear twice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using RazorEngine.Compilation;
using RazorEngine.Compilation.ReferenceResolver;

namespace PRSServer;

public class RazorReferenceResolver : IReferenceResolver
{
    public IEnumerable<CompilerReference> GetReferences(TypeContext context,
        IEnumerable<CompilerReference> includeAssemblies = null)
    {
        foreach (var reference in new UseCurrentAssembliesReferenceResolver()
                     .GetReferences(context, includeAssemblies))
            yield return reference;

        foreach (var reference in Directory
                     .GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll")
                     .Where(x => !(Path.GetFileName(x).StartsWith("pdfium")
                                   || Path.GetFileName(x).StartsWith("gsdll")
                                   || Path.GetFileName(x).StartsWith("ikvm-native")))
                     .Select(x => CompilerReference.From(x)))
            yield return reference;
    }
}
