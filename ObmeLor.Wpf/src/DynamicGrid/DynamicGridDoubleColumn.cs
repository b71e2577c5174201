/*
 * Formats floating-point values in both grids with the editor's digit count and comma-separated
 * groups of three. Summary returns a numeric sum, a count or nothing, according to the editor's
 * summary setting.
 */
using ObmeLor.Core;
using ObmeLor.WPF;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.TreeGrid;
using System.Windows.Media;

namespace ObmeLor.DynamicGrid;

public class DynamicGridDoubleColumn : DynamicGridNumericColumn<DoubleEditor, GridNumericColumn, TreeGridNumericColumn>
{

    protected override void Configure(GridNumericColumn column, DoubleEditor editor)
    {
        
        column.NumberDecimalDigits = GetDigits(editor);
        column.NumberGroupSeparator = ",";
        column.NumberGroupSizes = new Int32Collection(new int[]{3,3,3,3,3,3});

    }
    protected override void Configure(TreeGridNumericColumn column, DoubleEditor editor)
    {
        
        column.NumberDecimalDigits = GetDigits(editor);
        column.NumberGroupSeparator = ",";
        // Groups of three are repeated for every group of integer digits.
        column.NumberGroupSizes = new Int32Collection(new int[]{3,3,3,3,3,3});

    }


    /// <summary>
    /// None returns null. Sum formats the total as "N" plus Editor.Digits, so 2 digits give "N2"
    /// and a total such as 1,234.50. Anything else counts rows.
    /// </summary>
    public override IDynamicGridSummary? Summary()
    {
        
        if (Definition.Editor.Summary == ObmeLor.Core.Summary.None)
            return null;

        if (Definition.Editor.Summary == ObmeLor.Core.Summary.Sum)
            return new DynamicGridSumSummary<double>($"N{Editor.Digits}");
        
        return new DynamicGridCountSummary();

    }
    public DynamicGridDoubleColumn(DynamicGridColumn definition) : base(definition)
    {
    }
}
