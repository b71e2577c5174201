using System.Collections.Generic;
using System.Text;

namespace PrivaTor.Panels.DataEntry.AI.Prompts;

/// <summary>
/// Central registry of all document-type prompt handlers.
/// Add a new type by creating a class derived from <see cref="DocumentTypePrompt"/>
/// and adding it to the Registry list — no other code changes required.
/// </summary>
public static class DocumentTypeRegistry
{
    /// <summary>
    /// Order here is the order the type sections appear in the system prompt.
    /// </summary>
    private static readonly List<DocumentTypePrompt> _types =
    [
        new BillDocumentPrompt(),
        new ReceivalDocumentPrompt(),
    ];

    /// <summary>
    /// Filled once and then reused, so changes to the registered types after the first
    /// BuildSystemPrompt call are not reflected.
    /// </summary>
    private static string? _cachedPrompt;

    public static IReadOnlyList<DocumentTypePrompt> All => _types;

    /// <summary>
    /// Assembles the full system prompt from the framing preamble and all registered
    /// document-type sections. The result is cached after the first call.
    /// </summary>
    public static string BuildSystemPrompt()
    {
        // The check and the later assignment are not locked; concurrent first calls may each build
        // the prompt, but they produce the same text.
        if (_cachedPrompt != null) return _cachedPrompt;

        var sb = new StringBuilder();

        sb.AppendLine("You are a document data extractor. Extract structured data from the document and return ONLY valid JSON — no explanation, no markdown, no code fences.");
        sb.AppendLine();

        foreach (var docType in _types)
        {
            sb.AppendLine($"If the document is a {docType.Description}, return exactly this shape:");
            sb.AppendLine(docType.JsonSchema);
            sb.AppendLine();
        }

        // Gives the model an explicit fallback shape so it does not force an unknown document into
        // a registered schema.
        sb.AppendLine("If the document type cannot be determined, return:");
        sb.AppendLine("{ \"type\": \"Unknown\" }");
        sb.AppendLine();
        sb.AppendLine("Rules:");
        sb.AppendLine("- Return ONLY the JSON object. Absolutely no other text.");
        // These rules apply to every registered schema, so per-type schemas need not repeat them.
        sb.AppendLine("- All dates must be ISO 8601 (yyyy-MM-dd), or null if not found.");
        sb.AppendLine("- All numeric values must be numbers (not strings). Use null if not found.");
        sb.AppendLine("- Extract every line item / order item found in the document.");

        _cachedPrompt = sb.ToString();
        return _cachedPrompt;
    }
}
