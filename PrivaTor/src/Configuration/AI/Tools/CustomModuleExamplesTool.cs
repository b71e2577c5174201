using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Weave.AI.Tools;

public class ScriptExample
{
    public string Name { get; set; } = "";
    public string Section { get; set; } = "";
    public string DataModel { get; set; } = "";
    public string Script { get; set; } = "";
}

public class ScriptExampleQuery
{
    public string Search { get; set; } = "";
    public string Section { get; set; } = "";
    public string DataModel { get; set; } = "";
    public int Limit { get; set; } = 3;
}

/// <summary>prs_examples: existing custom modules that match a search, to copy from.</summary>
public static class CustomModuleExamplesTool
{
    /// <summary>
    /// section and dataModel are fixed when the tool is created and sent with every search, so
    /// every call from one tool ranks against the same screen.
    /// </summary>
    public static LlmTool Create(Func<ScriptExampleQuery, IReadOnlyList<ScriptExample>> search, string section, string dataModel) => new()
    {
        Name = "prs_examples",
        Description = "Searches the existing custom module scripts. Modules on the same screen rank first.",
        JsonSchema = LlmTool.Schema("""
            { "type": "object", "properties": { "search": { "type": "string" }, "limit": { "type": "integer" } }, "required": ["search"] }
            """),
        Display = args => ToolArgs.String(args, "search") ?? "",
        Handler = args =>
        {
            var examples = search(new ScriptExampleQuery
            {
                Search = ToolArgs.String(args, "search") ?? "",
                Section = section,
                DataModel = dataModel,
                Limit = ToolArgs.Int(args, "limit") ?? 3,
            });
            // An empty result carries a note that steers the model to the API and schema tools
            // rather than another search.
            return Task.FromResult<object?>(examples.Count > 0
                ? new { examples, note = "" }
                : new { examples, note = "No module matched. Write the script from the API and schema tools instead." });
        },
    };
}
