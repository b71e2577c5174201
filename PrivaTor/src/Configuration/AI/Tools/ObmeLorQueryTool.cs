using System.Linq;
using System.Threading.Tasks;
using ObmeLor.Clients;
using ObmeLor.Core;

namespace Weave.AI.Tools;

/// <summary>obmelor_query: lists the entities, or reads an entity's rows through the logged-in client.</summary>
public static class ObmeLorQueryTool
{
    public static LlmTool Create() => new()
    {
        Name = "obmelor_query",
        Description = "Reads live data. Set listEntities to true for the entity names, or give an entity and a row limit (default 20, at most 100) to read its rows.",
        JsonSchema = LlmTool.Schema("""
            { "type": "object", "properties": {
                "listEntities": { "type": "boolean" },
                "entity": { "type": "string" },
                "limit": { "type": "integer" } } }
            """),
        Display = args => ToolArgs.Bool(args, "listEntities") ? "list entities" : $"{ToolArgs.String(args, "entity")} x{ToolArgs.Int(args, "limit") ?? 20}",
        Handler = args => Task.Run<object?>(() => Run(args)),
    };

    /// <summary>
    /// The client query is a synchronous call, so Create wraps this in Task.Run to keep it off the
    /// caller's thread.
    /// </summary>
    private static object Run(System.Text.Json.JsonElement args)
    {
        // Blocked entities are left out of this list as well as refused below.
        if (ToolArgs.Bool(args, "listEntities"))
            return new { entities = CoreUtils.Entities.Where(x => !EntitySchemaTool.IsBlockedEntity(x)).Select(x => x.Name).OrderBy(x => x).ToArray() };

        var name = ToolArgs.String(args, "entity") ?? "";
        var type = EntityNameCatalog.Resolve(name);
        if (type == null || EntitySchemaTool.IsBlockedEntity(type))
            return new { error = $"Unknown entity '{name}'. Use listEntities for the names." };
        // A missing limit reads 20 rows, 0 reads 1 and 500 reads 100.
        var limit = System.Math.Clamp(ToolArgs.Int(args, "limit") ?? 20, 1, 100);
        var table = ClientFactory.CreateClient(type).Query(null, ObmeLor.Core.Columns.Create(type, ColumnTypeFlags.Local), null, CoreRange.Database(limit));
        return new { entity = type.Name, rows = table.Rows.Select(x => x.ToDictionary()).ToArray() };
    }
}
