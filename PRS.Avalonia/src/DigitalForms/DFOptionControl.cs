/*
 * Shows a digital form option field as one of three pickers, chosen by the field's option type,
 * and sends value, emptiness and background calls on to that picker. Create must run before the
 * value methods, because each of them goes through the picker that Create stores.
 */
using Avalonia.Controls;
using Avalonia.Media;
using ObmeLor.Core;

namespace PRS.Avalonia.DigitalForms;

internal class DFOptionControl : DigitalFormFieldControl<DFLayoutOptionField, DFLayoutOptionFieldProperties, string, string>
{
    private IOptionControl OptionControl;

    protected override Control Create()
    {
        // The options come from the field's stored options text, and each picker gets ChangeField
        // as its change callback.
        var options = DFLayoutOptionFieldProperties.ParseOptions(Field.Properties.Options);
        
        switch (Field.Properties.OptionType)
        {
            case DFLayoutOptionType.Buttons:
                return SetControl(new ButtonsOptionControl(options, ChangeField));
            case DFLayoutOptionType.Radio:
                return SetControl(new RadioOptionControl(options, ChangeField));
            // Any option type other than Buttons or Radio gets a combo box.
            default:
                return SetControl(new ComboBoxOptionControl(options, ChangeField));
        }
    }

    /// <summary>
    /// Stores the picker for the later calls and returns the same object for Create to hand back as
    /// the Control.
    /// </summary>
    private T SetControl<T>(T value) where T : Control, IOptionControl
    {
        OptionControl = value;
        return value;
    }

    public override void SetSerializedValue(string value)
    {
        SetValue(value);
    }

    public override string GetSerializedValue()
    {
        // Unlike GetValue, this passes on a null from the picker unchanged.
        return OptionControl.GetValue();
    }

    public override string GetValue()
    {
        return OptionControl.GetValue() ?? "";
    }

    public override void SetValue(string value)
    {
        OptionControl.SetValue(value ?? "");
    }

    protected override bool IsEmpty()
    {
        return OptionControl.IsEmpty();
    }

    public override void SetBackground(IBrush brush, bool defaultColour)
    {
        // The buttons picker keeps its own colours: a non-default brush goes on this wrapper, and
        // a default one is ignored.
        if (OptionControl is ButtonsOptionControl)
        {
            if (defaultColour == false) 
                Background = brush;
        }   
        else
            OptionControl.Background = brush;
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
