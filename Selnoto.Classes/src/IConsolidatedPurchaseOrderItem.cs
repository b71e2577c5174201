/*
 * Ties one purchase order item to a job requisition item and a job, with a quantity, under its own
 * ID.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface IConsolidatedPurchaseOrderItem
    {
        Guid ID { get; set; }
        PurchaseOrderItemLink OrderItem { get; set; }
        JobRequisitionItemLink JobRequisitionItem { get; set; }
        JobLink Job { get; set; }
        Double Qty { get; set; }
        
    }
}
