/*
 * Reacts to a consignment's warehouse arrival date. Documents attached to the consignment are
 * linked to the purchase order of its first item. The stock movements of all its order items are
 * then grouped into a new Adjustment batch, which also receives those documents.
 * SavePurchaseOrderDocuments creates the missing purchase order links and returns every document
 * ID for the batch step.
 */
namespace Selnoto.Stores
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using ObmeLor.Core;

    public class ConsignmentStore : BaseStore<Selnoto.Classes.Consignment>
    {
        protected override void BeforeSave(Selnoto.Classes.Consignment entity)
        {
            base.BeforeSave(entity);
        }

        protected override void AfterSave(Selnoto.Classes.Consignment entity)
        {
            base.AfterSave(entity);

            // DateTime.MinValue means no arrival has been recorded, so there is nothing to do.
            if (entity.ActualWarehouseArrival == DateTime.MinValue)
            {
                return;
            }
            
            // This stops only when the arrival date changed from an earlier non-empty value. The
            // method goes on both when the date was first set in this save and when the date field
            // was not changed at all. That is why the batch check further down guards against a
            // second batch.
            if (entity.HasOriginalValue(x => x.ActualWarehouseArrival) &&
                entity.GetOriginalValue<Selnoto.Classes.Consignment, DateTime>("ActualWarehouseArrival") != DateTime.MinValue)
            {
                return;
            }

            var items = Provider.Query<Selnoto.Classes.PurchaseOrderItem>(
                FilterBuilder.IsEqualTo(Filter<Selnoto.Classes.PurchaseOrderItem>.Where(x => x.Consignment.ID), entity.ID),
                Columns.None<Selnoto.Classes.PurchaseOrderItem>().Add(
                    x => x.ID,
                    x => x.PurchaseOrder.ID
                )
            );

            var firstRow = items.Rows.FirstOrDefault();
            if (firstRow == null)
            {
                return;
            }

            var documentIDs = new List<Guid>();

            // Only the first item's purchase order receives the document links.
            var purchaseOrderID = firstRow.Get<Selnoto.Classes.PurchaseOrderItem, Guid>(x => x.PurchaseOrder.ID, true);

            var consignmentDocuments = Provider.Query<Selnoto.Classes.ConsignmentDocument>(
                FilterBuilder.IsEqualTo(Filter<Selnoto.Classes.ConsignmentDocument>.Where(x => x.Entity.ID), entity.ID),
                Columns.None<Selnoto.Classes.ConsignmentDocument>().Add(x => x.Document.ID)
            );
            
            if (consignmentDocuments.Rows.Any())
            {
                documentIDs = SavePurchaseOrderDocuments(consignmentDocuments, purchaseOrderID);
            }

            var stockMovementRows = Provider.Query<Selnoto.Classes.StockMovement>(
                FilterBuilder.InList(
                    Filter<Selnoto.Classes.StockMovement>.Where(x => x.OrderItem.ID),
                    items.Rows.Select(x => x.Get<Selnoto.Classes.PurchaseOrderItem, Guid>(y => y.ID, true))
                        .ToArray()
                ),
                Columns.None<Selnoto.Classes.StockMovement>()
                    .Add(
                        x => x.ID,
                        x => x.Notes,
                        x => x.Batch.ID
                    )
            );

            if (!stockMovementRows.Rows.Any())
            {
                return;
            }

            // Only the first movement's batch is checked; the other movements are assumed to match
            // it.
            var batchid = stockMovementRows.Rows.First().Get<Selnoto.Classes.StockMovement, Guid>(x => x.Batch.ID, true);

            if (batchid != Guid.Empty)
            {
                // Stock movements batch already exists... no point adding another one
                return;
            }
            
            var stockMovementBatch = new Selnoto.Classes.StockMovementBatch();
            stockMovementBatch.Type = Classes.StockMovementBatchType.Adjustment;

            // The batch is saved first so its ID exists before it is assigned to the movements and
            // documents.
            Provider.Save(stockMovementBatch);

            var stockMovements = new List<Selnoto.Classes.StockMovement>();
            foreach (var movement in stockMovementRows.ToObjects<Selnoto.Classes.StockMovement>())
            {
                movement.Batch.ID = stockMovementBatch.ID;
                movement.Employee.ID = entity.Employee.ID;
                // For example, Notes "Received" becomes "Received / Consignment 42" when the
                // consignment Number is 42.
                movement.Notes += " / Consignment " + entity.Number;

                stockMovements.Add(movement);
            }
            
            Provider.Save(stockMovements);
            
            var stockMovementDocuments = new List<Selnoto.Classes.StockMovementBatchDocument>();
            foreach (var documentID in documentIDs)
            {
                stockMovementDocuments.Add(
                    new Selnoto.Classes.StockMovementBatchDocument
                    {
                        Entity = { ID = stockMovementBatch.ID },
                        Document = { ID = documentID }
                    }
                );
            }
            
            Provider.Save(stockMovementDocuments);
        }

        /// <summary>
        /// Returns the ID of every document row in the table, in table order. A document that
        /// already appears in any PurchaseOrderDocument, matched on Document.ID alone, is not
        /// linked again, but its ID is still returned so the stock batch receives it.
        /// </summary>
        private List<Guid> SavePurchaseOrderDocuments(CoreTable table, Guid purchaseOrderID)
        {
            var documentIDs = new List<Guid>();
            
            var purchaseOrderDocuments = new List<Selnoto.Classes.PurchaseOrderDocument>();
            foreach (var row in table.Rows)
            {
                var documentID = row.Get<Selnoto.Classes.ConsignmentDocument, Guid>(x => x.Document.ID, true);
                
                documentIDs.Add(documentID);

                var purchaseOrderDocument = new Selnoto.Classes.PurchaseOrderDocument();
                purchaseOrderDocument.Document.ID = documentID;
                purchaseOrderDocument.Entity.ID = purchaseOrderID;

                if (Provider.Query<Selnoto.Classes.PurchaseOrderDocument>(
                         FilterBuilder.IsEqualTo(Filter<Selnoto.Classes.PurchaseOrderDocument>.Where(x => x.Document.ID), documentID),
                         Columns.None<Selnoto.Classes.PurchaseOrderDocument>().Add(x => x.ID)).Rows.Count == 0)
                {
                    purchaseOrderDocuments.Add(purchaseOrderDocument);
                }
            }
            
            // Skips the save call when every document was already linked.
            if (purchaseOrderDocuments.Any())
            {
                Provider.Save(purchaseOrderDocuments);
            }

            return documentIDs;
        }
    }
}
