/*
 * Editor grid for additional tables that allows adding, editing and deleting rows.
 */
using System;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf.DynamicGrid.Controls;

namespace ObmeLor.Wpf.Dashboard.Editor;

class DynamicDashboardAdditionalTableGrid : DynamicItemsListGrid<DynamicDashboardAdditionalTableEditItem>
{
    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        options.AddRows = true;
        options.EditRows = true;
        options.DeleteRows = true;
    }
    
    protected override void CustomiseEditor(IDynamicEditorForm form, DynamicDashboardAdditionalTableEditItem[] items, DynamicGridColumn column, BaseEditor editor)
    {
        base.CustomiseEditor(form, items, column, editor);
        
        // Edits target the first of the selected items.
        var item = items[0];

        if (column.ColumnName == "Script" && editor is ScriptEditor scriptEditor)
        {
            // Makes the Script field a button that opens a separate window instead of inline text.
            scriptEditor.Type = ScriptEditorType.Button;
            scriptEditor.OnEditorClicked += () =>
            {
                // Opens with the item's script, or the DefaultScript template when it is blank; on
                // OK the text goes to both the form and the item.
                var window = new ScriptEditorWindow( item.Script.NotWhiteSpaceOr(null) ?? DynamicDashboardAdditionalTable.DefaultScript());
                if (window.ShowDialog() == true)
                {
                    form.SetEditorValue(column.ColumnName, window.Script);
                    item.Script = window.Script;
                }
            };
        }
    }
}
