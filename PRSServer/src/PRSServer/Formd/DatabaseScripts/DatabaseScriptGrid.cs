/*
 * Shows Script records in an editable grid that hides the Section and Code columns and adds an
 * action column for editing a script's code. That action opens the script's Code in a C# editor
 * window and saves the result back through a client. Validation rejects a blank Section or a
 * ScriptType of None. Editor customisation locks Section once the first edited item already has
 * one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using PRS.Shared;
using ObmeLor.Wpf;

namespace PRSServer.Formd.DatabaseScripts
{
    public class DatabaseScriptGrid : DynamicDataGrid<Script>
    {
        public DatabaseScriptGrid()
        {
            HiddenColumns.Add(x => x.Section);
            HiddenColumns.Add(x => x.Code);
            ActionColumns.Add(new DynamicImageColumn(PRS.Shared.Lucide.script, EditScript));
            OnCustomiseEditor += CustomiseEditor;
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.AddRows = true;
            options.EditRows = true;
            options.DeleteRows = true;
            options.RecordCount = true;
            options.SelectColumns = true;
        }
        
        protected override void DoValidate(Script[] items, List<string> errors)
        {
            base.DoValidate(items, errors);

            // Any() adds each message at most once per validation, however many items break the
            // rule, and the messages go after whatever base validation already put in errors.
            if (items.Any(x => string.IsNullOrWhiteSpace(x.Section)))
                errors.Add("[Section] must not be blank");
            if (items.Any(x => x.ScriptType == ScriptType.None))
                errors.Add("[Script Type] must not be None or empty");
        }

        private bool EditScript(CoreRow arg)
        {
            // A null row returns false without opening the editor or saving anything.
            if (arg == null)
            {
                MessageBox.Show("Please select a module first");
                return false;
            }
            var script = arg.ToObject<Script>();
            var edit = new ScriptEditorWindow(script.Code, SyntaxLanguage.CSharp, "ScriptEditor");
            // ShowDialog returns bool?, so only an explicit true saves; cancelling or closing the
            // window returns false and leaves the stored Code unchanged.
            if (edit.ShowDialog() == true)
            {
                script.Code = edit.Script;
                new Client<Script>().Save(script, "Updated by User");
                return true;
            }
            return false;
        }

        private void CustomiseEditor(IDynamicEditorForm sender, Script[] items, DynamicGridColumn column, BaseEditor editor)
        {
            if (string.Equals(column.ColumnName, nameof(Script.Section)))
            {
                var first = items?.FirstOrDefault();
                // Only the first item is checked: a new script with a blank Section gets an
                // editable field, and one whose Section is already set gets it disabled.
                editor.Editable = !string.IsNullOrWhiteSpace(first?.Section) ? Editable.Disabled : Editable.Enabled;
            }
        }
    }
}
