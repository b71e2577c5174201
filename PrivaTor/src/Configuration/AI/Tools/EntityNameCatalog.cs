using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ObmeLor.Core;

namespace Weave.AI.Tools;

/// <summary>The registered entity types by name, and their columns as the model is shown them.</summary>
public static class EntityNameCatalog
{
    public static Type? Resolve(string name) =>
        CoreUtils.Entities.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The entity's own columns, obsolete ones left out.</summary>
    public static IEnumerable<IProperty> Columns(Type type, bool includeNested) =>
        DatabaseSchema.Properties(type).Where(x => !x.IsObsolete && (includeNested || x.Parent == null));

    /// <summary>The names of every entity the model may use, for the system prompt.</summary>
    public static string BuildNameSection() =>
        "## Entities\n\n" + string.Join(", ", CoreUtils.Entities.Where(x => !EntitySchemaTool.IsBlockedEntity(x)).Select(x => x.Name).OrderBy(x => x)) + "\n";

    /// <summary>One "### Name" heading per entity, with at most <paramref name="maxColumns"/> Name:Type pairs.</summary>
    public static string BuildSchemaSection(IEnumerable<Type> types, int maxColumns)
    {
        var sb = new StringBuilder();
        foreach (var type in types)
        {
            sb.AppendLine($"### {type.Name}");
            sb.AppendLine(string.Join(", ", Columns(type, false).Take(maxColumns).Select(x => $"{x.Name}:{x.PropertyType.Name}")));
        }
        return sb.ToString();
    }

    /// <summary>The entity an EntityLink property points at, or null for any other property.</summary>
    public static Type? LinkTarget(Type propertyType)
    {
        for (var type = propertyType; type != null; type = type.BaseType)
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(EntityLink<>))
                return type.GetGenericArguments()[0];
        return null;
    }
}
