/*
 * Item-list grid of custom importer settings whose editor handler turns the Script column into a
 * script editor that opens an editing window.
 */
using System;
using System.Linq;

using Selnoto.Classes;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor;

public class CustomImporterSettingsGrid: DynamicItemsListGrid<CustomImporterSettings>
{
    private void CustomImporterSettingsGrid_OnCustomiseEditor(IDynamicEditorForm sender, CustomImporterSettings[]? items, DynamicGridColumn column, BaseEditor editor)
    {
        var item = items?.FirstOrDefault();
        // Without a first item there is nothing to bind the window to, so the editor is left
        // unchanged.
        if (item is null)
        {
            return;
        }

        if (column.ColumnName == "Script")
        {
            if (editor is ScriptEditor script)
            {
                script.Type = ScriptEditorType.Additional_Scripts;
                script.OnEditorClicked += () =>
                {
                    // An empty or whitespace script opens with the item's default script; on OK
                    // the new text goes both to the form editor and onto the item.
                    var window = new ScriptEditorWindow(item.Script.NotWhiteSpaceOr() ?? item.DefaultScript());
                    if (window.ShowDialog() == true)
                    {
                        sender.SetEditorValue(column.ColumnName, window.Script);
                        item.Script = window.Script;
                    }
                };
            }
        }
    }
}
