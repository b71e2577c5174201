/*
 * When a job requisition item is saved with a newly set Cancelled date, every stock movement tied
 * to it is reversed. Each reversal is a linked pair of transfer movements, and all pairs are saved
 * under one new movement batch.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

using Selnoto.Classes;
using Selnoto.Stores;

using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Scripting;

namespace PRSStores
{
    public class JobRequisitionItemStore : BaseStore<JobRequisitionItem>
    {
        protected override void AfterSave(JobRequisitionItem entity)
        {
            base.AfterSave(entity);
            
            // The item continues only if Cancelled changed in this save and is now set. Saving an
            // already-cancelled item again does not reverse its movements twice.
            if (!entity.HasOriginalValue(x => x.Cancelled) || entity.Cancelled == DateTime.MinValue) return;
            
            // requisition is being cancelled, so need to reverse all stock movements
            CancelMovements(entity);
        }

        /// <summary>
        /// The requisition item ID filter is ANDed with an optional extra filter. CancelMovements
        /// passes null for that filter, so every movement for the item is returned.
        /// </summary>
        private static IEnumerable<StockMovement> GetMovements(IStore store, Guid jriID, Filter<StockMovement>? filter, Columns<StockMovement> columns)
        {
            return store.Provider.Query(Filter<StockMovement>.And(
                FilterBuilder.IsEqualTo<StockMovement, Guid>(Filter<StockMovement>.Where(x => x.JobRequisitionItem.ID), jriID),
                filter), columns).ToObjects<StockMovement>();
        }

        private void CancelMovements(JobRequisitionItem entity)
        {
            // Dimension columns are added so that CreateMovement can copy the product's dimensions
            // into the reversing movements.
            var movements = GetMovements(this, entity.ID,
                null,
                Dimensions.AddDimensionsColumns(
                Columns.None<StockMovement>()
                    .Add(x => x.Product.ID, x => x.Style.ID, x => x.Job.ID, x => x.Location.ID)
                    .Add(x => x.Units, x => x.Cost)
                    .Add(x => x.OrderItem.ID), y => y.Dimensions));

            var newMovements = new List<StockMovement>();
            foreach (var movement in movements)
            {
                // Only the issue side is explicitly tied back to the requisition item. The receipt
                // side does not set JobRequisitionItem.ID here.
                var issue = movement.CreateMovement();
                issue.Date = entity.Cancelled;
                issue.Cost = movement.Cost;
                issue.System = true;
                issue.JobRequisitionItem.ID = entity.ID;
                issue.OrderItem.ID = movement.OrderItem.ID;
                issue.Notes = "Requisition item cancelled";
                
                var receipt = movement.CreateMovement();
                receipt.Date = entity.Cancelled;
                receipt.Cost = movement.Cost;
                receipt.System = true;
                receipt.Notes = "Requisition item cancelled";
                receipt.OrderItem.ID = movement.OrderItem.ID;
                
                // The sign of the original movement decides which side gives stock. Units 5 give
                // issue.Issued 5 and receipt.Received 5. Units -3 give issue.Received 3 and
                // receipt.Issued 3. The issuing movement is always passed first to LinkTransfers.
                if (movement.Units > 0)
                {
                    issue.Issued = movement.Units;
                    receipt.Received = movement.Units;
                    StockMovement.LinkTransfers(issue, receipt);
                }
                else if (movement.Units < 0)
                {
                    issue.Received = -movement.Units;
                    receipt.Issued = -movement.Units;
                    StockMovement.LinkTransfers(receipt, issue);
                }
                else
                {
                    // A movement with zero units has nothing to reverse, so no pair is created for
                    // it.
                    continue; // No units to move, skip
                }
                
                newMovements.Add(issue);
                newMovements.Add(receipt);
            }
            
            if (newMovements.Count > 0)
            {
                // The batch is saved first so that it has an ID. Each movement's Batch link is
                // then set to that ID before the movements are saved together.
                var batch = new StockMovementBatch()
                {
                    Notes = "Requisition item cancelled."
                };
                FindSubStore<StockMovementBatch>().Save(batch, "");
                
                foreach (var mvt in newMovements)
                {
                    mvt.Batch.ID = batch.ID;
                }

                FindSubStore<StockMovement>().Save(newMovements, "Requisition item cancelled.");
            }
        }
    }
}
