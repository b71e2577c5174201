/*
 * Finds a purchase order by exact PO number and gathers what is needed to match it against a
 * document: its ID, its supplier, its items and, on request, the supplier's payment terms. Find
 * runs one query for the order, then calls LoadItems twice (all items, then unbilled items only),
 * then optionally queries the supplier. Every item query uses the ItemColumns list, and ToSummary
 * turns each returned row into a PoItemSummary. ItemColumns and ToSummary must stay in step,
 * because ToSummary reads each field that ItemColumns requests.
 */
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using PrivaTor.Panels.DataEntry.AI;

namespace PrivaTor.Panels.DataEntry.Handlers;

/// <summary>
/// Finds an existing <see cref="PurchaseOrder"/> by its PO number and loads its PO items.
/// </summary>
public static class PurchaseOrderFinder
{
    /// <summary>
    /// UnbilledItems is the part of AllItems with no bill line. The three payment term fields stay
    /// null unless terms were requested and the supplier row was found.
    /// </summary>
    public record Result(
        Guid Id,
        Guid SupplierId,
        List<PoItemSummary> AllItems,
        List<PoItemSummary> UnbilledItems,
        string? SupplierPaymentTermCode = null,
        string? SupplierPaymentTermDescription = null,
        string? SupplierPaymentTermCalculation = null);
        
    /// <summary>
    /// Looks up the PO whose <c>PONumber</c> equals <paramref name="poNumber"/> and returns it, or
    /// <c>null</c> when no such PO exists (or the number is blank).
    /// </summary>
    public static Result? Find(string poNumber, bool loadPaymentTerms = false)
    {
        // A null, empty or whitespace number returns null before any query runs.
        if (string.IsNullOrWhiteSpace(poNumber))
            return null;

        var filter = FilterBuilder.IsEqualTo(
            Filter<PurchaseOrder>.Where(x => x.PONumber),
            poNumber);

        // Only the order's ID and supplier ID are fetched. If several orders share the number, the
        // first row the query returns is used.
        var purchaseOrder = new Client<PurchaseOrder>()
            .Query(filter, Columns.None<PurchaseOrder>().Add(x => x.ID).Add(x => x.Supplier.ID))
            .Rows.FirstOrDefault();
        if (purchaseOrder == null)
            return null;

        var id = purchaseOrder.Get<PurchaseOrder, Guid>(x => x.ID);
        var supplierId = purchaseOrder.Get<PurchaseOrder, Guid>(x => x.Supplier.ID);
            
        // These are two separate queries, so an item billed between them can appear in AllItems
        // but not in UnbilledItems.
        var all = LoadItems(id, unbilledOnly: false);
        var unbilled = LoadItems(id, unbilledOnly: true);

        string? termCode = null, termDescription = null, termCalculation = null;
        // The supplier query is skipped when terms were not requested or when the order has no
        // supplier, in which case Supplier.ID reads as Guid.Empty.
        if (loadPaymentTerms && supplierId != Guid.Empty)
        {
            var supplier = new Client<Supplier>()
                .Query(
                    new Filter<Supplier>(x => x.ID).IsEqualTo(supplierId),
                    Columns.None<Supplier>().Add(x => x.Terms.Code).Add(x => x.Terms.Description).Add(x => x.Terms.Calculation))
                .Rows.FirstOrDefault();
            // If no supplier row comes back, all three term values stay null rather than causing
            // an error.
            if (supplier != null)
            {
                termCode = supplier.Get<Supplier, string>(x => x.Terms.Code);
                termDescription = supplier.Get<Supplier, string>(x => x.Terms.Description);
                termCalculation = supplier.Get<Supplier, string>(x => x.Terms.Calculation);
            }
        }
        
        return new Result(id, supplierId, all, unbilled, termCode, termDescription, termCalculation);
    }

    /// <summary>
    /// Loads the PO's items. When <paramref name="unbilledOnly"/> is <c>true</c> only the
    /// items not yet linked to a bill line (<c>BillLine</c> empty) are returned; otherwise every
    /// PO item is returned.
    /// </summary>
    private static List<PoItemSummary> LoadItems(Guid poId, bool unbilledOnly)
    {
        var filter = FilterBuilder.IsEqualTo(
            Filter<PurchaseOrderItem>.Where(x => x.PurchaseOrder.ID),
            poId);
        // The unbilled filter adds a second condition on top of the purchase order match, so both
        // must hold.
        if (unbilledOnly)
        {
            // An item with no linked bill line has a BillLine.ID of Guid.Empty, which is what this
            // condition matches.
            filter = FilterBuilder.IsEqualTo(
                filter.And(x => x.BillLine.ID),
                Guid.Empty);
        }

        var rows = new Client<PurchaseOrderItem>().Query(filter, ItemColumns()).Rows;
        return rows.Select(ToSummary).ToList();
    }

    /// <summary>
    /// Add a column here before reading a new field in ToSummary.
    /// </summary>
    private static Columns<PurchaseOrderItem> ItemColumns()
    {
        return Columns.None<PurchaseOrderItem>()
            .Add(x => x.ID)
            .Add(x => x.Description)
            .Add(x => x.Qty)
            .Add(x => x.Dimensions.UnitSize)
            .Add(x => x.Cost)
            .Add(x => x.ExTax)
            .Add(x => x.Tax)
            .Add(x => x.IncTax)
            .Add(x => x.ReceivedDate)
            .Add(x => x.Product.ID)
            .Add(x => x.Product.Code)
            .Add(x => x.Product.Name)
            .Add(x => x.BillLine.ID)
            .Add(x => x.TaxCode.ID)
            .Add(x => x.CostCentre.ID)
            .Add(x => x.PurchaseGL.ID);
    }

    /// <summary>
    /// AlreadyBilled is true when BillLine.ID is not Guid.Empty. Every row from the unbilled query
    /// therefore gets false, while rows from the full query may get either value.
    /// </summary>
    private static PoItemSummary ToSummary(CoreRow r) => new()
    {
        Id = r.Get<PurchaseOrderItem, Guid>(x => x.ID),
        Description = r.Get<PurchaseOrderItem, string>(x => x.Description),
        Qty = r.Get<PurchaseOrderItem, double>(x => x.Qty),
        UnitSize = r.Get<PurchaseOrderItem, string>(x => x.Dimensions.UnitSize),
        Cost = r.Get<PurchaseOrderItem, double>(x => x.Cost),
        ExTax = r.Get<PurchaseOrderItem, double>(x => x.ExTax),
        Tax = r.Get<PurchaseOrderItem, double>(x => x.Tax),
        IncTax = r.Get<PurchaseOrderItem, double>(x => x.IncTax),
        ReceivedDate = r.Get<PurchaseOrderItem, DateTime>(x => x.ReceivedDate),
        ProductId = r.Get<PurchaseOrderItem, Guid>(x => x.Product.ID),
        ProductCode = r.Get<PurchaseOrderItem, string>(x => x.Product.Code),
        ProductName = r.Get<PurchaseOrderItem, string>(x => x.Product.Name),
        AlreadyBilled = r.Get<PurchaseOrderItem, Guid>(x => x.BillLine.ID) != Guid.Empty,
        TaxCodeId = r.Get<PurchaseOrderItem, Guid>(x => x.TaxCode.ID),
        CostCentreId = r.Get<PurchaseOrderItem, Guid>(x => x.CostCentre.ID),
        PurchaseGLId = r.Get<PurchaseOrderItem, Guid>(x => x.PurchaseGL.ID)
    };
}
