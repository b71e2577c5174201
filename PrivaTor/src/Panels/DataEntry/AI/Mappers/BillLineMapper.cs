/*
 * Pairs each supplier invoice line with a purchase order item by sending both lists, serialized as
 * JSON, to a language model along with matching rules, then reading back a JSON mapping. The
 * constructor stores the two lists. MapAsync builds the user message from SerializeLines and
 * SerializePOItems, calls the client, and hands the reply to ParseResponse. CreateUnmatched
 * supplies the default result, one empty entry per line index. That default is returned when
 * either list is empty, when the reply is null, or when parsing fails, so each of these paths
 * yields one entry per bill line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ObmeLor.Core;

namespace PrivaTor.Panels.DataEntry.AI.Mappers;

/// <summary>
/// Maps bill invoice lines to purchase order items.
/// </summary>
public sealed class BillLineMapper
{
    /// <summary>
    /// The constructor keeps the caller's list references rather than copies, so any change the
    /// caller makes before MapAsync runs shows up in both the prompt and the line count.
    /// </summary>
    private readonly List<BillLineResult> _lines;
    private readonly List<PoItemSummary>  _poItems;

    public BillLineMapper(List<BillLineResult> lines, List<PoItemSummary> poItems)
    {
        _lines   = lines;
        _poItems = poItems;
    }

    /// <summary>
    /// Calls the AI and returns a <see cref="MappedLine"/> per bill line.
    /// Falls back to all-unmatched entries on any failure.
    /// </summary>
    public async Task<List<MappedLine>> MapAsync(System.Threading.CancellationToken ct = default)
    {
        // This is built before any check so that every early exit can return it; entry i carries
        // LineIndex i, matching the bill line's position.
        var unmatched = CreateUnmatched(_lines.Count);
        // With no lines or no PO items there is nothing to pair, so the model is not called at
        // all.
        if (_lines.Count == 0 || _poItems.Count == 0) return unmatched;

        var client = LlmDocumentExtractor.Create();
        var raw    = await client.CallAsync(
            systemPrompt: "You are a bill line matching assistant. Match each invoice line to the best purchase order item using product code, product name/description, unit size, and quantity. Return ONLY valid JSON with no explanation or code fences.",
            userMessage:  BuildUserMessage(),
            ct:           ct);

        // A null reply and a null from ParseResponse both fall back to the all-unmatched list, so
        // the caller never receives null from this path.
        return raw is not null ? ParseResponse(raw, _lines.Count) ?? unmatched : unmatched;
    }

    // ── Private helpers ────────────────────────────────────────────────────

    private string BuildUserMessage() =>
        $"Invoice lines:\n{SerializeLines()}\n\n" +
        $"Purchase order items:\n{SerializePOItems()}\n\n" +
        """
        Rules:

        ── Product code matching ──────────────────────────────────────────────────────
        - If a bill item has a productCode containing a dash (e.g. "EC2542-5.8"), the part
          before the first dash is the base code ("EC2542"). Match against PO items whose
          productCode equals this base code (exact, case-insensitive).
        - A product code match is a strong signal; combine with description similarity for
          the final decision.

        ── Dimension-size matching ────────────────────────────────────────────────────
        - Some PO item descriptions embed cross-section dimensions followed by a length, e.g.
            "Bended Pressing 175mm x 220mm x 10mm x 15mm @ 2m"
          Step 1 — calculate size: sum every numeric value that is followed by "mm", convert to metres.
            175 + 220 + 10 + 15 = 420 mm → 0.4200 m
          Step 2 — extract length: the value after "@" in the PO description.
            @ 2m → length = 2.0000 m
        - Some bill items use the pattern "@ A x B" where A is the length and B is the size.
          Example: "Pressing Standard @ 2.0000 x 0.4200" → length = 2.0000 m, size = 0.4200 m
        - Match when BOTH values align (within ±0.001 m):
            bill length (A) ≈ PO length  AND  bill size (B) ≈ PO calculated size
          Example: "Pressing Standard @ 2.0000 x 0.4200" matches "Bended Pressing 175mm x 220mm x 10mm x 15mm @ 2m"
            because 2.0000 ≈ 2m (length) and 0.4200 ≈ (175+220+10+15)/1000 (size).
        - Also use description similarity ("Pressing" ≈ "Pressing") as a supporting signal.

        ── General matching ───────────────────────────────────────────────────────────
        - Match by productName or description similarity (approximate OK: abbreviations,
          synonyms, partial words count as a match).
        - IMPORTANT — duplicate PO items: the PO item list may contain multiple items with
          the same description but different quantities. When duplicates exist you MUST select
          the PO item whose quantity equals the invoice line quantity exactly.
          If no duplicate has an exact quantity match, set notFound = false,
          quantityMatches = false, and set itemId to the PO item whose quantity is closest
          to the invoice quantity (so the caller can highlight it for the user to review).
        - quantityMatches = true ONLY when the invoice quantity equals the matched PO item
          quantity exactly.
        - notFound = true ONLY when no suitable PO item match exists at all for that bill
          line; in that case set itemId to null.
        - Prefer PO items whose alreadyBilled = false over ones where alreadyBilled = true
          when both are available for the same match.
        - alreadyBilled = true when the best-matching PO item has alreadyBilled: true in
          the provided PO item list; false otherwise.
        - Each PO item can only be matched to ONE invoice line (first-come first-served by
          line index).

        Return ONLY this JSON (no code fences, no extra text):
        {
          "mappings": [
            {
              "lineIndex": <0-based index>,
              "itemId": "<guid string or null>",
              "quantityMatches": <true or false>,
              "notFound": <true or false>,
              "alreadyBilled": <true or false>
            }
          ]
        }
        """;

    /// <summary>
    /// The index field is the line's 0-based position in _lines. The model must echo it back as
    /// lineIndex, and ParseResponse uses it to place each mapping in the result.
    /// </summary>
    private string SerializeLines() =>
        JsonSerializer.Serialize(_lines.Select((l, i) => new
        {
            index       = i,
            description = l.Description,
            productCode = l.ProductCode,
            quantity    = l.Quantity,
            tax         = l.Tax,
            total       = l.Total,
        }));

    /// <summary>
    /// Ids are sent as strings so the model can copy one into itemId, which Guid.TryParse reads
    /// back. A ReceivedDate equal to DateTime.MinValue is treated as no date and sent as null;
    /// other dates are sent as yyyy-MM-dd.
    /// </summary>
    private string SerializePOItems() =>
        JsonSerializer.Serialize(_poItems.Select(p => new
        {
            id             = p.Id.ToString(),
            description    = p.Description,
            productCode    = p.ProductCode,
            productName    = p.ProductName,
            unitSize       = p.UnitSize,
            qty            = p.Qty,
            date           = p.ReceivedDate == DateTime.MinValue ? (string?)null : p.ReceivedDate.ToString("yyyy-MM-dd"),
            alreadyBilled  = p.AlreadyBilled,
        }));

    internal static List<MappedLine> ParseResponse(string raw, int count)
    {
        try
        {
            var cleaned = StripCodeFences(raw);
            var parsed  = JsonSerializer.Deserialize<MappingResponse>(cleaned, JsonOptions);
            if (parsed?.Mappings == null) return null;

            var result = CreateUnmatched(count);
            foreach (var m in parsed.Mappings)
            {
                // Indexes outside the bill are dropped; with count 3, lineIndex -1 or 3 is
                // skipped, while 0, 1 and 2 are kept.
                if (m.LineIndex < 0 || m.LineIndex >= count) continue;
                result[m.LineIndex] = new MappedLine
                {
                    LineIndex       = m.LineIndex,
                    PoItemId        = Guid.TryParse(m.ItemId, out var id) ? id : (Guid?)null,
                    QuantityMatches = m.QuantityMatches,
                    NotInPO         = m.NotFound,
                    AlreadyBilled   = m.AlreadyBilled,
                };
            }
            return result;
        }
        catch (Exception ex)
        {
            // The full raw reply is logged so that a malformed model answer can be inspected
            // later.
            Logger.Send(LogType.Error, "", $"BillLineMapper.ParseResponse failed: {ex.Message}\nRaw: {raw}");
            return null;
        }
    }

    /// <summary>
    /// Each entry sets only LineIndex and leaves every other field at its default; a count of 0
    /// gives an empty list.
    /// </summary>
    internal static List<MappedLine> CreateUnmatched(int count) =>
        Enumerable.Range(0, count)
            .Select(i => new MappedLine { LineIndex = i })
            .ToList();

    /// <summary>
    /// Only text that starts with a fence once trimmed is changed. The regex removes each fence
    /// together with an optional language tag and newline, and any leftover fences are then
    /// removed. For example, "```json\n{...}\n```" becomes "{...}".
    /// </summary>
    private static string StripCodeFences(string s)
    {
        s = s.Trim();
        if (!s.StartsWith("```")) return s;
        s = Regex.Replace(s, @"```[a-zA-Z]*\r?\n?", string.Empty);
        return s.Replace("```", string.Empty).Trim();
    }

    // ── JSON response shapes ───────────────────────────────────────────────

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Property names are matched case-insensitively through JsonOptions. Missing booleans
    /// deserialize as false and a missing lineIndex as 0.
    /// </summary>
    private record MappingResponse(
        [property: JsonPropertyName("mappings")] List<MappingEntry> Mappings);
    private record MappingEntry(
        [property: JsonPropertyName("lineIndex")]     int LineIndex,
        [property: JsonPropertyName("itemId")]        string ItemId,
        [property: JsonPropertyName("quantityMatches")] bool QuantityMatches,
        [property: JsonPropertyName("notFound")]      bool NotFound,
        [property: JsonPropertyName("alreadyBilled")] bool AlreadyBilled);
}
