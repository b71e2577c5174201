using System;
using System.Collections.Generic;
using Weave.AI.Tools;

namespace PrivaTor.Configuration.AI;

/// <summary>
/// Every tool the AI assistants can be given, for the tool test window; the compile tool is one
/// shared instance so the window can reset its per-turn budget.
/// </summary>
internal static class ToolCatalog
{
    public static ScriptCompileTool CompileTool { get; } = new ScriptCompileTool(4);

    public static IReadOnlyList<LlmTool> All(Func<ScriptExampleQuery, IReadOnlyList<ScriptExample>> searchExamples, string section, string dataModel) =>
    [
        EntitySchemaTool.Create(),
        ApiReferenceTool.Create(),
        CustomModuleExamplesTool.Create(searchExamples, section, dataModel),
        CompileTool.Tool,
        ObmeLorQueryTool.Create(),
    ];
}
