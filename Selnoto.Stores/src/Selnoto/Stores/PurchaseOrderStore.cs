/*
 * Adds bookkeeping to purchase-order saves and deletes. Before a save, a new order gets the
 * current user's employee as its raiser, and an order without a category gets the default one.
 * After a save, the linked kanban's status is recalculated from the order's dates. When the
 * category ID has a recorded original value, the order's forms are also matched against the
 * category's forms. Before a delete, the kanban links are removed, stock movements for the order's
 * items are deleted, and requisition item IDs are collected.
 */
namespace Selnoto.Stores
{
    using Classes;
    using ObmeLor.Core;
    using ObmeLor.Database;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class PurchaseOrderStore : BaseStore<PurchaseOrder>
    {
        protected override void BeforeSave(PurchaseOrder entity)
        {
            base.BeforeSave(entity);
            
            // An empty ID marks an order that has not been stored yet, so only new orders get
            // RaisedBy set; edits keep the existing raiser.
            if(entity.ID == Guid.Empty)
            {
                entity.RaisedBy.ID = GetEmployeeIDFromUserGuid();
            }
            
            // Only the ID column is fetched. If several categories are flagged as default,
            // whichever row comes first is used; if none is, Category stays empty.
            if(entity.Category.ID == Guid.Empty)
            {
                // Try and figure out what the default category is.
                var category = Provider.Query<PurchaseOrderCategory>(Filter<PurchaseOrderCategory>.Where(x => x.IsDefault).IsEqualTo(true), Columns.None<PurchaseOrderCategory>().Add(x => x.ID)).Rows.FirstOrDefault();
                if(category != null)
                    entity.Category.ID = category.ToObject<PurchaseOrderCategory>().ID;
            }
        }
        
        protected override void AfterSave(PurchaseOrder entity)
        {
            base.AfterSave(entity);
            
            UpdateTrackingKanban<PurchaseOrderKanban, PurchaseOrder, PurchaseOrderLink>(entity, p =>
            {
                // Closed is checked first, so an order that has both a closed and an issued date
                // is Completed, not Active.
                if(p.ClosedDate.IsNotEmpty()) return KanbanStatus.Completed;
                if(p.IssuedDate.IsNotEmpty()) return KanbanStatus.Active;
                return KanbanStatus.Pending;
            });

            CheckCategoryForms(entity);
        }

        private void CheckCategoryForms(PurchaseOrder order)
        {
            // Forms are only matched against the category when Category.ID has a recorded original
            // value; other saves leave the forms alone.
            if (!order.Category.HasOriginalValue(x => x.ID))
                return;

            var existingForms = Provider.Query<PurchaseOrderForm>(Filter<PurchaseOrderForm>.Where(x => x.Parent.ID).IsEqualTo(order.ID), null).Rows.Select(x => x.ToObject<PurchaseOrderForm>()).ToArray();

            // Remove any forms attached to the order that are empty.
            var emptyForms = existingForms.Where(x =>
                (string.IsNullOrWhiteSpace(x.FormData) ||
                Serialization.Deserialize<Dictionary<string, object>>(x.FormData).IsNullOrEmpty())
                && x.FormStarted.IsEmpty())
                .ToArray();
            
            // A form counts as empty when its FormData is blank, or deserializes to a null or
            // empty dictionary, and it has not been started. Such forms are deleted here even if
            // the new category does not list them.
            Provider.Delete(emptyForms, UserID);
            
            // Category forms
            var categoryTable = Provider.Query<PurchaseOrderCategoryForm>(Filter<PurchaseOrderCategoryForm>.Where(x => x.Category.ID).IsEqualTo(order.Category.ID).And(x => x.Form.AppliesTo).IsEqualTo(nameof(PurchaseOrder)), null);

            // Go through the category forms and check if an order form already exists - if not, create it.
            List<PurchaseOrderForm> newForms = new();
            foreach (var formRow in categoryTable.Rows)
            {
                var formID = formRow.Get<PurchaseOrderCategoryForm, Guid>(x => x.Form.ID, true);
                // Example: existing forms A (filled in) and B (empty), category forms A, B and C.
                // A is skipped, B was just deleted so it is created again, and C is created new.
                // Filled forms outside the category stay.
                if (existingForms.Any(x => x.Form.ID == formID) && emptyForms.All(x => x.Form.ID != formID))
                    continue; // Non empty form that shouldn't be deleted
                
                var newForm = new PurchaseOrderForm();
                newForm.Form.ID = formID;
                newForm.Parent.ID = order.ID;
                newForms.Add(newForm);
            }
            
            Provider.Save(newForms);
        }

        /// <summary>
        /// Returns the distinct, non-empty requisition item IDs from allocations on this order's
        /// items.
        /// </summary>
        private Guid[] GetJobRequisitionIDs(PurchaseOrder entity)
        {
            return Provider.Query<PurchaseOrderItemAllocation>(Filter<PurchaseOrderItemAllocation>.Where(x => x.Item.PurchaseOrder.ID).IsEqualTo(entity.ID), Columns.Required<PurchaseOrderItemAllocation>())
                .Rows
                .Select(r => r.Get<PurchaseOrderItemAllocation, Guid>(x => x.JobRequisitionItem.ID, true))
                .Where(x => x != Guid.Empty)
                .Distinct()
                .ToArray();
        }

        /// <summary>
        /// Set by BeforeDelete from GetJobRequisitionIDs; it holds an empty array until then and is
        /// replaced on each delete.
        /// </summary>
        private Guid[] JobRequisitionItemIDs = Array.Empty<Guid>();
        
        protected override void BeforeDelete(PurchaseOrder entity)
        {
            UnlinkTrackingKanban<PurchaseOrderKanban, PurchaseOrder, PurchaseOrderLink>(entity);
            DeleteStockMovements(entity);
            // Collected before the order is removed.
            JobRequisitionItemIDs = GetJobRequisitionIDs(entity);
        }

        /// <summary>
        /// Fetches the IDs of this order's items, then the stock movements pointing at those items,
        /// and deletes the movements through the StockMovement sub-store with a reason text.
        /// Nothing is deleted when no movement matches.
        /// </summary>
        private void DeleteStockMovements(PurchaseOrder entity)
        {
            var items = Provider.Query<PurchaseOrderItem>(Filter<PurchaseOrderItem>.Where(x => x.PurchaseOrder.ID).IsEqualTo(entity.ID), Columns.None<PurchaseOrderItem>().Add(x => x.ID)).Rows.Select(x => x.ToObject<PurchaseOrderItem>());
            List<Guid> purchaseorderIDs = new List<Guid>();
            foreach (var item in items)
                purchaseorderIDs.Add(item.ID); 

            var movements = Provider.Query<StockMovement>(Filter<StockMovement>.Where(x => x.OrderItem.ID).InList(purchaseorderIDs.ToArray()), Columns.None<StockMovement>().Add(x => x.ID)).Rows.Select(x => x.ToObject<StockMovement>()); 

            if (movements.Any())
                FindSubStore<StockMovement>().Delete(movements, "Purchase Order Deleted"); 
        }
    }
}
