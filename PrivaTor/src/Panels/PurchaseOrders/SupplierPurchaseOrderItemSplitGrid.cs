/*
 * Lists split rows in an in-memory grid that is edited directly in its cells. Each edited split
 * quantity is clamped into the range from zero to the row's current quantity before the base
 * handler runs. A reload first loads the linked job and requisition fields onto the items for the
 * requested columns.
 */
using System;
using System.Collections.Generic;

using ObmeLor.Core;
using ObmeLor.Clients;
using ObmeLor.DynamicGrid;

using Selnoto.Classes;


namespace PrivaTor.Panels.PurchaseOrders
{
    class SupplierPurchaseOrderItemSplitGrid : DynamicItemsListGrid<SupplierPurchaseOrderItemSplit>
    {
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            // Clearing drops the base options, so only direct editing is left turned on.
            options.Clear();
            options.DirectEdit = true;
        }

        /// <summary>
        /// Only this column's Property name is used, to find the split quantity in the change set.
        /// </summary>
        private readonly Column<SupplierPurchaseOrderItemSplit> SplitQuantityColumn = new Column<SupplierPurchaseOrderItemSplit>(x => x.SplitQuantity);

        public override DynamicGridColumns GenerateColumns()
        {
            return ExtractColumns(Columns.None<SupplierPurchaseOrderItemSplit>()
                .Add(x => x.Job.JobNumber)
                .Add(x => x.JobRequisitionItem.Requisition.Number)
                .Add(x => x.JobRequisitionItem.Requisition.Description)
                .Add(x => x.CurrentQuantity)
                .Add(x => x.SplitQuantity)
            );
        }

        protected override void OnAfterEditorValueChanged(DynamicEditorGrid grid, SupplierPurchaseOrderItemSplit[] items, AfterEditorValueChangedArgs args, Dictionary<string, object> changes)
        {
            // Only a double value is handled. With a current quantity of 10, a typed -3 becomes 0
            // and a typed 12 becomes 10. Values within range are kept as typed.
            if (changes.TryGetValue(SplitQuantityColumn.Property, out object vSplitQuantity) && vSplitQuantity is double splitQuantity)
            {
                foreach (var item in items)
                {
                    // The corrections are made under MonitorChanges with the same changes
                    // dictionary, so they go to the base handler together with the edit.
                    CoreUtils.MonitorChanges(item, () =>
                    {
                        if (splitQuantity < 0)
                        {
                            item.SplitQuantity = 0;
                        }
                        else if (splitQuantity > item.CurrentQuantity)
                        {
                            item.SplitQuantity = item.CurrentQuantity;
                        }
                    }, changes);
                }
            }
            base.OnAfterEditorValueChanged(grid, items, args, changes);
        }

        protected override void Reload(Filters<SupplierPurchaseOrderItemSplit> criteria, Columns<SupplierPurchaseOrderItemSplit> columns, ref SortOrder<SupplierPurchaseOrderItemSplit> sort, System.Threading.CancellationToken token, Action<CoreTable, Exception> action)
        {
            // The foreign properties must be on the items before the base reload reads those
            // columns from them.
            Items.LoadForeignProperties(columns);
            base.Reload(criteria, columns, ref sort, token, action);
        }
    }
}
