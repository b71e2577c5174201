/*
 * Grid for Script records with a record count and selectable columns, which rejects scripts with a
 * blank section or no type. It also edits a row's code in a C# editor window and saves it, and
 * makes Section read-only once it has a value.
 */
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PrivaTor;
public class DatabaseScriptGrid : DynamicDataGrid<Script>
{
    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        options.RecordCount = true;
        options.SelectColumns = true;
    }

    protected override void DoValidate(Script[] items, List<string> errors)
    {
        base.DoValidate(items, errors);
        // Each check adds at most one message for the whole batch, however many items fail it.
        if (items.Any(x => string.IsNullOrWhiteSpace(x.Section)))
        {
            errors.Add("[Section] must not be blank");
        }
        if (items.Any(x => x.ScriptType == ScriptType.None))
        {
            errors.Add("[Script Type] must not be None or empty");
        }
    }

#pragma warning disable IDE0051 // Remove unused private members
    private bool EditScript(CoreRow? arg)
#pragma warning restore IDE0051 // Remove unused private members
    {
        if (arg == null)
        {
            MessageBox.Show("Please select a module first");
            return false;
        }

        var row = arg.ToObject<Script>();
        var editor = new ScriptEditorWindow(row.Code, SyntaxLanguage.CSharp, "ScriptEditor");
        // ShowDialog returns a nullable bool, so only an explicit true saves; cancelling or
        // closing keeps the stored code.
        if (editor.ShowDialog() == true)
        {
            row.Code = editor.Script;
            new Client<Script>().Save(row, "Updated by User");
            return true;
        }
        return false;
    }
    private void CustomiseEditor(IDynamicEditorForm sender, Script[]? items, DynamicGridColumn column, BaseEditor editor)
    {
        if (string.Equals(column.ColumnName, nameof(Script.Section)))
        {
            var row = ( items?.FirstOrDefault() );
            // Only the first item decides: a blank section stays editable, while a script that
            // already has a section cannot change it.
            editor.Editable = string.IsNullOrWhiteSpace(row?.Section) ? Editable.ReadWrite : Editable.ReadOnly;
        }
    }
}
