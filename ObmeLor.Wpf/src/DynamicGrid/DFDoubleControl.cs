/*
 * Edits a numeric field with a Syncfusion DoubleTextBox, starting from the field's default and
 * raising ChangeField whenever the value changes.
 */
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Core;
using Syncfusion.Windows.Shared;

namespace ObmeLor.DynamicGrid;

public class DFDoubleControl : DynamicFormFieldControl<DFLayoutDoubleField, DFLayoutDoubleFieldProperties, double,
    double?>
{
    private DoubleTextBox? Double;


    protected override FrameworkElement Create()
    {
        Double = new DoubleTextBox();
        Double.Value = Field.Properties.Default;
        Double.HorizontalContentAlignment = HorizontalAlignment.Center;
        Double.VerticalContentAlignment = VerticalAlignment.Center;
        Double.VerticalAlignment = VerticalAlignment.Stretch;

        Double.ValueChanged += (sender, e) => ChangeField();

        Double.IsScrollingOnCircle = false;

        return Double;
    }

    public override void SetSerializedValue(double? value) => Double!.Value = value;

    /// <summary>
    /// A cleared box reads as 0 here and in GetValue. IsEmpty checks the raw nullable value
    /// instead, so a cleared box counts as empty but an entered 0 does not.
    /// </summary>
    public override double? GetSerializedValue() => Double!.Value ?? 0;

    public override double GetValue() => Double!.Value ?? 0;

    public override void SetValue(double value) => Double!.Value = value;

    protected override bool IsEmpty() => !Double!.Value.HasValue;
}
