/*
 * Text column for dynamic grids that wraps long text onto several lines, applying the same setting
 * to both the flat grid column and the tree-grid column; the editor argument is not used.
 */
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Core;
using ObmeLor.Scripting;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.TreeGrid;
namespace ObmeLor.DynamicGrid
{
    public class DynamicGridTextBoxColumn : DynamicGridEditorColumn<TextBoxEditor, GridTextColumn, TreeGridTextColumn>
    {
        protected override void Configure(GridTextColumn column, TextBoxEditor editor)
        {
            column.TextWrapping = TextWrapping.Wrap;
        }

        protected override void Configure(TreeGridTextColumn column, TextBoxEditor editor)
        {
            column.TextWrapping = TextWrapping.Wrap;
        }

        public DynamicGridTextBoxColumn(DynamicGridColumn definition) : base(definition)
        {

        }
    }
}
