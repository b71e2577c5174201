/*
 * Shows an enum lookup as a combo box whose items are the editor's values for this column, put
 * into a data table. The table's first column is the stored value and its Display column is the
 * shown text.
 */
using ObmeLor.Core;
using Syncfusion.UI.Xaml.Grid;

namespace ObmeLor.DynamicGrid;

public class DynamicGridEnumLookupColumn : DynamicGridComboBoxColumn<EnumLookupEditor>
{
    protected override void Configure(GridComboBoxColumn column, EnumLookupEditor editor)
    {
        var table = editor.Values(Definition.ColumnName).ToDataTable();
        
        column.SelectedValuePath = table.Columns[0].ColumnName;
        column.DisplayMemberPath = "Display";
        column.ItemsSource = table.DefaultView;
    }
    
    public DynamicGridEnumLookupColumn(DynamicGridColumn definition) : base(definition) { }
}
