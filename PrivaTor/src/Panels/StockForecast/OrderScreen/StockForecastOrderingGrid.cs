/*
 * Defines the row type and grid for a job ordering list in which only the order quantity can be
 * changed. Each item carries a description, two hidden job identifiers and the required quantity.
 * The grid shows three columns, edits in its cells, and makes every column except Quantity
 * read-only when its editor is customised.
 */
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

using System;

using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PrivaTor.Panels.StockForecast.OrderScreen
{
    public class StockForecastOrderingJobItem : BaseObject
    {
        [EditorSequence(1)]
        [TextBoxEditor(Editable = Editable.Disabled)]
        public string Description { get; set; }

        /// <summary>
        /// NullEditor keeps both identifiers out of the editor; they travel with each row but are
        /// neither shown as columns nor edited.
        /// </summary>
        [NullEditor]
        public Guid JobID { get; set; }

        [NullEditor]
        public Guid JobRequiID { get; set; }

        [EditorSequence(2)]
        [DoubleEditor(Editable = Editable.Disabled)]
        public double RequiredQuantity { get; set; }

        [EditorSequence(2)]
        [DoubleEditor]
        public double Quantity { get; set; }
    }

    public class StockForecastOrderingJobGrid : DynamicItemsListGrid<StockForecastOrderingJobItem>
    {
        
        private class UIComponent : DynamicGridGridUIComponent<StockForecastOrderingJobItem>
        {

            public StockForecastOrderingJobGrid Grid { get; set; }
            public UIComponent(StockForecastOrderingJobGrid grid)
            {
                Grid = grid;
                Parent = grid;
            }

            protected override Brush GetCellBackground(CoreRow row, DynamicColumnBase column)
            {
                // Return regular; handles hover, selected, etc
                return base.GetCellBackground(row, column);
            }
        }

        /// <summary>
        /// Clearing the options after the base call drops whatever the base enabled, so DirectEdit
        /// is the only option this grid sets and editing happens in the cells.
        /// </summary>
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.Clear();
            options.DirectEdit = true;
        }

        protected override IDynamicGridUIComponent<StockForecastOrderingJobItem> CreateUIComponent()
        {
            return new UIComponent(this);
        }
        protected override DynamicGridColumns LoadColumns()
        {
            var columns = new DynamicGridColumns<StockForecastOrderingJobItem>();

            columns.Add(_ => _.Description, 0, "Description", alignment: Alignment.MiddleLeft);
            columns.Add(_ => _.RequiredQuantity, 70, "Req. Qty.");
            columns.Add(_ => _.Quantity, 70, "Qty.");

            return columns;
        }

        protected override void CustomiseEditor(IDynamicEditorForm form, StockForecastOrderingJobItem[] items, DynamicGridColumn column, BaseEditor editor)
        {

            base.CustomiseEditor(form, items, column, editor);

            // The column is matched by the Quantity property's name, so only Quantity ends up
            // editable. Every other column is set to Disabled here, whatever its attribute says.
            if (new Column<StockForecastOrderingJobItem>(_ => _.Quantity).IsEqualTo(column.ColumnName))
            {
                column.Editor.Editable = Editable.Enabled;
            }
            else
            {
                column.Editor.Editable = Editable.Disabled;
            }
        }
    }
}
