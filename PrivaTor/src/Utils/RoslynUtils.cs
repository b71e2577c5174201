/*
 * Prints to the console the name, assembly version and informational version of the assemblies
 * that contain the code editor and the host types. Distinct prints an assembly only once if both
 * types live in it. A missing informational version prints as blank.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using RoslynPad.Editor;
using RoslynPad.Roslyn;
using System.Linq;
using System.Reflection;
using System;

namespace PrivaTor.Utils;

public static class RoslynUtils
{
    public static void DumpRoslynPadVersions()
    {
        foreach (var assembly in new[]
                          {
                              typeof(RoslynCodeEditor).Assembly,
                              typeof(RoslynPad.Roslyn.RoslynHost).Assembly
                          }.Distinct())
        {
            var name = assembly.GetName();
            var info = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                       ?.InformationalVersion;

            Console.WriteLine($"{name.Name}  AssemblyVersion={name.Version}  InformationalVersion={info}");
        }
    }
}
