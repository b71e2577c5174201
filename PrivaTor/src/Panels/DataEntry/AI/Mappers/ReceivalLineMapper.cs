using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ObmeLor.Core;

namespace PrivaTor.Panels.DataEntry.AI.Mappers;

/// <summary>
/// Maps the items of a delivery note or packing slip to the items of its purchase order, as
/// <see cref="BillLineMapper"/> does for bill lines.
/// </summary>
public sealed class ReceivalLineMapper
{
    private readonly List<ReceivalItemResult> _items;
    private readonly List<PoItemSummary> _poItems;

    public ReceivalLineMapper(List<ReceivalItemResult> items, List<PoItemSummary> poItems)
    {
        _items = items;
        _poItems = poItems;
    }

    /// <summary>
    /// One <see cref="MappedLine"/> per delivery item; all unmatched when the model gives no
    /// usable answer.
    /// </summary>
    public async Task<List<MappedLine>> MapAsync(System.Threading.CancellationToken ct = default)
    {
        var unmatched = BillLineMapper.CreateUnmatched(_items.Count);
        if (_items.Count == 0 || _poItems.Count == 0) return unmatched;

        var raw = await LlmDocumentExtractor.Create().CallAsync(
            systemPrompt: "You are a delivery matching assistant. Match each delivery note item to the best purchase order item using product code, supplier code, description and quantity. Return ONLY valid JSON with no explanation or code fences.",
            userMessage: BuildUserMessage(),
            ct: ct);

        return raw is not null ? BillLineMapper.ParseResponse(raw, _items.Count) ?? unmatched : unmatched;
    }

    private string BuildUserMessage() =>
        $"Delivery items:\n{JsonSerializer.Serialize(_items.Select((l, i) => new { index = i, description = l.Description, productCode = l.ProductCode, supplierCode = l.SupplierCode, quantity = l.Quantity }))}\n\n" +
        $"Purchase order items:\n{JsonSerializer.Serialize(_poItems.Select(p => new { id = p.Id.ToString(), description = p.Description, productCode = p.ProductCode, productName = p.ProductName, unitSize = p.UnitSize, qty = p.Qty }))}\n\n" +
        """
        Rules:
        - Match by product code first (exact, case-insensitive), then by description similarity.
        - quantityMatches = true ONLY when the delivery quantity equals the matched PO item quantity exactly.
        - notFound = true ONLY when no suitable PO item exists for that delivery item; then itemId is null.
        - Each PO item can only be matched to ONE delivery item.

        Return ONLY this JSON:
        {
          "mappings": [
            { "lineIndex": <0-based index>, "itemId": "<guid string or null>", "quantityMatches": <true or false>, "notFound": <true or false> }
          ]
        }
        """;
}
