/*
 * Integer field for a digital form that wraps an IntegerBox, which starts at the field's
 * configured default and reports each edit through ChangeField. An empty box serializes as null
 * but reads as 0 through GetValue, so IsEmpty, not GetValue, is what tells an unset field from a
 * zero.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Core;

namespace PRS.Avalonia.DigitalForms;

internal class DFIntegerFieldControl : DigitalFormFieldControl<
    DFLayoutIntegerField,
    DFLayoutIntegerFieldProperties,
    int,
    int?>
{
    private IntegerBox Integer;
    
    protected override Control Create()
    {
        Integer = new IntegerBox();         
        Integer.Value = Convert.ToDecimal((int)Field.Properties.Default);
        
        Integer.HorizontalContentAlignment = HorizontalAlignment.Center;
        Integer.VerticalContentAlignment = VerticalAlignment.Center;
        Integer.VerticalAlignment = VerticalAlignment.Stretch;
        Integer.ValueChanged += (sender, e) => ChangeField(); //Send through to base class
        
        return Integer;
    }

    public override int? GetSerializedValue()
    {
        var value = Integer.Value;
        return value is { } val ? Convert.ToInt32(val) : null;
    }

    public override void SetSerializedValue(int? value)
    {
        Integer.Value = value is { } val ? val : null;
    }

    public override int GetValue()
    {
        var value = Integer.Value;
        return value is { } val ? Convert.ToInt32(val) : 0;
    }

    public override void SetValue(int value)
    {
        Integer.Value = value;
    }

    protected override bool IsEmpty()
    {
        return Integer.Value is null;
    }

    /// <summary>
    /// The defaultColour flag is not used; the brush is applied to the box as given, including
    /// null.
    /// </summary>
    public override void SetBackground(IBrush? brush, bool defaultColour)
    {
        Integer.Background = brush;
    }

    public override void SetEnabled(bool enabled)
    {
        // Sets the control's own IsEnabled, which in Avalonia also disables the hosted box.
        IsEnabled = enabled;
    }

    public override bool GetEnabled()
    {
        return IsEnabled;
    }
}
