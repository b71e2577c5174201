using System;
using System.Linq;
using System.Threading.Tasks;
using ObmeLor.Core;

namespace Weave.AI.Tools;

/// <summary>prs_schema: an entity's columns, the entities it links to, or the entities linking to it.</summary>
public static class EntitySchemaTool
{
    /// <summary>Entities holding a password are never described to the model.</summary>
    public static bool IsBlockedEntity(Type type) =>
        DatabaseSchema.Properties(type).Any(x => x.Editor is PasswordEditor);

    public static LlmTool Create() => new()
    {
        Name = "prs_schema",
        Description = "Describes the PRS database entities. mode \"describe\" lists an entity's columns as Name:Type (obsolete ones under \"deprecated\"); \"links\" lists the entities it links to; \"referencing\" lists the entities that link to it.",
        JsonSchema = LlmTool.Schema("""
            { "type": "object", "properties": {
                "mode": { "type": "string", "enum": ["describe", "links", "referencing"] },
                "entity": { "type": "string" },
                "includeNested": { "type": "boolean" } },
              "required": ["mode", "entity"] }
            """),
        Display = args => $"{ToolArgs.String(args, "mode")} {ToolArgs.String(args, "entity")}",
        Handler = args => Task.FromResult<object?>(Run(args)),
    };

    private static object Run(System.Text.Json.JsonElement args)
    {
        var mode = ToolArgs.String(args, "mode");
        var name = ToolArgs.String(args, "entity") ?? "";
        // The mode is checked before the entity is resolved, so a bad mode is reported even when
        // the entity name is also wrong.
        if (mode is not ("describe" or "links" or "referencing"))
            return new { error = $"Unknown mode '{mode}'. Use describe, links or referencing." };

        var type = EntityNameCatalog.Resolve(name);
        // A blocked entity gets the same "unknown" reply as a missing one, so the reply does not
        // show that it exists.
        if (type == null || IsBlockedEntity(type))
        {
            // Suggestions match by prefix either way: "Employees" suggests "Employee" and "Emp"
            // suggests it too. Blocked entities are never suggested, and at most five are shown.
            var near = CoreUtils.Entities.Where(x => !IsBlockedEntity(x)).Select(x => x.Name)
                .Where(x => name.StartsWith(x, StringComparison.OrdinalIgnoreCase) || x.StartsWith(name, StringComparison.OrdinalIgnoreCase))
                .Take(5).ToArray();
            return new { error = $"Unknown entity '{name}'. Entity names are singular." + (near.Length > 0 ? $" Did you mean {string.Join(", ", near)}?" : "") };
        }

        switch (mode)
        {
            case "describe":
                // Without includeNested, only top-level properties (those with no Parent) are
                // listed.
                var properties = DatabaseSchema.Properties(type).Where(x => ToolArgs.Bool(args, "includeNested") || x.Parent == null).ToList();
                return new
                {
                    entity = type.Name,
                    columns = properties.Where(x => !x.IsObsolete).Select(x => $"{x.Name}:{x.PropertyType.Name}").ToArray(),
                    deprecated = properties.Where(x => x.IsObsolete).Select(x => x.Name).ToArray(),
                };
            case "links":
                return new
                {
                    entity = type.Name,
                    links = EntityNameCatalog.Columns(type, false)
                        .Select(x => (x.Name, Target: EntityNameCatalog.LinkTarget(x.PropertyType)))
                        .Where(x => x.Target != null).Select(x => $"{x.Name}:{x.Target!.Name}").ToArray(),
                };
            default:
                return new
                {
                    entity = type.Name,
                    referencedBy = CoreUtils.Entities.Where(x => !IsBlockedEntity(x) && EntityNameCatalog.Columns(x, false)
                        .Any(p => EntityNameCatalog.LinkTarget(p.PropertyType) == type)).Select(x => x.Name).OrderBy(x => x).ToArray(),
                };
        }
    }
}
