/*
 * Lists the contacts of the supplier assigned to the Supplier property, with adding, editing,
 * deleting and column selection. Every reload adds a restriction to that supplier, and new
 * contacts come pre-linked to it. The supplier link column gets no editor, so it can't be changed
 * in the grid. Supplier must be set before the grid reloads or creates items, since both read
 * Supplier.ID directly.
 */
using System;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using System.Threading;
using System.Windows;
using ObmeLor.Clients;

namespace PrivaTor
{
    public class SupplierContactGrid : DynamicDataGrid<SupplierContact>, ISupplierGrid
    {
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.AddRows = true;
            options.EditRows = true;
            options.SelectColumns = true;
            options.DeleteRows = true;
        }

        public Supplier Supplier { get; set; }

        protected override void Reload(Filters<SupplierContact> criteria, Columns<SupplierContact> columns, ref SortOrder<SupplierContact> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            // Appends the supplier restriction to whatever criteria the caller already passed in.
            criteria.Add(CoreUtils.LinkValid(Filter<SupplierContact>.Where(x => x.Supplier), Supplier.ID));
            base.Reload(criteria, columns, ref sort, token, action);
        }

        public override SupplierContact CreateItem()
        {
            var item = base.CreateItem();
            // The ID is set first, then Synchronise fills the link's other fields from the same
            // supplier.
            item.Supplier.ID = Supplier.ID;
            item.Supplier.Synchronise(Supplier);
            return item;
        }

        protected override BaseEditor GetEditor(object item, DynamicGridColumn column)
        {
            // A NullEditor keeps the supplier link out of the editor.
            if (column.ColumnName.Equals("Supplier.ID"))
                return new NullEditor();
            return base.GetEditor(item, column);
        }

        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            // Adding is refused with a message while the supplier has no ID, such as when it has
            // not been saved yet.
            if (Supplier.ID == Guid.Empty)
            {
                MessageBox.Show("Please select a Supplier first!");
                return;
            }
            // The direct-edit flag is always passed as false, whatever the caller asked for.
            base.DoAdd(false);
        }
    }
}
