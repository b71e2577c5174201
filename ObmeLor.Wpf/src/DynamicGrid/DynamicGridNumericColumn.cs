/*
 * Base for numeric columns. It restricts the editor to NumericEditor and tags the column with
 * IDynamicGridNumericColumn so it can be recognised through the interface. GetDigits works out how
 * many decimal places to use: the editor's Digits, unless the column has a Format, in which case
 * the count comes from formatting zero with that Format.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ObmeLor.Core;
using ObmeLor.WPF;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.TreeGrid;
using Syncfusion.Windows.Controls.Input;
using Syncfusion.XlsIO;

namespace ObmeLor.DynamicGrid;
public interface IDynamicGridNumericColumn : IDynamicGridEditorColumn
{

}
public abstract class DynamicGridNumericColumn<TEditor, TGridColumn, TTreeColumn> 
    : DynamicGridEditorColumn<TEditor, TGridColumn, TTreeColumn>, IDynamicGridNumericColumn
    
    where TEditor : NumericEditor, new()
    where TGridColumn : GridColumn, new()
    where TTreeColumn : TreeGridColumn, new()
{
    protected int GetDigits(TEditor editor)
    {
        var Digits = editor.Digits;
        if (!string.IsNullOrWhiteSpace(Definition?.Format))
        {
            try
            {
                // Formatting zero shows how many decimals the Format produces. "0.00" gives
                // "0.00", with the point at index 1 and length 4, so 2 digits; "N0" gives "0",
                // with no point, so 0 digits.
                var formatted = 0.ToString(Definition.Format, CultureInfo.InvariantCulture);
                // Formatted with the invariant culture, so '.' is always the decimal point.
                var idx = formatted.IndexOf(".", StringComparison.InvariantCulture);
                Digits = idx == -1 ? 0 : formatted.Length - (idx + 1);
            }
            catch (Exception)
            {
                // An invalid format throws; the error is logged and the editor's Digits is kept.
                Logger.Send(LogType.Error, "", Definition.Format + " is not a valid format specifier");
            }
        }
        return Digits;
    }

    protected DynamicGridNumericColumn(DynamicGridColumn definition) : base(definition)
    {

    }
}
