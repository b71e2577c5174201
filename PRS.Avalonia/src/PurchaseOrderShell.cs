/*
 * Wraps a purchase order record for display and editing in the Avalonia client. ConfigureColumns
 * maps each named column to a path on the PurchaseOrder entity, including fields reached through
 * the linked Supplier and Category. Each property reads or writes the value under that same name
 * through Get and Set. Dates and the received and unreceived amounts are read-only here, while
 * supplier, category, notes and description can be changed.
 */
using Selnoto.Classes;
using ObmeLor.Avalonia;
using System;

namespace PRS.Avalonia
{
    public class PurchaseOrderShell : ObmeLor.Avalonia.Shell<PurchaseOrderModel, Selnoto.Classes.PurchaseOrder>
    {
        /// <summary>
        /// Each key string passed to Get or Set matches a name given to Map in ConfigureColumns, so
        /// keep both sides in step when renaming a column.
        /// </summary>
        public String PONumber => Get<String>("PONumber");

        /// <summary>
        /// SupplierID and SupplierName are set independently; nothing in this class updates the
        /// name when the ID changes, and the same holds for CategoryID and CategoryCode.
        /// </summary>
        public Guid SupplierID { get => Get<Guid>("SupplierID"); set => Set(value, true, "SupplierID"); }
        
        public Guid CategoryID { get => Get<Guid>("CategoryID"); set => Set(value, true, "CategoryID"); }

        public String CategoryCode { get => Get<String>("CategoryCode"); set => Set(value, true, "CategoryCode"); }

        public String SupplierName { get => Get<String>("SupplierName"); set => Set(value, true, "SupplierName"); }

        public String[] Notes { get => Get<String[]>("Notes"); set => Set(value, true, "Notes"); }

        public String Description { get => Get<String>("Description"); set => Set(value, true, "Description"); }

        public DateTime DueDate => Get<DateTime>("DueDate");

        public DateTime IssuedDate => Get<DateTime>("IssuedDate");

        public double Received => Get<Double>("Received");

        public Double Unreceived => Get<Double>("Unreceived");


        public DateTime ClosedDate => Get<DateTime>("ClosedDate");

        public DateTime CancelledDate => Get<DateTime>("CancelledDate");

        protected override void ConfigureColumns(ShellColumns<PurchaseOrderModel, PurchaseOrder> columns)
        {
            columns.
                Map("PONumber", x => x.PONumber).
                Map("Description", x => x.Description).
                Map("SupplierID", x => x.Supplier.ID).
                Map("SupplierName", x => x.Supplier.Name).
                Map("Notes", x => x.Notes).
                Map("DueDate", x => x.DueDate).
                Map("IssuedDate", x => x.IssuedDate).
                Map("ClosedDate", x => x.ClosedDate).
                Map("CancelledDate", x => x.CancelledDate).
                Map("Unreceived", x => x.Unreceived).
                Map("Received", x => x.Received).
                Map("CategoryID", x => x.Category.ID).
                Map("CategoryCode", x => x.Category.Code);
        }

        public override string[] TextSearchValues()
        {
            // Only the order number and supplier name are offered for text search; description and
            // notes are mapped but not searched.
            return [PONumber, SupplierName];
        }
    }
}
