/*
 * Holds one row of a purchase order item split. It copies an allocation's job, requisition item
 * and quantity, adds the amount to split off, and keeps the allocation's ID to link back to it.
 */
using System;

using ObmeLor.Core;

using Selnoto.Classes;

namespace PrivaTor.Panels.PurchaseOrders
{
    public class SupplierPurchaseOrderItemSplit : BaseObject
    {
        private JobLink _job;
        public JobLink Job => InitializeField(ref _job);
        
        private JobRequisitionItemLink _jobRequisitionItem;
        public JobRequisitionItemLink JobRequisitionItem => InitializeField(ref _jobRequisitionItem);

        [DoubleEditor]
        [Editable(Editable.ReadOnly)]
        public double CurrentQuantity { get; set; }

        [DoubleEditor]
        public double SplitQuantity { get; set; }

        public Guid AllocationID { get; set; }

        public static SupplierPurchaseOrderItemSplit FromAllocation(PurchaseOrderItemAllocation allocation)
        {
            var result = new SupplierPurchaseOrderItemSplit() { AllocationID = allocation.ID };
            result.Job.CopyFrom(allocation.Job);
            result.JobRequisitionItem.CopyFrom(allocation.JobRequisitionItem);
            result.CurrentQuantity = allocation.Quantity;
            // The default is half the allocation, rounded down: 5 gives 2 and 1 gives 0.
            result.SplitQuantity = Math.Floor(allocation.Quantity / 2);
            return result;
        }
    }
}
