/*
 * Supplies the Bill section of the document-extraction prompt: the type discriminator, the label
 * the registry places in its "If the document is a ..." sentence, and a JSON template. Each
 * placeholder in that template holds the extraction instruction for its field, such as stripping
 * legal suffixes from supplier names, keeping only digits of a PO number, or deriving paymentDate
 * and accountingDate from billDate. Deserialize reads the model's JSON into
 * BillDocumentExtractionResult using the shared case-insensitive options, which also accept
 * numbers written as strings. The registry concatenates this schema into a system prompt that it
 * builds once and caches.
 */
namespace PrivaTor.Panels.DataEntry.AI.Prompts;

/// <summary>
/// Prompt contribution for Tax invoices / Bills (incoming invoices from suppliers).
/// </summary>
public class BillDocumentPrompt : DocumentTypePrompt
{
    /// <summary>
    /// Must equal the "type" value written in JsonSchema, because that value is what the model
    /// returns to identify a bill.
    /// </summary>
    public override string TypeName    => "Bill";
    public override string Description => "Tax Invoice or Bill";

    /// <summary>
    /// supplierNames is an array so that a "trading as" name can be kept alongside the primary
    /// name. Each line's productCode is later used by the bill line matching prompt, where the part
    /// before the first dash serves as the base code.
    /// </summary>
    public override string JsonSchema =>
        """
        {
          "type": "Bill",
          "supplierNames": ["<primary trading name — strip legal suffixes ('Pty Ltd', 'Ltd', 'LLC', 'Inc', 'Co.', 'Corp', 'Pty', 'P/L'); e.g. 'Acme Pty Ltd' → 'Acme'>", "<additional 'trading as' / 't/a' name if present — e.g. 'ABC Holdings Pty Ltd trading as XYZ Supplies' → ['ABC Holdings', 'XYZ Supplies']; omit if no 'trading as'>"],
          "number": "<invoice number or null>",
          "description": "<overall description or null>",
          "billDate": "<yyyy-MM-dd or null>",
          "paymentTermFound": <true if payment terms are clearly stated on the invoice (e.g. 'Net 30 Days', 'EOM + 2 Months', 'Due on Receipt'); false if no payment terms are mentioned or the terms are unclear>,
          "paymentDate": "<when paymentTermFound is true: calculate from payment terms + billDate — e.g. 'EOM Plus 2 Months' means last day of invoice month plus 2 months; 'Net 30 days' means billDate + 30 days; 'Due on Receipt' means same as billDate; return yyyy-MM-dd. When paymentTermFound is false: return null>",
          "accountingDate": "<last day of the invoice month in yyyy-MM-dd — e.g. if billDate is 2025-03-15 then accountingDate is 2025-03-31; null only if billDate cannot be determined>",
          "purchaseOrderNumber": "<single PO number for the whole bill — look in fields labelled 'Purchase Order', 'PO Number', 'PO No', 'Reference', 'Your Reference', 'Our Reference', or any reference-like field in the invoice header; numeric digits only, strip any prefix such as 'PO', '#PO', '#', 'P.O.', etc. e.g. '#PO123456' → '123456'; null if not found>",
          "taxCodeId": "<ID (GUID) of the tax code that applies to this invoice — copy the exact id from the available tax codes listed in the user message; use '00000000-0000-0000-0000-000000000000' if none match or no tax codes were provided>",
          "lines": [
            {
              "description": "<line item description or null>",
              "productCode": "<product or item code — check columns named 'Code', 'Product Code', 'Item Code', or similar; use null if not found>",
              "quantity": <quantity as number or null>,
              "tax": <tax amount as number or null>,
              "total": <total exc. tax as number or null>
            }
          ]
        }
        """;

    /// <summary>
    /// Field names in the JSON bind to BillDocumentExtractionResult properties without regard to
    /// case. The JSON literal null deserializes to null, and malformed JSON throws JsonException to
    /// the caller.
    /// </summary>
    public override DocumentExtractionResult? Deserialize(string json) =>
        System.Text.Json.JsonSerializer.Deserialize<BillDocumentExtractionResult>(json, JsonOptions);
}
