/*
 * Shows a boolean form field as a pair of buttons labelled with the field's TrueValue and
 * FalseValue strings, and maps the chosen label back to true, false or null. Create stores the
 * option control in OptionControl, and every value method reads it, so Create must run before any
 * value is read or written.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using ObmeLor.Core;

namespace PRS.Avalonia.DigitalForms;

internal class DFBooleanFieldControl : DigitalFormFieldControl<DFLayoutBooleanField, DFLayoutBooleanFieldProperties, bool?, bool?>
{
    private IOptionControl OptionControl;

    protected override Control Create()
    {
        string[] options = [
            Field.Properties.TrueValue,
            Field.Properties.FalseValue
        ];
        return SetControl(new ButtonsOptionControl(options, ChangeField));
    }

    private T SetControl<T>(T value) where T : Control, IOptionControl
    {
        OptionControl = value;
        return value;
    }

    public override bool? GetSerializedValue() => GetValue();

    public override void SetSerializedValue(bool? value) => SetValue(value);

    public override bool? GetValue()
    {
        var value = OptionControl.GetValue();
        // If TrueValue and FalseValue are the same string, this test matches first, so that label
        // always reads as true.
        if (value == Field.Properties.TrueValue)
            return true;
        if (value == Field.Properties.FalseValue)
            return false;
        // Any other result, including no selection, gives null.
        return null;
    }

    public override void SetValue(bool? value)
    {
        // A null value passes null to the option control, which clears the selection instead of
        // choosing either label.
        OptionControl.SetValue(value.HasValue ? value.Value ? Field.Properties.TrueValue : Field.Properties.FalseValue : null);
    }

    protected override bool IsEmpty()
    {
        return OptionControl.IsEmpty();
    }

    public override void SetBackground(IBrush brush, bool defaultColour)
    {
        // The default field brush is ignored here, so only an explicit colour or the
        // required-field brush changes this control.
        if (!defaultColour)
            Background = brush;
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
