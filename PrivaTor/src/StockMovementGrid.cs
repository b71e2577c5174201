/*
 * A stock movement grid with user-selectable columns. Its default column layout comes from
 * StandardColumns, which is public and static, so it can be called without a grid instance.
 */
using System;
using ObmeLor.Core;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.DynamicGrid;

namespace PrivaTor
{
    public class StockMovementGrid : DynamicDataGrid<StockMovement>, IDefaultGrid
    {
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);

            options.SelectColumns = true;
        }
        public override DynamicGridColumns GenerateColumns()
        {
            return StandardColumns();
        }

        /// <summary>
        /// Builds a new column set on every call, so a caller can change the result without
        /// affecting other grids.
        /// </summary>
        public static DynamicGridColumns StandardColumns() {
            DynamicGridColumns columns = new DynamicGridColumns();

            columns.Add<StockMovement>(x => x.Date, width: 120, caption: "Date", format: "dd MMM yyyy HH:mm", alignment: Alignment.MiddleCenter);
            // Related records are shown through their codes or numbers, such as Job.JobNumber and
            // Location.Code, rather than their IDs.
            columns.Add<StockMovement>(x => x.Job.JobNumber, width: 120, caption: "Job Number", format: "", alignment: Alignment.MiddleCenter);
            columns.Add<StockMovement>(x => x.Location.Code, width: 120, caption: "Location", format: "", alignment: Alignment.MiddleCenter);
            columns.Add<StockMovement>(x => x.Product.Code, width: 120, caption: "Product Code", format: "", alignment: Alignment.MiddleCenter);
            // Among these columns, only Product Name is given width 0.
            columns.Add<StockMovement>(x => x.Product.Name, width: 0, caption: "Product Name", format: "", alignment: Alignment.MiddleLeft);
            columns.Add<StockMovement>(x => x.Style.Code, width: 120, caption: "Style", format: "", alignment: Alignment.MiddleCenter);
            columns.Add<StockMovement>(x => x.Dimensions.UnitSize, width: 120, caption: "Size", format: "", alignment: Alignment.MiddleCenter);
            // Quantities use F2, two fixed decimals, so 3 shows as 3.00. Cost uses C2, which
            // formats currency with two decimals according to the current culture.
            columns.Add<StockMovement>(x => x.Received, width: 70, caption: "Received", format: "F2", alignment: Alignment.MiddleRight);
            columns.Add<StockMovement>(x => x.Issued, width: 70, caption: "Issued", format: "F2", alignment: Alignment.MiddleRight);
            columns.Add<StockMovement>(x => x.Cost, width: 70, caption: "Cost", format: "C2", alignment: Alignment.MiddleRight);
            columns.Add<StockMovement>(x => x.Employee.Code, width: 120, caption: "Employee", format: "", alignment: Alignment.MiddleCenter);
            columns.Add<StockMovement>(x => x.Type, width: 120, caption: "Type", format: "", alignment: Alignment.MiddleCenter);

            return columns;
        }
    }
}
