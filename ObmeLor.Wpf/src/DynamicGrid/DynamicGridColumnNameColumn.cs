/*
 * Shows the ColumnName field of a column definition as a Syncfusion text column in both the flat
 * and the tree grid, with wrapping turned off. Editable returns false, so the grid reports the
 * column as not editable.
 */
using ObmeLor.Core;

using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.TreeGrid;

using System.Windows;

namespace ObmeLor.DynamicGrid
{
    public class DynamicGridColumnNameColumn : DynamicGridEditorColumn<DynamicColumnNameEditor, GridTextColumn, TreeGridTextColumn>
    {
        protected override void Configure(GridTextColumn column, DynamicColumnNameEditor editor)
        {
            column.TextWrapping = TextWrapping.NoWrap;
        }
        protected override void Configure(TreeGridTextColumn column, DynamicColumnNameEditor editor)
        {
            column.TextWrapping = TextWrapping.NoWrap;
        }

        public DynamicGridColumnNameColumn(DynamicGridColumn definition) : base(definition)
        {
        }

        public override bool Editable
        {
            get
            {
                return false;
            }
        }
    }
}
