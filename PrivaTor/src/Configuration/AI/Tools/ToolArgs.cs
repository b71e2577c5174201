using System.Text.Json;

namespace Weave.AI.Tools;

/// <summary>Reads a tool call's arguments; a missing or mistyped argument reads as absent.</summary>
internal static class ToolArgs
{
    public static string? String(JsonElement args, string name) =>
        args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;

    /// <summary>
    /// A fractional or out-of-range number, such as 2.5 or 3000000000, reads as null.
    /// </summary>
    public static int? Int(JsonElement args, string name) =>
        args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out var value) && value.TryGetInt32(out var number)
            ? number : null;

    /// <summary>
    /// Only a JSON true reads as true; the string "true" or the number 1 reads as false.
    /// </summary>
    public static bool Bool(JsonElement args, string name) =>
        args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
}
