/*
 * Keeps a picking list's delivery items, stock movements and tracking kanban in step with the list
 * whenever it is saved or deleted. Before a save, the list's Archived stamp is set or cleared from
 * its TakenBy and delivery dates. After a save, three steps run in a fixed order and share two
 * lazily loaded lists by reference, so each query runs at most once per save. Delivery items are
 * created or deleted when Filled changes, their delivered dates follow TakenBy, and a stock batch
 * with its movements is rebuilt or removed when StockUpdated changes. Finally a kanban status is
 * derived from the list's state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObmeLor.Core;
using ObmeLor.Database;
using Selnoto.Classes;

namespace Selnoto.Stores
{
    internal class PickingListStore : BaseStore<PickingList>
    {
        /// <summary>
        /// Set to true, so every Log call sends an Information entry tagged with the current user.
        /// </summary>
        private readonly bool _debug = true;

        /// <summary>
        /// The format text is spliced after the prefix and then passed to string.Format, so
        /// {0}-style placeholders in it are filled from values, and a stray brace in it would make
        /// string.Format throw.
        /// </summary>
        private void Log(string format, params object[] values)
        {
            if (_debug)
                Logger.Send(LogType.Information, UserID, string.Format($"- PickingListStore:{format}", values));
        }

        /// <summary>
        /// Returns false for a record whose original ID was Guid.Empty, meaning it had no ID before
        /// this save, and false when the given property of obj has no original value, meaning it
        /// was not changed. obj may be the entity itself or a linked object such as TakenBy.
        /// </summary>
        private bool NeedsUpdating<TObject, T>(PickingList entity, TObject obj,
            System.Linq.Expressions.Expression<Func<TObject, T>> property)
            where TObject : ObmeLor.Core.BaseObject
        {
            if ( entity.HasOriginalValue(x => x.ID) )
                if ( entity.GetOriginalValue(x => x.ID) == Guid.Empty ) {
                    Log("NeedsUpdating() return false - original id is empty");
                    return false;
                }

            // The property expression's ToString() text is what appears in the log message.
            if (!obj.HasOriginalValue(property))
            {
                Log("NeedsUpdating() return false - {0} has not changed", property.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Queries only on the first call, when the list is still null; later callers reuse the
        /// loaded list through the ref. Returns whether any items exist.
        /// </summary>
        private bool LoadRequisitionItems(PickingList entity, ref IList<PickingListItem> requisitionitems)
        {
            if (requisitionitems == null)
            {
                // Only lines with a non-zero ActualQuantity are loaded, with just the listed
                // columns, so the stock and delivery code must not rely on any other property of
                // these items.
                requisitionitems = Provider.Query<PickingListItem>(
                        Filter<PickingListItem>.Where(x => x.PickingList.ID).IsEqualTo(entity.ID)
                            .And(x => x.ActualQuantity).IsNotEqualTo(0.0),
                        Columns<PickingListItem>.None()
                            .Add(x => x.ID)
                            .Add(x => x.Description)
                            .Add(x => x.Quantity)
                            .Add(x => x.Code)
                            .Add(x => x.Location.ID)
                            .Add(x => x.Style.ID)
                            .Add(x => x.Product.ID)
                            .Add(x => x.Product.NonStock)
                            .Add(x => x.SourceJRI.ID)
                            .Add(x => x.JobRequisitionItem.ID)
                            .Add(x => x.Job.ID)
                            .AddDimensionsColumns(x => x.Product.DefaultInstance.Dimensions, Dimensions.ColumnsType.Clean)
                            .AddDimensionsColumns(x => x.Dimensions, Dimensions.ColumnsType.Clean)
                            .Add(x => x.ActualQuantity)
                            .AddSubColumns(x => x.Charge, Columns<ActualCharge>.All())
                            .Add(x => x.JobScope.ID)
                            .Add(x => x.Cost)
                    ).ToList<PickingListItem>();
            }
            return requisitionitems.Any();
        }

        /// <summary>
        /// Same caching pattern as LoadRequisitionItems, with only ID and DeliveredDate loaded, so
        /// those are the only fields this store may change before saving.
        /// </summary>
        private bool LoadDeliveryItems(PickingList entity, ref IList<DeliveryItem> deliveryitems)
        {
            if (deliveryitems == null)
            {
                deliveryitems = Provider.Query<DeliveryItem>(
                        Filter<DeliveryItem>.Where(x => x.PickingList.ID).IsEqualTo(entity.ID),
                        Columns<DeliveryItem>.None().Add(x => x.ID, x => x.DeliveredDate)
                    ).ToList<DeliveryItem>();
            }

            return deliveryitems.Any();
        }

        private void UpdateTakenBy(PickingList entity, ref IList<PickingListItem> items,
            ref IList<DeliveryItem> deliveryitems)
        {
            Log("UpdateTakenBy() - starting");
            // Runs only when the TakenBy link's ID changed in this save.
            if (!NeedsUpdating(entity, entity.TakenBy, x => x.ID))
                return;

            if (!LoadDeliveryItems(entity, ref deliveryitems))
            {
                Log("UpdateTakenBy() - no delivery items to update");
                return;
            }

            // Example: TakenBy is set and an item has no delivered date, so it is stamped with the
            // current time. TakenBy is cleared and an item has a date, so the date is reset to
            // MinValue. Items already in the matching state are left untouched.
            foreach (var d in deliveryitems)
                if (entity.TakenBy.IsValid() && d.DeliveredDate.IsEmpty())
                {
                    Log("UpdateTakenBy() - Setting DeliveryDate");
                    d.DeliveredDate = DateTime.Now;
                }
                else if (!entity.TakenBy.IsValid() && !d.DeliveredDate.IsEmpty())
                {
                    Log("UpdateTakenBy() - Clearing DeliveryDate");
                    d.DeliveredDate = DateTime.MinValue;
                }

            // Only rows that actually changed are saved, with an audit note that depends on
            // whether TakenBy is set.
            var changed = deliveryitems.Where(x => x.IsChanged());
            if (changed.Any())
                FindSubStore<DeliveryItem>().Save(changed,
                    entity.TakenBy.IsValid()
                        ? $"Requisition taken by {entity.TakenBy.Code}"
                        : "Requisition [TakenBy] has been cleared");
            Log("UpdateTakenBy() - done");
        }

        /// <summary>
        /// A list counts as archived once it is taken, or its delivery is completed or delivered.
        /// An existing Archived stamp is kept, and the stamp is cleared when none of these hold.
        /// </summary>
        protected override void BeforeSave(PickingList entity)
        {
            base.BeforeSave(entity);
            if (entity.TakenBy.IsValid() || entity.Delivery.Completed != DateTime.MinValue ||
                entity.Delivery.Delivered != DateTime.MinValue)
            {
                if (entity.Archived.IsEmpty())
                    entity.Archived = DateTime.Now;
            }
            else
            {
                if (!entity.Archived.IsEmpty())
                    entity.Archived = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Runs after the list itself is stored, so the original-value checks in NeedsUpdating
        /// still compare against the state before this save.
        /// </summary>
        protected override void AfterSave(PickingList entity)
        {
            base.AfterSave(entity);
            
            // Both lists start null, so the first helper that needs each one queries it and later
            // helpers reuse it.
            IList<PickingListItem> items = default;
            IList<DeliveryItem> deliveryitems = default;
            
            // Delivery items are rebuilt before UpdateTakenBy, so that items created in this same
            // save have their delivered dates set from TakenBy.
            UpdateDeliveryItems(entity, ref items, ref deliveryitems);
            UpdateTakenBy(entity, ref items, ref deliveryitems);
            UpdateStockBatches(entity, ref items);
            
            // The checks run in priority order: archived, taken, or a completed delivery gives
            // Complete, then a Filled date gives Filled, then any existing line gives Picked, and
            // otherwise Ordered.
            UpdateTrackingKanban<PickingListKanban, PickingList, PickingListLink>(entity, e =>
                {
                    if (!entity.Archived.Equals(DateTime.MinValue))
                        return KanbanStatus.Complete;
                    if (entity.TakenBy.IsValid())
                        return KanbanStatus.Complete;
                    if (entity.Delivery.IsValid() && entity.Delivery.Completed != DateTime.MinValue)
                        return KanbanStatus.Complete;

                    if (!entity.Filled.Equals(DateTime.MinValue))
                        return KanbanStatus.Filled;

                    // This counts every line, including those with zero ActualQuantity, unlike
                    // LoadRequisitionItems.
                    if (Provider.Query<PickingListItem>(
                            Filter<PickingListItem>
                                .Where(x => x.PickingList.ID).IsEqualTo(entity.ID),
                            Columns<PickingListItem>
                                .None()
                                .Add(x => x.ID)).Rows.Any()
                       )
                        return KanbanStatus.Picked;

                    return KanbanStatus.Ordered;
                }
            );
        }

        /// <summary>
        /// Removes the kanban link before the list is deleted.
        /// </summary>
        protected override void BeforeDelete(PickingList entity)
        {
            UnlinkTrackingKanban<PickingListKanban, PickingList, PickingListLink>(entity);
        }

        /// <summary>
        /// Creates one delivery item per loaded line with a non-zero ActualQuantity and saves them
        /// in one call.
        /// </summary>
        private void CreateDeliveryItems(PickingList entity, ref IList<PickingListItem> requisitionitems,
            ref IList<DeliveryItem> deliveryitems)
        {
            if (!LoadRequisitionItems(entity, ref requisitionitems))
            {
                Log("CreateDeliveryItems() - no requisition items to update");
                return;
            }

            var items = new List<DeliveryItem>();
            foreach (var i in requisitionitems)
                items.Add(i.CreateDeliveryItem(entity));

            if (items.Any())
                FindSubStore<DeliveryItem>().Save(items, "Requisition [Filled] flag has been set");

            // The new items replace the shared list, so UpdateTakenBy later stamps these items and
            // not a stale query result.
            deliveryitems = items;
        }

        /// <summary>
        /// Deletes every delivery item of the list.
        /// </summary>
        private void ClearDeliveryItems(PickingList entity, ref IList<DeliveryItem> deliveryitems)
        {
            if (!LoadDeliveryItems(entity, ref deliveryitems))
            {
                Log("ClearDeliveryItems() - no delivery items to update");
                return;
            }

            if (deliveryitems.Any())
                FindSubStore<DeliveryItem>().Delete(deliveryitems, "Requisition [Filled] flag has been cleared");
            // An empty list rather than null is left behind, so a later LoadDeliveryItems in the
            // same save returns false without querying again.
            deliveryitems = new List<DeliveryItem>();
        }

        /// <summary>
        /// Acts only on a change to Filled. A change between two non-empty dates matches neither
        /// branch and does nothing.
        /// </summary>
        private void UpdateDeliveryItems(PickingList entity, ref IList<PickingListItem> requisitionitems,
            ref IList<DeliveryItem> deliveryitems)
        {
            Log("UpdateDeliveryItems() - starting");
            if (!NeedsUpdating(entity, entity, x => x.Filled))
            {
                Log("UpdateDeliveryItems() - NeedsUpdate() return false");
                return;
            }

            var oldfilled = entity.GetOriginalValue(x => x.Filled);
            var newfilled = entity.Filled;

            // Clearing before creating means a list that is filled again does not end up with two
            // sets of delivery items.
            if (oldfilled.IsEmpty() && !newfilled.IsEmpty())
            {
                Log("UpdateDeliveryItems() - Filled has been set");
                ClearDeliveryItems(entity, ref deliveryitems);
                CreateDeliveryItems(entity, ref requisitionitems, ref deliveryitems);
            }
            else if (newfilled.IsEmpty() && !oldfilled.IsEmpty())
            {
                Log("UpdateDeliveryItems() - Filled has been cleared");
                ClearDeliveryItems(entity, ref deliveryitems);
            }

            Log("UpdateDeliveryItems() - done");
        }

        /// <summary>
        /// Builds an unsaved movement. A null job or requisition item becomes Guid.Empty, which
        /// marks stock held outside any job.
        /// </summary>
        private StockMovement CreateStockMovement(
            IEmployee employee,
            DateTime date,
            IStockMovementBatch batch,
            IProduct product,
            IStockLocation location,
            IProductStyle style,
            IJob job,
            IJobRequisitionItem jri,
            IDimensions dimensions,
            Guid txnid,
            ActualCharge charge,
            JobScopeLink scope,
            bool system,
            string note
        )
        {
            var movement = new StockMovement();
            movement.Batch.ID = batch.ID;
            movement.Product.ID = product.ID;
            movement.Location.ID = location.ID;
            movement.Style.ID = style.ID;
            movement.Job.ID = job?.ID ?? Guid.Empty;
            movement.JobRequisitionItem.ID = jri?.ID ?? Guid.Empty;
            movement.Dimensions.CopyFrom(dimensions);
            movement.Charge.CopyFrom(charge);
            movement.JobScope.CopyFrom(scope);
            movement.System = system;
            movement.Transaction = txnid;
            movement.Notes = note;
            movement.Date = date;
            movement.Employee.ID = employee.ID;
            return movement;
        }

        /// <summary>
        /// Writes one batch for the list, then two or four transfer movements and one issue
        /// movement per stock line, saving all movements in a single call. Lines marked NonStock
        /// are skipped.
        /// </summary>
        private void CreateStockBatch(PickingList entity, ref IList<PickingListItem> items)
        {
            if (!LoadRequisitionItems(entity, ref items))
            {
                Log("CreateStockBatch() - no items to update!");
                return;
            }

            var batch = new StockMovementBatch();
            batch.Type = StockMovementBatchType.PickingList;
            batch.TimeStamp = entity.Filled;
            batch.Employee.ID = entity.Employee.ID;
            batch.PickingList.ID = entity.ID;
            batch.Notes = $"Requisition #{entity.Number}";
            // The batch is saved before the movements that reference its ID.
            FindSubStore<StockMovementBatch>().Save(batch, "");

            // Falls back to the current time when Filled is empty. This single date is advanced by
            // one tick after each transfer leg and carries over to later lines.
            var date = entity.Filled.IsEmpty() ? DateTime.Now : entity.Filled;

            var stockmovements = new List<StockMovement>();

            foreach (var item in items)
            {
                if (item.Product.NonStock)
                    continue;

                var stockonhand = 0.0;

                // Stock on hand is only looked up for lines bound to a job. A line without a job
                // keeps 0, so its whole quantity is transferred in from general stock below.
                if (item.Job.ID != Guid.Empty)
                    stockonhand = Provider
                        .Query<StockHolding>(
                            Filter<StockHolding>
                                .Where(x => x.Location.ID).IsEqualTo(item.Location.ID)
                                .And(x => x.Product.ID).IsEqualTo(item.Product.ID)
                                .And(x => x.Style.ID).IsEqualTo(item.Style.ID)
                                .And(x => x.Dimensions).DimensionEquals(item.Dimensions)
                                .And(x => x.Job.ID).IsEqualTo(item.Job.ID),
                            Columns<StockHolding>.None()
                                .Add(x => x.Units)
                        ).Rows.FirstOrDefault()?.Get<StockHolding, double>(x => x.Units) ?? 0;

                var iQty = item.ActualQuantity;

                var transferid = Guid.NewGuid();

                // Example: ActualQuantity 5 with 3 held for the line's job gives outstanding 2 and
                // iQty 3. A negative holding is treated as 0, so holding -1 gives outstanding 5
                // and iQty 0.
                if (stockonhand.IsEffectivelyLessThan(iQty))
                {
                    // The shortfall is moved from stock with no job into the list's job and
                    // requisition item as a linked issue and receive pair.
                    var outstanding = iQty - Math.Max(0, stockonhand);
                    iQty = Math.Max(0, stockonhand);

                    // internal transfer to the chosen style and btach
                    var tfissue = CreateStockMovement(
                        entity.Employee,
                        date,
                        batch,
                        item.Product,
                        item.Location,
                        item.Style,
                        null,
                        null,
                        item.Dimensions,
                        transferid,
                        item.Charge,
                        item.JobScope,
                        true,
                        $"Requisition #{entity.Number} Internal Transfer"
                    );
                    tfissue.Issued = outstanding;
                    tfissue.Cost = item.Cost;
                    // Each leg gets a later timestamp than the previous one, so the movements have
                    // a strict order.
                    date = date.AddTicks(1);


                    var tfreceive = CreateStockMovement(
                        entity.Employee,
                        date,
                        batch,
                        item.Product,
                        item.Location,
                        item.Style,
                        entity.Job,
                        item.JobRequisitionItem,
                        item.Dimensions,
                        transferid,
                        item.Charge,
                        item.JobScope,
                        true,
                        $"Requisition #{entity.Number} Internal Transfer"
                    );
                    tfreceive.Received = outstanding;
                    tfreceive.Cost = item.Cost;
                    date = date.AddTicks(1);

                    // Both legs share this line's transferid, which the job-to-job pair and the
                    // final issue below also use.
                    StockMovement.LinkTransfers(tfissue, tfreceive, transferid);
                    stockmovements.Add(tfissue);
                    stockmovements.Add(tfreceive);
                }

                if (!iQty.IsEffectivelyEqual(0))
                {
                    // The available quantity is moved only when the list's job or requisition item
                    // differs from the one the stock is held against.
                    if (entity.Job.ID != item.Job.ID || item.JobRequisitionItem.ID != item.SourceJRI.ID)
                    {
                        // internal transfer from the requisition item to the chosen job
                        var tfissue = CreateStockMovement(
                            entity.Employee,
                            date,
                            batch,
                            item.Product,
                            item.Location,
                            item.Style,
                            item.Job,
                            item.SourceJRI,
                            item.Dimensions,
                            transferid,
                            item.Charge,
                            item.JobScope,
                            true,
                            $"Requisition #{entity.Number} Internal Transfer"
                        );
                        tfissue.Issued = iQty;
                        tfissue.Cost = item.Cost;
                        date = date.AddTicks(1);


                        var tfreceive = CreateStockMovement(
                            entity.Employee,
                            date,
                            batch,
                            item.Product,
                            item.Location,
                            item.Style,
                            entity.Job,
                            item.JobRequisitionItem,
                            item.Dimensions,
                            transferid,
                            item.Charge,
                            item.JobScope,
                            true,
                            $"Requisition #{entity.Number} Internal Transfer"
                        );
                        tfreceive.Received = iQty;
                        tfreceive.Cost = item.Cost;
                        date = date.AddTicks(1);


                        StockMovement.LinkTransfers(tfissue, tfreceive, transferid);
                        stockmovements.Add(tfissue);
                        stockmovements.Add(tfreceive);
                    }
                }

                // issue the items to the job

                var issue = CreateStockMovement(
                    entity.Employee,
                    date,
                    batch,
                    item.Product,
                    item.Location,
                    item.Style,
                    entity.Job,
                    item.JobRequisitionItem,
                    item.Dimensions,
                    transferid,
                    item.Charge,
                    item.JobScope,
                    false,
                    $"Requisition #{entity.Number}"
                );
                // The issue always covers the full ActualQuantity, because the transfers above
                // have already brought that quantity into the list's job.
                issue.Issued = item.ActualQuantity;
                issue.Type = StockMovementType.Issue;
                issue.Cost = item.Cost;

                stockmovements.Add(issue);
            }

            FindSubStore<StockMovement>().Save(stockmovements, "");
        }

        /// <summary>
        /// Finds every batch linked to this list by ID only and deletes them in one call.
        /// </summary>
        private void ClearStockBatch(PickingList entity)
        {
            Log("ClearStockBatch()");
            var batches = Provider.Query<StockMovementBatch>(
                Filter<StockMovementBatch>.Where(x => x.PickingList.ID).IsEqualTo(entity.ID),
                Columns<StockMovementBatch>.None().Add(x => x.ID)
            ).Rows.Select(x => x.ToObject<StockMovementBatch>());
            if (batches.Any())
                FindSubStore<StockMovementBatch>().Delete(batches, "");
        }

        /// <summary>
        /// Mirrors UpdateDeliveryItems, using StockUpdated: setting it rebuilds the batch, clearing
        /// it removes the batch, and a change between two dates does nothing.
        /// </summary>
        private void UpdateStockBatches(PickingList entity, ref IList<PickingListItem> items)
        {
            Log("UpdateStockBatch() - starting");
            if (!NeedsUpdating(entity, entity, x => x.StockUpdated))
                return;

            var oldupdate = entity.GetOriginalValue(x => x.StockUpdated);
            var newupdate = entity.StockUpdated;

            // Clearing first means a list that is marked stock-updated again does not gain a
            // second batch.
            if (oldupdate.IsEmpty() && !newupdate.IsEmpty())
            {
                Log("UpdateStockBatch() - creating batch");
                ClearStockBatch(entity);
                CreateStockBatch(entity, ref items);
            }
            else if (newupdate.IsEmpty() && !oldupdate.IsEmpty())
            {
                Log("UpdateStockBatch() - clearing batch");
                ClearStockBatch(entity);
            }

            Log("UpdateStockBatch() - done");
        }
    }
}
