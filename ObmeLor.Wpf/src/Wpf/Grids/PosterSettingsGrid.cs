/*
 * Adds a click handler to the Script column's editor in a poster settings grid, so that editing
 * the script opens a C# script window instead of an inline editor. When the window is accepted,
 * the script is written back to both the form and the first edited item. ScriptEnabled is then set
 * from whether the script has any text.
 */
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using System.Linq;

namespace ObmeLor.Wpf.Grids;

public class PosterSettingsGrid<TPosterSettings> : DynamicItemsListGrid<TPosterSettings> where TPosterSettings: PosterSettings, new()
{
    public PosterSettingsGrid() : base()
    {
        OnCustomiseEditor += PosterSettingsGrid_OnCustomiseEditor;
    }

    private void PosterSettingsGrid_OnCustomiseEditor(IDynamicEditorForm sender, TPosterSettings[] items, DynamicGridColumn column, BaseEditor editor)
    {
        TPosterSettings? settings = items?.FirstOrDefault();
        // Only the first item is used, and with no items the editor is left unchanged.
        if (settings == null) return;
        if (column.ColumnName == "Script")
        {
            if (editor is ScriptEditor sEditor)
            {
                // The entity type is resolved once, when the editor is customised. Each click
                // reuses it to build the default script that is shown when Script is blank.
                var tPostable = CoreUtils.GetEntity(settings.PostableType);
                sEditor.Type = ScriptEditorType.Script;
                sEditor.OnEditorClicked += () =>
                {
                    ScriptEditorWindow dlg = new(settings.Script.NotWhiteSpaceOr(null) ?? settings.DefaultScript(tPostable), SyntaxLanguage.CSharp, "ScriptEditor");
                    if (dlg.ShowDialog() ?? false)
                    {
                        sender.SetEditorValue(column.ColumnName, dlg.Script);
                        settings.Script = dlg.Script;
                        // Clearing the script in the window therefore also turns ScriptEnabled
                        // off, and the form is updated so it matches the item.
                        settings.ScriptEnabled = !settings.Script.IsNullOrWhiteSpace();
                        sender.SetEditorValue(nameof(settings.ScriptEnabled), settings.ScriptEnabled);
                    }
                };
                
            }
        }
    }
}
