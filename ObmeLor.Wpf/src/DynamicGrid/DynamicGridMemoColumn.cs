/*
 * Multi-line text column. Its display and value bindings share one converter that joins string
 * arrays with newlines. Cells wrap their text, and the column asks for variable row height.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using ObmeLor.Core;
using ObmeLor.Wpf;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.TreeGrid;

namespace ObmeLor.DynamicGrid;

public class DynamicGridMemoColumn : DynamicGridEditorColumn<MemoEditor, GridTextColumn, TreeGridTextColumn>
{
    private void UpdateBinding(GridColumnBase column, string mapping)
    {
        // For example, ["a","b"] displays as "a" and "b" on separate lines, null displays as "",
        // and other values use ToString. The back-conversion returns the edited text unchanged as
        // a single string.
        var binding = new Binding()
        {
            Path = new PropertyPath(mapping),
            Converter = new FuncConverter<object?, string?>(x =>
                x is string[] strings ? string.Join('\n', strings) : (x?.ToString() ?? ""), x => x),

        };
        column.DisplayBinding = binding;
        column.ValueBinding = binding;
        column.Padding = new Thickness(2);
    }
    protected override void UpdateBinding(GridTextColumn column)
    {
        // The base sets MappingName first; the shared binding is then applied on top of it.
        base.UpdateBinding(column);
        UpdateBinding(column, MappingName);
    }
    protected override void UpdateBinding(TreeGridTextColumn column)
    {
        base.UpdateBinding(column);
        UpdateBinding(column, TreeMappingName);
    }

    protected override void Configure(GridTextColumn column, MemoEditor editor)
    {
        column.TextWrapping = TextWrapping.Wrap;
        column.UpdateTrigger = UpdateSourceTrigger.PropertyChanged;
    }
    protected override void Configure(TreeGridTextColumn column, MemoEditor editor)
    {
        column.TextWrapping = TextWrapping.Wrap;
        column.UpdateTrigger = UpdateSourceTrigger.PropertyChanged;
    }

    public override bool VariableHeight => true;

    public DynamicGridMemoColumn(DynamicGridColumn definition) : base(definition)
    {
    }
}
