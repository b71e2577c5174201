/*
 * A grid of WebStyle records whose CSS is edited in a script editor, opened from an image action
 * column or by double-clicking a single selected row. Saves from the grid or from the editor also
 * write each style to a local .css file when a version check passes.
 */
using System;
using System.IO;
using System.Linq;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using PRS.Shared;
using Lucide = PRS.Shared.Lucide;

namespace PRSServer.Forms.WebStyles;

public class WebStyleGrid : DynamicDataGrid<WebStyle>
{

    public WebStyleGrid()
    {
        ActionColumns.Add(new DynamicImageColumn(Lucide.css, EditStyleAction));
        OnAfterSave += (_, items) =>
        {
            foreach (var style in items.Cast<WebStyle>())
            {
                SaveToLocalFolder(style);
            }
        }; 
        OnDoubleClick += (_, args) =>
        {
            // The double-click is marked handled even when it opens nothing.
            if (SelectedRows.Length == 1)
            {
                EditWebStyle(SelectedRows[0]);
            }

            args.Handled = true;
        }; 
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        options.AddRows = true;
        options.EditRows = true;
        options.DeleteRows = true;
    }

    private bool EditStyleAction(CoreRow arg)
    {
        if (arg is not null)
        {
            EditWebStyle( arg);
        }

        return false;
    }

    private static void SaveToLocalFolder(WebStyle style)
    {
        // The style is written to Documents/WebBackup/Styles/{Code}_{ID}.css only when GetVersion
        // returns exactly this literal; otherwise nothing is written.
        if (CoreUtils.GetVersion() == "???")
        {
            File.WriteAllText($@"{Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)}/WebBackup/Styles/{style.Code}_{style.ID}.css", 
                style.Style);
        }
    }

    private void EditWebStyle(CoreRow arg)
    {
        var style = LoadItem(arg);

        var editor = new ScriptEditorWindow(
            style.Style, SyntaxLanguage.CSS, $"Style: {style}");
        // Each save copies the script back into the loaded item, writes the local file and stores
        // the item. The editor window is modeless.
        editor.OnSave += (_, _) =>
        {
            style.Style = editor.Script;
            SaveToLocalFolder(style);
            SaveItem(style);
        }; 
        editor.Show();
        
    }
}
