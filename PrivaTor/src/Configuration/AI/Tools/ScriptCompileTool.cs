using System.Linq;
using System.Threading.Tasks;
using ObmeLor.Scripting;

namespace Weave.AI.Tools;

/// <summary>
/// script_compile: compiles a module script and returns its errors. Each turn of a conversation
/// may compile at most the given number of times.
/// </summary>
public class ScriptCompileTool
{
    private readonly int _maxCompilesPerTurn;
    private int _compiles;

    public ScriptCompileTool(int maxCompilesPerTurn)
    {
        _maxCompilesPerTurn = maxCompilesPerTurn;
        Tool = new LlmTool
        {
            Name = "script_compile",
            Description = $"Compiles a custom module script and returns success and any compiler errors. At most {maxCompilesPerTurn} compiles per turn.",
            JsonSchema = LlmTool.Schema("""
                { "type": "object", "properties": { "code": { "type": "string" } }, "required": ["code"] }
                """),
            Display = args => $"{(ToolArgs.String(args, "code") ?? "").Split('\n').Length} lines",
            Handler = args => Task.Run<object?>(() => Compile(ToolArgs.String(args, "code") ?? "")),
        };
    }

    public LlmTool Tool { get; }

    /// <summary>Starts a new turn with the full compile budget.</summary>
    public void BeginTurn() => _compiles = 0;

    private object Compile(string code)
    {
        if (_compiles >= _maxCompilesPerTurn)
            return new { success = false, errors = new[] { $"The compile budget of {_maxCompilesPerTurn} for this turn is used up." } };
        _compiles++;
        var document = new ScriptDocument(code);
        var success = document.Compile();
        return new
        {
            success,
            errors = document.Diagnostics.Where(x => x.Severity == Microsoft.CodeAnalysis.DiagnosticSeverity.Error).Select(x => x.Contents).ToArray(),
        };
    }
}
