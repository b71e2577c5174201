/*
 * Manages WebTemplate records and opens their HTML in a script editor, either from an action
 * column or by double-clicking one row. New templates start from a built-in HTML page. Every save,
 * whether from the grid or from the editor, passes through SaveToLocalFolder, which writes a file
 * only when CoreUtils.GetVersion returns "???". Compiling in the editor first saves, then runs
 * WebHandler.CompileTemplate on a background task and posts the messages back to the editor on the
 * UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Selnoto;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using PRS.Shared;

namespace PRSServer.Forms.WebTemplates
{
    public class WebTemplateGrid : DynamicDataGrid<WebTemplate>
    {
        /// <summary>
        /// The page's first line loads three model names through Model.LoadModel before the HTML.
        /// </summary>
        private readonly string defaultTemplate = @"
@{Model.LoadModel(new string[] { ""CompanyInformation"", ""CompanyLogo"", ""User"" });}
<!DOCTYPE html>
<html>
    <head>
        <title>Untitled page</title>
        <meta charset=""utf8"">
        <meta name=""viewport"" content=""width=device-width,initial-scale=1"">
    </head>
    <body>
        <h1>New Page</h1>
        <p>
            This is an empty page.
        </p>
    </body>
</html>";
        public WebTemplateGrid()
        {
            ActionColumns.Add(new DynamicImageColumn(Lucide.html, EditTemplateAction));

            // Every new template begins with the default page rather than empty text.
            OnCreateItem += (sender, item) =>
            {
                ((item as WebTemplate)!).Template = defaultTemplate;
            };

            OnAfterSave += (sender, items) =>
            {
                foreach (var webDocument in items.Cast<WebTemplate>())
                {
                    SaveToLocalFolder(webDocument);
                }
            };
            
            OnDoubleClick += (sender, args) =>
            {
                // A double-click opens the editor only when exactly one row is selected, and it is
                // always marked handled, so the standard editor never opens.
                if (SelectedRows.Length == 1)
                {
                    EditWebTemplateScript(SelectedRows[0]);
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
        
        
        private bool EditTemplateAction(CoreRow? arg)
        {
            if (arg is not null)
            {
                EditWebTemplateScript(arg);
            }

            // Returning false, because the editor saves through SaveItem by itself.
            return false;
        }


        private static void SaveToLocalFolder(WebTemplate template)
        {
            // When the version text is anything else, nothing is written. The file is named
            // DataModel_Slug_ID.html under Documents/WebBackup/Templates, and File.WriteAllText
            // throws if that folder does not exist.
            if (CoreUtils.GetVersion() == "???")
            {
                File.WriteAllText(
                    $"{Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)}/WebBackup/Templates/{template.DataModel}_{template.Slug}_{template.ID}.html",
                    template.Template);
            }
        }

        private void EditWebTemplateScript(CoreRow arg)
        {
            var template = LoadItem(arg);
            // The editor is shown without being modal, so its handlers run later and change this
            // same template object.
            var editor = new ScriptEditorWindow(template.Template, SyntaxLanguage.HTML, $"Template: {template}");
            editor.OnSave += (_, _) =>
            {
                template.Template = editor.Script;
                SaveToLocalFolder(template);
                SaveItem(template);
            };
            editor.OnCompile += (_, _) =>
            {
                // Saving comes first, so the compile step works with what was just saved.
                editor.Save();
                editor.ClearErrors().AddError("Template Saved").AddError("Compiling Template...");
                Task.Run(() =>
                {
                    List<string> errors = new List<string>();
                    try
                    {
                        WebHandler.CompileTemplate(template);
                        errors.Add("Template Compiled Successfully!");
                    }
                    catch (Exception x)
                    {
                        errors.Add("ERROR: ");
                        // Messages are split on CR and LF with blank parts dropped; for example
                        // "a\r\nb" becomes two lines, a and b.
                        errors.AddRange(x.Message.Split(new[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries));
                    }

                    // The compile runs on a pool thread, so updating the editor window has to go
                    // back through the dispatcher.
                    Dispatcher.Invoke(() =>
                    {
                        editor.ClearErrors();
                        foreach (var error in errors)
                        {
                            editor.AddError(error);
                        }
                    });
                });
            };
            editor.Show();
        }
    }
}
