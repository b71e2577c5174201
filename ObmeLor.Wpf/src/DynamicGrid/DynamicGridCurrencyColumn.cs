/*
 * Formats currency values in both grids with the editor's decimal digits, a currency symbol and
 * comma-separated groups of three. The tree grid's binding also converts values to and from
 * decimal. Summary picks a sum, a count or no summary from the editor setting.
 */
using System;
using ObmeLor.Core;
using ObmeLor.WPF;
using ObmeLor.Wpf;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.TreeGrid;
using System.Windows.Data;
using System.Windows.Media;

namespace ObmeLor.DynamicGrid;

public class DynamicGridCurrencyColumn : DynamicGridNumericColumn<CurrencyEditor, GridCurrencyColumn, TreeGridCurrencyColumn>
{

    protected override void Configure(GridCurrencyColumn column, CurrencyEditor editor)
    {

        column.CurrencyDecimalDigits = GetDigits(editor);
        // An empty symbol falls back to "$" with no space. A set symbol gets a trailing space, so
        // "R" shows as "R 1,234.50".
        column.CurrencySymbol = string.IsNullOrEmpty(editor.CurrencySymbol) ? "$" : editor.CurrencySymbol + " ";
        column.CurrencyGroupSeparator = ",";
        // Every group of integer digits is three wide.
        column.CurrencyGroupSizes = new Int32Collection(new int[]{3,3,3,3,3,3});

    }

    protected override void Configure(TreeGridCurrencyColumn column, CurrencyEditor editor)
    {

        column.CurrencyDecimalDigits = GetDigits(editor);
        column.CurrencySymbol = string.IsNullOrEmpty(editor.CurrencySymbol) ? "$" : editor.CurrencySymbol + " ";
        column.CurrencyGroupSeparator = ",";
        column.CurrencyGroupSizes = new Int32Collection(new int[]{3,3,3,3,3,3});

    }

    /// <summary>
    /// The base binding is kept and only a converter is added. Source values go through
    /// Convert.ToDecimal on the way to the cell, edited decimals go back as double, and null passes
    /// through unchanged both ways.
    /// </summary>
    protected override void UpdateBinding(TreeGridCurrencyColumn column)
    {
        base.UpdateBinding(column);
        (column.ValueBinding as Binding).Converter = new FuncConverter<object, decimal?>(
                                                                                       x => x == null ? null : Convert.ToDecimal(x), 
                                                                                       x => x == null ? null : (double)x
            );
    }
    
    /// <summary>
    /// None gives no summary. Sum gives a currency-formatted total, for example "C2" when
    /// Editor.Digits is 2. Any other setting gives a count.
    /// </summary>
    public override IDynamicGridSummary? Summary()
    {
        
        if (Definition.Editor.Summary == ObmeLor.Core.Summary.None)
            return null;

        if (Definition.Editor.Summary == ObmeLor.Core.Summary.Sum)
            return new DynamicGridSumSummary<double>($"C{Editor.Digits}");
        
        return new DynamicGridCountSummary();
        
    }

    public DynamicGridCurrencyColumn(DynamicGridColumn definition) : base(definition)
    {
    }
    
}
