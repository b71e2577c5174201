/*
 * Shows the relocation rows in two columns, a numbered column and a description. A nested UI
 * component draws the number cells in bold and leaves every other cell's font weight to the base
 * grid.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;

using Syncfusion.UI.Xaml.Grid;

namespace PrivaTor.Panels.Products.Locations
{
    public class StockHoldingRelocationGrid : JobRequisitionItemSelectionGrid<StockHoldingRelocationItem>
    {
        public override DynamicGridColumns GenerateColumns()
        {
            DynamicGridColumns result = new DynamicGridColumns();
            // The "#" column holds the "1. ", "2. " labels that the window gives only to rows for
            // job requisition items.
            result.Add<StockHoldingRelocationItem>(x => x.ItemNumber, 50, "#", "", Alignment.MiddleRight);
            result.Add<StockHoldingRelocationItem>(x => x.Text, 0, "Description", "", Alignment.MiddleCenter);
            return result;
        }
        
        protected override IDynamicGridUIComponent<StockHoldingRelocationItem> CreateUIComponent()
        {
            return new UIComponent(this);
        }
        
        private class UIComponent : JobRequisitionItemSelectionGrid<StockHoldingRelocationItem>.UIComponent
        {
            /// <summary>
            /// Built from the same ItemNumber expression as the column, so its name can be matched
            /// against each cell's column name.
            /// </summary>
            private Column<StockHoldingRelocationItem> ItemNumberColumn =
                new(x => x.ItemNumber);

            public UIComponent(JobRequisitionItemSelectionGrid<StockHoldingRelocationItem> grid) : base(grid)
            {
            }

            /// <summary>
            /// Only cells of the ItemNumber column get FontWeights.Bold. Other cells, and columns
            /// that are not DynamicGridColumn, fall through to the base weight.
            /// </summary>
            protected override FontWeight? GetCellFontWeight(CoreRow row, DynamicColumnBase column)
            {
                if (column is DynamicGridColumn c && ItemNumberColumn.IsEqualTo(c.ColumnName))
                {
                    return FontWeights.Bold;
                }
                return base.GetCellFontWeight(row, column);
            }
        }
    }
}
