/*
 * Keeps stock movements in step with purchase order items as they are received, unreceived, edited
 * or deleted. AfterSave looks at how ReceivedDate changed: clearing it deletes the item's
 * movements, setting it from DateTime.MinValue reloads the item and creates movements, and any
 * other change rewrites date and cost on existing movements. Creation runs four queries in
 * parallel, resolves a stock location through a chain of fallbacks, builds receive movements from
 * the item's allocations and unallocated balance, and saves them under one batch. A static
 * listener refreshes the dimension script cache whenever ProductDimensionUnit records change.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Database;
using PRSDimensionUtils;
using DimensionUtils = PRSDimensionUtils.DimensionUtils;

namespace Selnoto.Stores
{
    class PurchaseOrderItemStore : BaseStore<PurchaseOrderItem>
    {
        /// <summary>
        /// Runs once per type, so the ProductDimensionUnit listener is registered a single time for
        /// every instance of this store.
        /// </summary>
        static PurchaseOrderItemStore()
        {
            RegisterListener<ProductDimensionUnit>(ReloadDimensionScripts);
        }

        /// <summary>
        /// Static, so it cannot use the instance Provider; the query callback opens a new provider
        /// from DbFactory for each cache reload.
        /// </summary>
        private static void ReloadDimensionScripts(Guid[] ids)
        {
            DimensionUtils.ReloadDimensionScriptCache(ids, (filter, cols) => DbFactory.NewProvider(Logger.Main).Query(filter, cols));
        }
        
        /// <summary>
        /// Every movement whose OrderItem is this item gets the item's ReceivedDate and Cost, so
        /// re-dated receipts or changed costs flow through to stock. AfterSave passes an item
        /// loaded with just ID, ReceivedDate and Cost, the only fields read here.
        /// </summary>
        private void UpdateStockMovements(PurchaseOrderItem entity)
        {
            var movements = Provider.Query<StockMovement>(
                FilterBuilder.IsEqualTo<StockMovement,Guid>(
                    Filter<StockMovement>.Where(x => x.OrderItem.ID),
                    entity.ID)
            ).ToArray<StockMovement>();
            foreach (var movement in movements)
            {
                movement.Date = entity.ReceivedDate;
                movement.Cost = entity.Cost;
            }
            FindSubStore<StockMovement>().Save(movements, "Updated by purchase order modification");
        }

        /// <summary>
        /// Builds and saves the movements for a newly received item; any missing prerequisite logs
        /// an information message and returns without creating anything.
        /// </summary>
        private void CreateStockMovements(PurchaseOrderItem entity)
        {
            if (!entity.Product.IsValid())
            {
                Logger.Send(LogType.Information, UserID,
                    "PurchaseOrderItem.Product.ID is blank!");
                return;
            }
                
            if (entity.Qty == 0)
            {
                Logger.Send(LogType.Information, UserID,
                    "PurchaseOrderItem Qty is blank!");
                return;
            }
                

            // Starts from the item's own location; if that link is invalid, the fallback block
            // after the parallel queries replaces it.
            var location = entity.StockLocation.ID;
            var haslocation = entity.StockLocation.IsValid();
            // The four lookups below do not depend on each other, so they run on the thread pool
            // and are joined at Task.WaitAll.
            var allocationsTask = Task.Run(() =>
            {
                var filter = FilterBuilder.IsEqualTo<PurchaseOrderItemAllocation, Guid>(
                    Filter<PurchaseOrderItemAllocation>.Where(x => x.Item.ID), entity.ID);
                var columns = Columns.None<PurchaseOrderItemAllocation>()
                    .Add(x => x.ID)
                    .Add(x => x.Job.ID)
                    .Add(x => x.JobRequisitionItem.ID)
                    .Add(x => x.JobRequisitionItem.Cancelled)
                    .Add(x => x.Quantity);
                var query = Provider.Query(filter, columns);

                return query.ToArray<PurchaseOrderItemAllocation>();
            });
            
            var expenseTotalTask = Task.Run(() =>
            {
                // Only an item on a consignment with non-zero ExTax needs the consignment total;
                // otherwise 0 is returned, which later turns off the cost uplift.
                if (entity.Consignment.ID != Guid.Empty && !entity.Consignment.ExTax.IsEffectivelyEqual(0))
                {
                    var filter = FilterBuilder
                        .IsEqualTo<PurchaseOrderItem, Guid>(
                            Filter<PurchaseOrderItem>.Where(x => x.Consignment.ID),
                            entity.Consignment.ID);
                        
                    // Sums ExTax over every item on the same consignment, this one included,
                    // giving the denominator for spreading consignment cost.
                    var sum = Provider.Query<PurchaseOrderItem>(filter,
                        Columns.None<PurchaseOrderItem>().Add(x => x.ExTax)).Rows.Sum(r =>
                    {
                        return r.Get<PurchaseOrderItem, double>(c => c.ExTax);
                    });
                    return sum;
                }

                return 0d;
            });
            
            var productTask = Task.Run(() =>
            {
                var productFilter = FilterBuilder
                    .IsEqualTo<Product, Guid>(Filter<Product>.Where(x => x.ID), entity.Product.ID);
                    
                var productColumns = Columns.None<Product>()
                    .Add(x => x.ID)
                    .Add(x => x.DefaultLocation.ID)
                    .Add(x => x.Warehouse.ID)
                    .AddDimensionsColumns(x => x.DefaultInstance.Dimensions, Dimensions.ColumnsType.All)
                    .Add(x => x.NonStock)
                    .Add(x => x.TreatmentType.ID);
                
                var result = Provider.Query(productFilter, productColumns);
                // Yields null when the product row is missing; that case is handled after the
                // join.
                return result.Rows.FirstOrDefault();
            });

            // Loads every location flagged Default, with its warehouse ID and the warehouse's
            // Default flag, for the location fallbacks below.
            var locationsTask = Task.Run(() =>
            {
                var locationFilter = FilterBuilder
                    .IsEqualTo<StockLocation, bool>(
                        (Filter<StockLocation>.Where(x => x.Default)), true);

                var locationColumns = Columns.None<StockLocation>()
                    .Add(
                        x => x.ID,
                        x => x.Warehouse.ID,
                        x => x.Warehouse.Default);
                return Provider.Query(locationFilter, locationColumns);
            });

            // If any task faulted, WaitAll throws an AggregateException and no movements are
            // created.
            Task.WaitAll(productTask, locationsTask, allocationsTask, expenseTotalTask);
            
            var productData = productTask.Result;
            var locations = locationsTask.Result;
            var allocations = allocationsTask.Result;

            if (productData == null)
            {
                Logger.Send(LogType.Information, UserID,
                    $"Cannot Find PurchaseOrderItem.Product.ID!");
                return;
            }

            if (productData.Get<Product, bool>(x => x.NonStock))
            {
                Logger.Send(LogType.Information, UserID,
                    $"PurchaseOrderItem.Product is marked as Non Stock!");
                return;
            }

            // Fallback order: product DefaultLocation, then the default location in the product's
            // warehouse, then the default location of the default warehouse; if all fail the
            // method returns with nothing saved.
            if (!haslocation)
            {
                Logger.Send(LogType.Information, UserID,
                    $"PurchaseOrderItem.Location.ID is blank!");
                var defaultlocationid =
                    CoreUtils.EntityLinkID<Product, StockLocationLink>(productData, x => x.DefaultLocation) ?? Guid.Empty;
                if (defaultlocationid != Guid.Empty)
                {
                    Logger.Send(LogType.Information, UserID,
                        $"- Using Product.DefaultLocation.ID as location");
                    location = defaultlocationid;
                }
                else
                {
                    var productwarehouseid = productData.Get<Product, Guid>(c => c.Warehouse.ID);

                    var check = locations.Rows.FirstOrDefault(r=>r.Get<StockLocation, Guid>(c=>c.Warehouse.ID) == productwarehouseid);
                    if (check != null)
                    {
                        Logger.Send(LogType.Information, UserID,
                            $"- Using Product.Warehouse -> Default as location");
                        location = check.Get<StockLocation, Guid>(x => x.ID);
                    }

                }

                // Only reached empty when neither the product's default location nor its warehouse
                // produced a location.
                if (location == Guid.Empty)
                {
                    var check2 = locations.Rows.FirstOrDefault(r=>r.Get<StockLocation, bool>(c=>c.Warehouse.Default));
                    if (check2 != null)
                    {
                        Logger.Send(LogType.Information, UserID,
                            $"- Using Default Warehouse -> Default Location as location");
                        location = check2.Get<StockLocation, Guid>(x => x.ID);
                    }
                }

                if (location == Guid.Empty)
                {
                    Logger.Send(LogType.Information, UserID,
                        $"- Cannot find Location : Skipping Movement Creation");
                    return;
                }
            }

            // An item with no unit and all sizes zero takes the product default instance's
            // dimensions, so movements never carry a blank size.
            if (entity.Dimensions.Unit.ID == Guid.Empty &&
                entity.Dimensions.Height == 0.0 &&
                entity.Dimensions.Width == 0.0 &&
                entity.Dimensions.Length == 0.0 &&
                entity.Dimensions.Weight == 0.0)
            {
                Logger.Send(LogType.Information, UserID,
                    $"PurchaseOrderItem.Unit Size is zero!");
                entity.Dimensions.CopyFrom(productData.ToObject<Product>().DefaultInstance.Dimensions);
            }

            // Must run before the movements are built, because CreateMovement copies
            // entity.Dimensions into every movement.
            entity.ConvertDimensions(DbFactory.NewProvider(Logger.Main).QueryProvider<ProductDimensionUnit>(UserID));

            // The employee linked to the current user, or Guid.Empty when no employee row matches.
            var employee = Provider.Query<Employee>(
                        FilterBuilder.IsEqualTo<Employee, Guid>(
                                Filter<Employee>.Where(x => x.User.ID), UserGuid),
                        Columns.None<Employee>().Add(x => x.ID))
                    .ToArray<Employee>().FirstOrDefault()
                    ?.ID ?? Guid.Empty;
            
            // The batch is only saved if at least one movement is produced.
            var batch = new StockMovementBatch()
            {
                Type = StockMovementBatchType.Received,
                TimeStamp = DateTime.Now,
                Notes = "Received on PO"
            };
            
            var records = new List<StockMovement>();

            // Every receive movement from this call shares this transaction ID; each
            // cancelled-requisition transfer pair gets its own new one.
            var transactionID = Guid.NewGuid();

            // Spreads consignment cost by ExTax share: cost 10, consignment ExTax 50, consignment
            // item ExTax total 200 gives 10 + 10 * 50 / 200 = 12.5 per unit.
            var cost = entity.Cost;
            if (!expenseTotalTask.Result.IsEffectivelyEqual(0) && !entity.Qty.IsEffectivelyEqual(0))
            {
                cost += (entity.Cost * entity.Consignment.ExTax) / expenseTotalTask.Result;
            }
            
            // One receive per allocation, tied to the allocation's job and requisition;
            // zero-quantity allocations create nothing.
            foreach (var allocation in allocations)
            {
                if (allocation.Quantity == 0) continue;
                
                // An allocation with an empty requisition ID is treated as having no requisition,
                // so the movement's JobRequisitionItem stays empty.
                var @ref = allocation.JobRequisitionItem.ID == Guid.Empty
                                ? null
                                : allocation.JobRequisitionItem;
                var receiveMovement = CreateReceive(records, entity, location, allocation.Job, @ref, allocation.Quantity, cost, transactionID, employee);
                
                //If the requisition is cancelled, create movements into and out of the job, so the allocation doesn't show up
                if (@ref != null && !@ref.Cancelled.IsEmpty())
                {
                    // The receive movement just built is the holding the transfer pair is created
                    // from, and it is still the last entry in records, so the transfer dates
                    // follow it by one and two ticks.
                    CreateJRICancelledTransfer(receiveMovement, entity, records, @ref, allocation.Quantity, Guid.NewGuid(), employee);
                }
            }

            // The unallocated remainder: Qty 10 with allocations 3 and 4 leaves 3, received
            // against the item's own job with no requisition. Allocations above Qty give a
            // negative balance, which is passed on as the received quantity.
            var balanceremainingqty = entity.Qty - allocations.Sum(x => x.Quantity);
            if (balanceremainingqty != 0)
            {
                //Fire an extra movement into stock
                //Should NOT be into the job
                CreateReceive(records, entity, location, entity.Job, null, balanceremainingqty, cost, transactionID, employee);
            }

            if (records.Any())
            {
                // Saving the batch first gives it the ID that each movement then carries in
                // Batch.ID.
                FindSubStore<StockMovementBatch>().Save(batch, "Received on PO");
                foreach (var movement in records)
                {
                    movement.Batch.ID = batch.ID;
                }
                FindSubStore<StockMovement>().Save(records, "Updated by Purchase Order Modification");
            }

            // The dimension edits above were only used to build the movements; CancelChanges is
            // called on the item once they are saved.
            entity.CancelChanges();
        }
        
        /// <summary>
        /// Writes an issue that carries the cancelled requisition, then a matching receive, both
        /// created from the same holding and linked as one transfer. Both use the plain
        /// entity.Cost, not the consignment-adjusted cost given to the receive.
        /// </summary>
        private static void CreateJRICancelledTransfer(IStockHolding movement, PurchaseOrderItem entity, List<StockMovement> movements, IJobRequisitionItem jri, double qty, Guid transactionID, Guid employeeId)
        {
            var receiveMovement = movements.Count > 0 ? movements[movements.Count - 1] : null;
            var transfermovement = movement.CreateMovement();
            transfermovement.JobRequisitionItem.ID = jri.ID;
            // Dated one tick after the last movement in the list so it sorts after the receive;
            // with an empty list it falls back to ReceivedDate.
            transfermovement.Date = receiveMovement != null ? receiveMovement.Date.AddTicks(1) : entity.ReceivedDate;
            transfermovement.Issued = qty;
            transfermovement.OrderItem.ID = entity.ID;
            transfermovement.Notes = "Internal transfer from cancelled requisition";
            transfermovement.System = true;
            transfermovement.Cost = entity.Cost;
            transfermovement.Employee.ID = employeeId;
            
            var inmovement = movement.CreateMovement();
            // One more tick keeps the receiving half after the issuing half.
            inmovement.Date = transfermovement.Date.AddTicks(1);
            inmovement.Received = qty;
            inmovement.OrderItem.ID = entity.ID;
            inmovement.Notes = "Internal transfer from cancelled requisition";
            inmovement.System = true;
            inmovement.Cost = entity.Cost;
            inmovement.Employee.ID = employeeId;
            
            StockMovement.LinkTransfers(transfermovement, inmovement, transactionID);
            
            movements.Add(transfermovement);
            movements.Add(inmovement);
        }

        /// <summary>
        /// A Delivery movement with the quantity as Received and zero Issued, noted with the item's
        /// PO number.
        /// </summary>
        private static StockMovement CreateReceive(List<StockMovement> movements, PurchaseOrderItem entity, Guid locationid, IJob job,
            IJobRequisitionItem jri, double qty, double cost, Guid transactionID, Guid employeeId)
            => CreateMovement(movements, entity, locationid, job, jri, qty, 0, cost, transactionID,
                StockMovementType.Delivery,
                $"Received on PO {entity.PurchaseOrder.PONumber}", employeeId);

        /// <summary>
        /// Builds one movement from the item's product, style and dimensions, appends it to the
        /// list and returns it so callers can attach follow-on movements.
        /// </summary>
        private static StockMovement CreateMovement(List<StockMovement> movements, PurchaseOrderItem entity, Guid locationid, IJob job,
            IJobRequisitionItem jri, double received, double issued, double cost,
            Guid transactionId, StockMovementType type, string notes, Guid employeeid)
        {
            var prev = movements.Count > 0 ? movements[movements.Count - 1] : null;
            var movementEntity = new StockMovement();
            movementEntity.Transaction = transactionId;
            movementEntity.Product.ID = entity.Product.ID;
            movementEntity.Job.ID = job?.ID ?? Guid.Empty;
            movementEntity.Location.ID = locationid;
            movementEntity.Style.ID = entity.Style.ID;
            movementEntity.Dimensions.CopyFrom(entity.Dimensions);
            // Chains dates to keep list order: with ReceivedDate T the first movement is T, the
            // next T plus 1 tick, and so on.
            movementEntity.Date = prev != null ? prev.Date.AddTicks(1) : entity.ReceivedDate;
            movementEntity.Received = received;
            movementEntity.Issued = issued;
            movementEntity.Employee.ID = Guid.Empty;
            movementEntity.OrderItem.ID = entity.ID;
            movementEntity.Notes = notes;
            movementEntity.Cost = cost;
            movementEntity.Type = type;
            movementEntity.JobRequisitionItem.ID = jri?.ID ?? Guid.Empty;
            movementEntity.Employee.ID = employeeid;
            movements.Add(movementEntity);
            return movementEntity;
        }

        /// <summary>
        /// The inner filter collects the Transaction of every movement linked to this item, and the
        /// outer filter deletes all movements in those transactions, which also takes in transfer
        /// partners sharing a transaction.
        /// </summary>
        private void DeleteStockMovements(PurchaseOrderItem entity)
        {
            // Only Delete the moves associated with the PO
            var moveids = Provider.Query<StockMovement>(
                FilterBuilder.InQuery<StockMovement, Guid, StockMovement>(
                    Filter<StockMovement>.Where(x => x.Transaction),
                    FilterBuilder.IsEqualTo<StockMovement, Guid>(
                        Filter<StockMovement>.Where(x => x.OrderItem.ID),
                        entity.ID),
                    x => x.Transaction
                ),
                Columns.None<StockMovement>().Add(x => x.ID)).ToArray<StockMovement>();

            if (moveids.Length != 0)
            {
                FindSubStore<StockMovement>().Delete(moveids,
                    "Purchase Order Item marked as Unreceived");
            }
        }
    
        /// <summary>
        /// Acts only when ReceivedDate changed in this save; clearing it unreceives, setting it
        /// from MinValue receives, and any other change updates existing movements.
        /// </summary>
        protected override void AfterSave(PurchaseOrderItem entity)
        {
            base.AfterSave(entity);
            
            if (entity.HasOriginalValue(x => x.ReceivedDate))
            {
                if (entity.ReceivedDate.IsEmpty())
                {
                    DeleteStockMovements(entity);
                }
                else
                {
                    // A MinValue original means the item was not received before. The item is
                    // reloaded with LookupFactory's required columns, and movements are built from
                    // that copy, not from the saved entity.
                    if (entity.GetOriginalValue(x => x.ReceivedDate) == DateTime.MinValue)
                    {
                        var item = Provider
                            .Query<PurchaseOrderItem>(
                                FilterBuilder
                                    .IsEqualTo<PurchaseOrderItem, Guid>(
                                        Filter<PurchaseOrderItem>.Where(x => x.ID),
                                        entity.ID),
                                LookupFactory.RequiredColumns<PurchaseOrderItem>()).ToObjects<PurchaseOrderItem>()
                            .FirstOrDefault();
                        if (item != null)
                        {
                            CreateStockMovements(item);
                        }
                    }
                    else
                    {
                        // Only ID, ReceivedDate and Cost are loaded, matching what
                        // UpdateStockMovements reads.
                        var item = Provider.Query<PurchaseOrderItem>(
                                FilterBuilder.IsEqualTo<PurchaseOrderItem, Guid>(
                                    Filter<PurchaseOrderItem>.Where(x => x.ID), entity.ID),
                                Columns.None<PurchaseOrderItem>().Add(x => x.ID).Add(x => x.ReceivedDate)
                                    .Add(x => x.Cost))
                            .ToObjects<PurchaseOrderItem>().FirstOrDefault();
                        if (item != null)
                        {
                            UpdateStockMovements(item);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the requisition ID of the first allocation row found for the item, or Guid.Empty
        /// when it has no allocations.
        /// </summary>
        private Guid GetJobRequisitionID(PurchaseOrderItem entity)
        {
            var jrisdata = Provider.Query<PurchaseOrderItemAllocation>(
                    FilterBuilder.IsEqualTo<PurchaseOrderItemAllocation, Guid>(
                            Filter<PurchaseOrderItemAllocation>.Where(x => x.Item.ID), entity.ID),
                    Columns.Required<PurchaseOrderItemAllocation>())
                .Rows.FirstOrDefault();
            return jrisdata?.Get<PurchaseOrderItemAllocation, Guid>(x => x.JobRequisitionItem.ID) ?? Guid.Empty;
        }

        /// <summary>
        /// Deleting an item also deletes its movements, using the same transaction-based lookup as
        /// unreceiving.
        /// </summary>
        protected override void BeforeDelete(PurchaseOrderItem entity)
        {
            base.BeforeDelete(entity);
            DeleteStockMovements(entity);
        }
    }

}
