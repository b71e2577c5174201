/*
 * Shows a nullable boolean field as a combo box, a button row or a check box, chosen by the
 * field's Type, and converts between bool? and the TrueValue and FalseValue labels the option
 * controls work in. Create must run first, because every value method uses the control it stores.
 */
using System.Windows;
using ObmeLor.Core;

namespace ObmeLor.DynamicGrid;

public class
    DFBooleanControl : DynamicFormFieldControl<DFLayoutBooleanField, DFLayoutBooleanFieldProperties, bool?, bool?>
{
    private IOptionControl? OptionControl;

    protected override FrameworkElement Create()
    {
        string[] values;

        values = [Field.Properties.TrueValue, Field.Properties.FalseValue];
        string? defValue;

        // A null default leaves no option preselected.
        defValue = Field.Properties.Default switch
        {
            true => Field.Properties.TrueValue,
            false => Field.Properties.FalseValue,
            _ => null
        };

        return Field.Properties.Type switch
        {
            DesignBooleanFieldType.ComboBox => SetControl(new ComboBoxOptionControl(values, ChangeField, defValue)),
            DesignBooleanFieldType.Buttons => SetControl(new ButtonsOptionControl(values, ChangeField, defValue)),
            _ => SetControl(new CheckBoxOptionControl(Field.Properties.TrueValue, Field.Properties.FalseValue,
                ChangeField, Field.Properties.Required, Field.Properties.Default))
        };
    }

    /// <summary>
    /// Stores the control for the value methods and also returns it as the element to display.
    /// </summary>
    private T SetControl<T>(T value) where T : FrameworkElement, IOptionControl
    {
        OptionControl = value;
        return value;
    }

    public override bool? GetSerializedValue() => GetValue();

    public override void SetSerializedValue(bool? value) => SetValue(value);

    public override bool? GetValue()
    {
        var res = OptionControl!.GetValue();

        // TrueValue is tested first; any other text, including null, gives null.
        var val = res switch
        {
            _ when res == Field.Properties.TrueValue => true,
            _ when res == Field.Properties.FalseValue => false,
            _ => (bool?)null
        };
        return val;
    }

    public override void SetValue(bool? value)
    {
        OptionControl!.SetValue(value switch
        {
            true => Field.Properties.TrueValue,
            false => Field.Properties.FalseValue,
            _ => null
        });
    }

    protected override bool IsEmpty() => OptionControl!.IsEmpty();
}
