/*
 * Lists stock-take lines in an in-memory item grid. Its columns cover location, product,
 * dimensions, job, style, requisition, the original and counted quantities, and notes. Adding a
 * row always asks the base grid to open its editor on direct edit.
 */
using System.Windows.Controls;
using System.Windows;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using ObmeLor.DynamicGrid;

namespace PrivaTor
{
    public class StockTakeHoldingGrid : DynamicItemsListGrid<StockTakeHolding>
    {
        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            // The caller's openEditorOnDirectEdit value is ignored; true is passed in every case.
            base.DoAdd(true);
        }


        protected override DynamicGridColumns LoadColumns()
        {
            DynamicGridColumns columns = new DynamicGridColumns();
            columns.Add<StockTakeHolding>(x => x.Location.Code, 150, "Location Code", "", Alignment.MiddleCenter);
            columns.Add<StockTakeHolding>(x => x.Product.Code, 100, "Product Code", "", Alignment.MiddleCenter);
            columns.Add<StockTakeHolding>(x => x.Product.Name, 0, "Product Name", "", Alignment.MiddleCenter);
            columns.Add<StockTakeHolding>(x => x.Dimensions.UnitSize, 80, "Dimensions Unit", "", Alignment.MiddleCenter);
            columns.Add<StockTakeHolding>(x => x.Job.JobNumber, 80, "Job Number", "", Alignment.MiddleCenter);
            columns.Add<StockTakeHolding>(x => x.Job.Name, 80, "Job Name", "", Alignment.MiddleCenter);
            columns.Add<StockTakeHolding>(x => x.Style.Description, 80, "Style", "", Alignment.MiddleCenter);
            columns.Add<StockTakeHolding>(x => x.RequisitionDescription, 200, "Requisition", "", Alignment.MiddleLeft);
            columns.Add<StockTakeHolding>(x => x.OriginalQty, 80, "Original Qty", "", Alignment.MiddleCenter);
            // The column headed Actual Qty shows NewQty, the value the user edits, next to the
            // read-only OriginalQty.
            columns.Add<StockTakeHolding>(x => x.NewQty, 80, "Actual Qty", "", Alignment.MiddleCenter);
            columns.Add<StockTakeHolding>(x => x.Notes, 200, "Notes (Optional)", "", Alignment.MiddleCenter);

            return columns;
        }
    }
}
