/*
 * Supplies the Receival section of the extraction prompt, covering purchase orders, delivery notes
 * and packing slips, and deserializes replies of that shape into ReceivalDocumentExtractionResult.
 * Its schema asks for a single supplier name and a list of items, each with separate product and
 * supplier codes, and uses the same digit-only PO number rule as the bill schema.
 */
namespace PrivaTor.Panels.DataEntry.AI.Prompts;

/// <summary>
/// Prompt contribution for Purchase Orders / Delivery Notes / Packing Slips.
/// </summary>
public class ReceivalDocumentPrompt : DocumentTypePrompt
{
    /// <summary>
    /// Must equal the "type" value in JsonSchema so that a receival reply can be recognised.
    /// </summary>
    public override string TypeName    => "Receival";
    public override string Description => "Purchase Order, Delivery Note or Packing Slip";

    /// <summary>
    /// Item cost is the unit cost excluding tax, while tax is given per line.
    /// </summary>
    public override string JsonSchema =>
        """
        {
          "type": "Receival",
          "poNumber": "<numeric digits only — strip any prefix such as 'PO', '#PO', '#', 'P.O.', etc. e.g. '#PO123456' → '123456'; null if not found>",
          "description": "<overall description or null>",
          "dueDate": "<yyyy-MM-dd or null>",
          "issuedDate": "<yyyy-MM-dd or null>",
          "supplierName": "<trading name only — strip legal suffixes such as 'Pty Ltd', 'Ltd', 'LLC', 'Inc', 'Co.', 'Corp', 'Pty', 'P/L', etc. e.g. 'Acme Pty Ltd' → 'Acme'; null if not found>",
          "supplierPhone": "<supplier's phone or null>",
          "supplierEmail": "<supplier's email or null>",
          "notes": "<notes text or null>",
          "items": [
            {
              "description": "<item description or null>",
              "productCode": "<product or job code — check columns named 'Product', 'Code', 'Job', 'Job Code', or similar; use null if not found>",
              "supplierCode": "<supplier's own code for this specific line item — check columns named 'Supplier Code', 'Supplier Item Code', 'Vendor Code', or similar; use null if not found>",
              "quantity": <quantity as number or null>,
              "cost": <unit cost excl. tax as number or null>,
              "tax": <tax amount for this line as number or null>
            }
          ]
        }
        """;

    /// <summary>
    /// Uses the shared options, so a quantity or cost sent as a string still parses as a number.
    /// </summary>
    public override DocumentExtractionResult? Deserialize(string json) =>
        System.Text.Json.JsonSerializer.Deserialize<ReceivalDocumentExtractionResult>(json, JsonOptions);
}
