/*
 * Wraps a date selector button as a form field. It starts at the field's default date, or at the
 * current time when that default is empty, and reports every picked date through ChangeField. The
 * serialized value keeps null. The typed value turns null into DateTime.MinValue, so IsEmpty
 * treats both null and MinValue as empty.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia;
using Avalonia.Data;
using Avalonia.Styling;
using Avalonia.Controls.Primitives;
using ObmeLor.Avalonia.Components;
using ObmeLor.Core;

namespace PRS.Avalonia.DigitalForms;

internal class DFDateFieldControl : DigitalFormFieldControl<DFLayoutDateField, DFLayoutDateFieldProperties, DateTime, DateTime?>
{
    
    private DateSelectorButton Date;
    protected override Control Create()
    {
        Date = new DateSelectorButton();
        var date = Field.Properties.Default;
        // CoreUtils.IsEmpty decides whether the stored default counts as unset, so a blank default
        // shows today's date and time.
        Date.Date = CoreUtils.IsEmpty(date) ? DateTime.Now : date;
        Date.DateChanged += (sender, e) => ChangeField();
        return Date;
    }

    public override DateTime? GetSerializedValue()
    {
        return Date.Date;
    }

    public override void SetSerializedValue(DateTime? value)
    {
        Date.Date = value;
    }

    public override DateTime GetValue()
    {
        // A cleared selector reads as MinValue, because the typed value cannot hold null.
        return Date.Date ?? DateTime.MinValue;
    }

    public override void SetValue(DateTime value)
    {
        Date.Date = value;
    }

    protected override bool IsEmpty() => Date.Date is null || Date.Date == DateTime.MinValue;

    public override void SetBackground(IBrush brush, bool defaultColour)
    {
        // Unlike the boolean control, the brush is applied even when it is the default field
        // colour.
        Date.Background = brush;
    }

    public override void SetEnabled(bool enabled)
    {
        IsEnabled = enabled;
    }

    public override bool GetEnabled()
    {
        return IsEnabled;
    }
}
