/*
 * Base for columns that pick a value from a list supplied by the editor. GetData builds the list,
 * and both grid kinds bind to it the same way. Item1 is the stored value and Item2 is the text
 * shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObmeLor.Core;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.ScrollAxis;
using Syncfusion.UI.Xaml.TreeGrid;
using System.Windows;
using System.Windows.Data;

namespace ObmeLor.DynamicGrid;

public abstract class DynamicGridComboBoxColumn<TEditor> : DynamicGridEditorColumn<TEditor, GridComboBoxColumn, TreeGridComboBoxColumn>
    where TEditor: class, ILookupEditor
{

    /// <summary>
    /// The first entry, null with empty text, lets the user clear the value. Each other entry takes
    /// its value from the column named by the last segment of the column name, and its text from
    /// "Display", with null shown as empty.
    /// </summary>
    private List<Tuple<object?, string>> GetData(TEditor editor)
    {
        string name = this.Definition.ColumnName.Split('.').Last();
        var table = editor.Values(this.Definition.ColumnName);
        var list = new List<Tuple<object?, string>>();
        list.Add(new Tuple<object?, string>(null, ""));
        foreach (var row in table.Rows)
            list.Add(new Tuple<object?, string>(row[name], (row["Display"] ?? "").ToString() ?? ""));
        return list;
    }

    protected override void Configure(GridComboBoxColumn column, TEditor editor)
    {
        column.SelectedValuePath = "Item1";
        column.DisplayMemberPath = "Item2";
        column.ItemsSource = GetData(editor);
        // The selection is written to the source as soon as it changes, not when the cell loses
        // focus.
        column.UpdateTrigger = UpdateSourceTrigger.PropertyChanged;
    }

    protected override void Configure(TreeGridComboBoxColumn column, TEditor editor)
    {
        column.SelectedValuePath = "Item1";
        column.DisplayMemberPath = "Item2";
        column.ItemsSource = GetData(editor);
        column.UpdateTrigger = UpdateSourceTrigger.PropertyChanged;
    }

    protected DynamicGridComboBoxColumn(DynamicGridColumn definition) : base(definition)
    {
    }

}
