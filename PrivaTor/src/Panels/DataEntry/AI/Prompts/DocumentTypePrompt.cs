using System.Text.Json;
using PrivaTor.Panels.DataEntry.AI;

namespace PrivaTor.Panels.DataEntry.AI.Prompts;

/// <summary>
/// Encapsulates one document type's contribution to the extraction system prompt
/// and the deserialization logic for that type's JSON shape.
/// </summary>
public abstract class DocumentTypePrompt
{
    /// <summary>
    /// Shared by every subclass. Case-insensitive names allow the model to vary casing, and numbers
    /// sent as strings such as "12.50" still bind to numeric properties even though the prompt asks
    /// for real numbers.
    /// </summary>
    protected static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive      = true,
        NumberHandling                   = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString,
    };

    /// <summary>The "type" discriminator value in the JSON response (e.g. "Bill").</summary>
    public abstract string TypeName { get; }

    /// <summary>Human-readable label used in the prompt (e.g. "Tax Invoice or Bill").</summary>
    public abstract string Description { get; }

    /// <summary>JSON schema snippet for this document type.</summary>
    public abstract string JsonSchema { get; }

    /// <summary>Deserializes the raw JSON object to the appropriate result subclass.</summary>
    public abstract DocumentExtractionResult? Deserialize(string json);
}
