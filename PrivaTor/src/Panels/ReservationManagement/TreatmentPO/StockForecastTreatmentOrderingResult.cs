/*
 * Bundles one ordering outcome: the supplier, the purchase order, the treatment item, the supplier
 * product and the quantity. The constructor sets all of them, and they stay writable afterwards.
 */
using Selnoto.Classes;

namespace PrivaTor.Panels.ReservationManagement.TreatmentPO
{
    public class StockForecastTreatmentOrderingResult
    {
        public StockForecastTreatmentOrderingResult(SupplierLink supplier, PurchaseOrder purchaseOrder, ReservationManagementTreatmentPOItem item, double quantity, SupplierProduct supplierProduct)
        {
            Supplier = supplier;
            PurchaseOrder = purchaseOrder;
            Item = item;
            SupplierProduct = supplierProduct;
            Quantity = quantity;
        }

        public SupplierLink Supplier { get; set; }
        public PurchaseOrder PurchaseOrder { get; set; }
        public ReservationManagementTreatmentPOItem Item { get; set; }

        public SupplierProduct SupplierProduct { get; set; }
        
        public double Quantity { get; set; }
    }
}
