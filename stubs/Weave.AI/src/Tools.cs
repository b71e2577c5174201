// Working replacement for Weave.AI (not served): a tool the model may call, described by a JSON
// schema and run by its handler.
using System.Text.Json;

namespace Weave.AI.Tools;

public class LlmTool
{
    public required string Name { get; init; }

    public required string Description { get; init; }

    /// <summary>The JSON schema of the tool's arguments object.</summary>
    public required JsonElement JsonSchema { get; init; }

    public required Func<JsonElement, Task<object?>> Handler { get; init; }

    /// <summary>A short text for the transcript that shows what a call asks for.</summary>
    public Func<JsonElement, string>? Display { get; init; }

    public static JsonElement Schema(string json)
    {
        using var document = JsonDocument.Parse(json);
        return document.RootElement.Clone();
    }
}
