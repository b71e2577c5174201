/*
 * Extends a requisition-item selection row with an item number and free text.
 */
using ObmeLor.Core;

namespace PrivaTor.Panels.Products.Locations
{
    public class StockHoldingRelocationItem : JobRequisitionItemSelectionItem
    {
        public string ItemNumber { get; set; }
        public string Text { get; set; }
    }
}
