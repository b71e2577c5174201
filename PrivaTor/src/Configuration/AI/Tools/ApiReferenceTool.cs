using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Weave.AI.Tools;

/// <summary>prs_api: finds the program's public helper types and lists a type's public members.</summary>
public static class ApiReferenceTool
{
    /// <summary>
    /// Types come from loaded assemblies whose name starts with "ObmeLor" and that are not dynamic,
    /// or whose name is exactly "PrivaTor" or "PRS.Shared". An assembly whose exported types cannot
    /// be read contributes none.
    /// </summary>
    private static Type[] Types() =>
        AppDomain.CurrentDomain.GetAssemblies()
            .Where(x => !x.IsDynamic && (x.GetName().Name ?? "").StartsWith("ObmeLor") || x.GetName().Name is "PrivaTor" or "PRS.Shared")
            .SelectMany(x => { try { return x.GetExportedTypes(); } catch { return Array.Empty<Type>(); } })
            .ToArray();

    /// <summary>"Client&lt;T&gt;" and "Client`1" both name the generic type.</summary>
    private static string Display(Type type) =>
        type.IsGenericTypeDefinition
            ? $"{type.Name[..type.Name.IndexOf('`')]}<{string.Join(",", type.GetGenericArguments().Select(x => x.Name))}>"
            : type.Name;

    public static LlmTool Create() => new()
    {
        Name = "prs_api",
        Description = "Looks up the program's API. mode \"search\" finds public types whose name contains the search text; \"describe\" lists a type's public methods and properties.",
        JsonSchema = LlmTool.Schema("""
            { "type": "object", "properties": {
                "mode": { "type": "string", "enum": ["search", "describe"] },
                "search": { "type": "string" },
                "type": { "type": "string" } },
              "required": ["mode"] }
            """),
        Display = args => ToolArgs.String(args, "search") ?? ToolArgs.String(args, "type") ?? "",
        Handler = args => Task.FromResult<object?>(Run(args)),
    };

    private static object Run(System.Text.Json.JsonElement args)
    {
        var types = Types();
        // Any mode other than "search", including a missing one, is handled as "describe".
        if (ToolArgs.String(args, "mode") == "search")
        {
            var search = ToolArgs.String(args, "search") ?? "";
            return new
            {
                types = types.Where(x => x.Name.Contains(search, StringComparison.OrdinalIgnoreCase))
                    .Select(x => $"{x.Namespace}.{Display(x)}").Distinct().OrderBy(x => x).Take(50).ToArray()
            };
        }

        var name = ToolArgs.String(args, "type") ?? "";
        // The first match wins when two namespaces hold a type with the same name.
        var type = types.FirstOrDefault(x => string.Equals(Display(x), name, StringComparison.OrdinalIgnoreCase) || x.Name == name);
        if (type == null)
            return new { error = $"Unknown type '{name}'. Use mode \"search\" to find it." };
        // DeclaredOnly leaves out inherited members, so base-class members need a describe call on
        // the base type.
        const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
        return new
        {
            type = $"{type.Namespace}.{Display(type)}",
            properties = type.GetProperties(flags).Select(x => $"{x.PropertyType.Name} {x.Name}").ToArray(),
            methods = type.GetMethods(flags).Where(x => !x.IsSpecialName)
                .Select(x => $"{x.ReturnType.Name} {x.Name}({string.Join(", ", x.GetParameters().Select(p => $"{p.ParameterType.Name} {p.Name}"))})")
                .Distinct().ToArray(),
        };
    }
}
