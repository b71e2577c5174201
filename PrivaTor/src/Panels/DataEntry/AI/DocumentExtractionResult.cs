using System;
using System.Collections.Generic;

namespace PrivaTor.Panels.DataEntry.AI;

/// <summary>
/// What the model read from a document; <see cref="Type"/> names the registered document type
/// whose result subclass holds the rest, or "Unknown".
/// </summary>
public class DocumentExtractionResult
{
    public const string Unknown = "Unknown";

    public string Type { get; set; } = Unknown;
}

/// <summary>
/// A supplier's tax invoice or bill. The first block mirrors <see cref="Prompts.BillDocumentPrompt"/>'s
/// JSON shape; the rest is filled in by the bill handler when it looks for the purchase order.
/// </summary>
public class BillDocumentExtractionResult : DocumentExtractionResult
{
    public string[]? SupplierNames { get; set; }
    public string? Number { get; set; }
    public string? Description { get; set; }
    public DateTime? BillDate { get; set; }
    public bool PaymentTermFound { get; set; }
    public DateTime? PaymentDate { get; set; }
    public DateTime? AccountingDate { get; set; }
    public string? PurchaseOrderNumber { get; set; }
    public Guid TaxCodeId { get; set; }
    public List<BillLineResult> Lines { get; set; } = new();

    public bool IsDuplicate { get; set; }
    public bool POReferenced { get; set; }
    public bool POFound { get; set; }
    public Guid? POSupplierId { get; set; }
    public List<PoItemSummary> PoItems { get; set; } = new();
    public List<MappedLine>? Mappings { get; set; }
    public string? IssueNote { get; set; }
    public bool AlertShown { get; set; }
}

public class BillLineResult
{
    public string? Description { get; set; }
    public string? ProductCode { get; set; }
    public double? Quantity { get; set; }
    public double? Tax { get; set; }
    public double? Total { get; set; }
}

/// <summary>
/// A purchase order, delivery note or packing slip. The first block mirrors
/// <see cref="Prompts.ReceivalDocumentPrompt"/>'s JSON shape; the rest is filled in by the
/// receival handler.
/// </summary>
public class ReceivalDocumentExtractionResult : DocumentExtractionResult
{
    public string? PONumber { get; set; }
    public string? Description { get; set; }
    public DateTime? DueDate { get; set; }
    public DateTime? IssuedDate { get; set; }
    public string? SupplierName { get; set; }
    public string? SupplierPhone { get; set; }
    public string? SupplierEmail { get; set; }
    public string? Notes { get; set; }
    public List<ReceivalItemResult> Items { get; set; } = new();

    public bool POReferenced { get; set; }
    public bool POFound { get; set; }
    public Guid PurchaseOrderId { get; set; }
    public List<PoItemSummary> PoItems { get; set; } = new();
    public List<MappedLine>? Mappings { get; set; }
    public bool AlertShown { get; set; }
}

public class ReceivalItemResult
{
    public string? Description { get; set; }
    public string? ProductCode { get; set; }
    public string? SupplierCode { get; set; }
    public double? Quantity { get; set; }
    public double? Cost { get; set; }
    public double? Tax { get; set; }
}

/// <summary>
/// One document line matched (or not) to a purchase order item; LineIndex is the line's position
/// in the document.
/// </summary>
public class MappedLine
{
    public int LineIndex { get; set; }
    public Guid? PoItemId { get; set; }
    public bool QuantityMatches { get; set; }
    public bool NotInPO { get; set; }
    public bool AlreadyBilled { get; set; }
}

/// <summary>A tax code the model may choose for a bill.</summary>
public record TaxCodeInfo(Guid Id, string Code, string Description, double Rate);
