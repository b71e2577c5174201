/*
 * Configures how purchase orders and their items are chosen in lookups, and defines the reference
 * type other entities use to point at a purchase order. Each lookup class declares the columns it
 * fetches, returns no filter, and sets a sort order. The item lookup also builds each entry's
 * display text from fetched values and lists the extra columns it requires, including dimension
 * data. PurchaseOrderLink keeps the order number, supplier, closed date and category alongside the
 * ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;

using ObmeLor.Core;
using ObmeLor.Clients;
using ObmeLor.Integration;

namespace Selnoto.Classes
{
    public class PurchaseOrderItemLookups : EntityLookup<PurchaseOrderItem>
    {
        /// <summary>
        /// FormatLookup reads "ID", "PurchaseOrder.PONumber", "Qty" and "Description" from the
        /// fetched values. Removing or renaming those columns here makes its dictionary indexing
        /// throw KeyNotFoundException.
        /// </summary>
        public override Columns<PurchaseOrderItem> DefineColumns()
        {
            return Columns.None<PurchaseOrderItem>()
                .Add(x => x.ID, 
                    x => x.PurchaseOrder.PONumber,
                    x => x.Product.Code,
                    x => x.Description,
                    x => x.Qty, 
                    x => x.ExTax,
                    x => x.TaxCode.ID,
                    x => x.TaxCode.Code,
                    x => x.TaxCode.Description,
                    x => x.TaxCode.Rate,
                    x => x.TaxRate,
                    x => x.IncTax
                );
        }

        /// <summary>
        /// object.Equals compares the boxed Guid by value. A blank ID gives an empty string.
        /// Otherwise, order PO100 with Qty 3 and Description Bolt displays as "PO100: 3 x Bolt".
        /// </summary>
        public override string FormatLookup(Dictionary<string, object> values, IEnumerable<string> exclude)
        {
            if (!Equals(values["ID"], Guid.Empty))
            {
                return $"{values["PurchaseOrder.PONumber"]}: {values["Qty"]} x {values["Description"]}";
            }

            return "";
        }

        public override Filter<PurchaseOrderItem>? DefineFilter()
        {
            return null;
        }

        /// <summary>
        /// Sorting by order number and then by Created keeps each order's items together, in the
        /// order they were created.
        /// </summary>
        public override SortOrder<PurchaseOrderItem> DefineSortOrder()
        {
            return new SortOrder<PurchaseOrderItem>(x => x.PurchaseOrder.PONumber).ThenBy(x => x.Created);
        }

        /// <summary>
        /// The base required columns plus the listed order, product, job, receipt and consignment
        /// fields are passed to Dimensions.AddDimensionsColumns, which adds the Dimensions data
        /// columns. StockLocation.ID is appended to the result it returns.
        /// </summary>
        public override Columns<PurchaseOrderItem> RequiredColumns()
        {
            return Dimensions.AddDimensionsColumns(base.RequiredColumns()
                    .Add<string>(x => x.PurchaseOrder.PONumber)
                    .Add<double>(x => x.Qty)
                    .Add<double>(x => x.Cost)
                    .Add<Guid>(x => x.Product.ID)
                    .Add<Guid>(x => x.Style.ID)
                    .Add<Guid>(x => x.Job.ID)
                    .Add<DateTime>(x => x.ReceivedDate)
                    .Add<Guid>(x => x.Consignment.ID)
                    .Add<double>(x => x.Consignment.ExTax)
                    , x => x.Dimensions, Selnoto.Classes.Dimensions.ColumnsType.Data)
                .Add<Guid>(x => x.StockLocation.ID);
        }
    }

    public class PurchaseOrderLink : EntityLink<PurchaseOrder>
    {
        [LookupEditor(typeof(PurchaseOrder))]
        public override Guid ID
        {
            get => GetValue(ref _ID);
            set => SetValue(ref _ID, value);
        }

        private Guid _ID;

        /// <summary>
        /// The order and supplier codes have hidden editors, so they are carried with the link but
        /// not edited through it.
        /// </summary>
        [CodeEditor(Visible = Visible.Hidden, Editable = Editable.Hidden)]
        public string PONumber
        {
            get => GetValue(ref _poNumber);
            set => SetValue(ref _poNumber, value);
        }

        private string _poNumber;

        [NullEditor]
        public DateTime ClosedDate
        {
            get => GetValue(ref _closedDate);
            set => SetValue(ref _closedDate, value);
        }

        private DateTime _closedDate;

        [CodeEditor(Visible = Visible.Hidden, Editable = Editable.Hidden)]
        public string SupplierCode
        {
            get => GetValue(ref _supplierCode);
            set => SetValue(ref _supplierCode, value);
        }

        private String _supplierCode;

        [RequiredColumn]
        public SupplierLink Supplier
        {
            get => GetValue(ref _supplier);
            set => SetValue(ref _supplier, value);
        }

        private SupplierLink _supplier;

        /// <summary>
        /// This alias reads through to Supplier, and its setter ignores the assigned value.
        /// Anything written through SupplierLink has to be written to Supplier instead to take
        /// effect.
        /// </summary>
        [NullEditor]
        [Obsolete("Replaced with Supplier")]
        [ObsoleteProperty("Supplier")]
        public SupplierLink SupplierLink
        {
            get => Supplier;
            set { }
        }

        [NullEditor]
        public PurchaseOrderCategoryLink Category
        {
            get => GetValue(ref _category);
            set => SetValue(ref _category, value);
        }

        private PurchaseOrderCategoryLink _category;
    }

    /// <summary>
    /// The lookup fetches the order ID, number and supplier name, and sorts by PONumber.
    /// </summary>
    public class PurchaseOrderLookups : EntityLookup<PurchaseOrder>
    {
        public override Columns<PurchaseOrder> DefineColumns()
        {
            return Columns.None<PurchaseOrder>()
                .Add(x => x.ID, x => x.PONumber, x => x.Supplier.Name);
        }


        public override Filter<PurchaseOrder>? DefineFilter()
        {
            return null;
        }

        public override SortOrder<PurchaseOrder>? DefineSortOrder()
        {
            return new SortOrder<PurchaseOrder>(x => x.PONumber);
        }
    }
}
