using System;

namespace PrivaTor.Panels.DataEntry.AI;

/// <summary>
/// One purchase order line as the document extraction sees it: enough to match a bill or
/// receival line to it, and the codes to copy across once matched.
/// </summary>
public class PoItemSummary
{
    public Guid Id { get; set; }

    public string Description { get; set; } = "";

    public double Qty { get; set; }

    public string UnitSize { get; set; } = "";

    public double Cost { get; set; }

    public double ExTax { get; set; }

    public double Tax { get; set; }

    public double IncTax { get; set; }

    public DateTime ReceivedDate { get; set; }

    public Guid ProductId { get; set; }

    public string ProductCode { get; set; } = "";

    public string ProductName { get; set; } = "";

    /// <summary>True when a bill line already points at this item.</summary>
    public bool AlreadyBilled { get; set; }

    public Guid TaxCodeId { get; set; }

    public Guid CostCentreId { get; set; }

    public Guid PurchaseGLId { get; set; }
}
