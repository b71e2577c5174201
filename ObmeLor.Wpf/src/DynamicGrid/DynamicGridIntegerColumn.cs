/*
 * Integer column on the numeric base. The grid and tree variants both show values without group
 * separators and with zero decimal digits. Summary picks none, a sum or a count, just as the
 * duration column does.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ObmeLor.Core;
using ObmeLor.WPF;
using Microsoft.Xaml.Behaviors;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.ScrollAxis;
using Syncfusion.UI.Xaml.TreeGrid;
using Syncfusion.Windows.Controls.Input;
using Syncfusion.XlsIO;

namespace ObmeLor.DynamicGrid;

public class DynamicGridIntegerColumn : DynamicGridNumericColumn<IntegerEditor, GridNumericColumn, TreeGridNumericColumn>
{
    protected override void Configure(GridNumericColumn column, IntegerEditor editor)
    {
        column.NumberGroupSeparator = "";
        column.NumberDecimalDigits = 0;
    }
    protected override void Configure(TreeGridNumericColumn column, IntegerEditor editor)
    {
        column.NumberGroupSeparator = "";
        column.NumberDecimalDigits = 0;
    }
    public override IDynamicGridSummary Summary()
    {
        switch (Definition.Editor.Summary)
        {
            case ObmeLor.Core.Summary.None:
                return null;
            default:
                return new DynamicGridCountSummary();
            case ObmeLor.Core.Summary.Sum:
                // The sum uses a standard "N" format with the editor's Digits. For example, Digits
                // 0 gives "N0", which prints whole numbers, with group separators from the current
                // culture.
                return new DynamicGridSumSummary<int>($"N{Editor.Digits}");
        }
    }

    public DynamicGridIntegerColumn(DynamicGridColumn definition) : base(definition) { }
}
