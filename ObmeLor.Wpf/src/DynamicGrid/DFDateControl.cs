/*
 * Edits a date field with a Syncfusion DateTimeEdit in the current culture's long date format, and
 * raises ChangeField on every change. An unset picker reads back as DateTime.MinValue, which
 * IsEmpty counts as empty.
 */
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Core;
using DatePicker = Syncfusion.Windows.Shared.DateTimeEdit;

namespace ObmeLor.DynamicGrid;

public class DFDateControl : DynamicFormFieldControl<DFLayoutDateField, DFLayoutDateFieldProperties, DateTime,
    DateTime?>
{
    private DatePicker? Date;

    protected override FrameworkElement Create()
    {
        Date = new DatePicker { DateTimeFormat = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat, Pattern = Syncfusion.Windows.Shared.DateTimePattern.LongDate };
        var value = Field.Properties.Default;
        // An empty default opens the picker on the current date and time.
        Date.DateTime = value.IsEmpty() ? DateTime.Now : value;
        Date.DateTimeChanged += (sender, e) => ChangeField();
        Date.EnableMouseWheelEdit = false;
        return Date;
    }

    /// <summary>
    /// A null picker value is saved as MinValue, so the serialized value is never null.
    /// </summary>
    public override DateTime? GetSerializedValue() => Date!.DateTime ?? DateTime.MinValue;

    public override void SetSerializedValue(DateTime? value) => Date!.DateTime = value;

    public override DateTime GetValue() => Date!.DateTime ?? DateTime.MinValue;

    public override void SetValue(DateTime value) => Date!.DateTime = value;

    protected override bool IsEmpty() => Date!.DateTime == null || Date!.DateTime == DateTime.MinValue;
}
