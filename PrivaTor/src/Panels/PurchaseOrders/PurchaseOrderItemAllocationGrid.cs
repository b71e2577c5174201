/*
 * Shows and checks the allocations beneath one purchase order item. The columns give the allocated
 * job, the requisition behind each allocation and the quantity. Validation adds one rule after the
 * base checks run.
 */
using System.Collections.Generic;

using ObmeLor.DynamicGrid;
using ObmeLor.Core;

using Selnoto.Classes;

using System.Linq;

namespace PrivaTor.Panels.PurchaseOrders
{
    public class PurchaseOrderItemAllocationGrid : DynamicOneToManyGrid<PurchaseOrderItem, PurchaseOrderItemAllocation>
    {
        public override DynamicGridColumns GenerateColumns()
        {
            var columns = new DynamicGridColumns();

            columns.Add<PurchaseOrderItemAllocation>(x => x.Job.JobNumber, 120, "Job Number", "", Alignment.MiddleCenter);
            columns.Add<PurchaseOrderItemAllocation>(x => x.Job.Name, 0, "Job Name", "", Alignment.MiddleLeft);

            columns.Add<PurchaseOrderItemAllocation>(x => x.JobRequisitionItem.Requisition.Number, 120, "Requi #", "", Alignment.MiddleCenter);
            columns.Add<PurchaseOrderItemAllocation>(x => x.JobRequisitionItem.Requisition.Description, 0, "Requi Description", "", Alignment.MiddleLeft);

            // F2 shows the quantity to two decimal places.
            columns.Add<PurchaseOrderItemAllocation>(x => x.Quantity, 70, "Quantity", "F2", Alignment.MiddleRight);

            return columns;
        }

        protected override void DoValidate(PurchaseOrderItemAllocation[] items, List<string> errors)
        {
            base.DoValidate(items, errors);
            // An allocation fails only when it uses the parent purchase order item's own job and
            // has no requisition item. An allocation to that same job through a requisition
            // passes, and so does any allocation to another job.
            if(items.Any(x => x.Job.ID == Item.Job.ID && x.JobRequisitionItem.ID == System.Guid.Empty))
            {
                errors.Add("[Job] may not be equivalent to the Job on the PurchaseOrderItem.");
            }
        }
    }
}
