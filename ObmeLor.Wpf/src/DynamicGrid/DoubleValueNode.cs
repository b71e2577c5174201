/*
 * Edits a number with a Syncfusion DoubleTextBox, converting whatever value is assigned into a
 * double.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using ObmeLor.Core;

using Syncfusion.Windows.Shared;

namespace ObmeLor.DynamicGrid;

public class DoubleValueNode : ValueNode
{
    DoubleTextBox TextBox;

    public override object? Value
    {
        get => TextBox.Value;
        set
        {
            if (value is double v)
                TextBox.Value = v;
            else if (value != null && CoreUtils.IsOrdinal(value.GetType()))
                TextBox.Value = Convert.ToDouble(value);
            else if (value is string str && double.TryParse(str, out var result))
                TextBox.Value = result;
            else
                TextBox.Value = 0.0;
        }
    }
    
    public override bool IsEnabled
    {
        get => TextBox.IsEnabled;
        set
        {
            TextBox.IsEnabled = value;
            TextBox.IsReadOnly = !value;
        }
    }
    
    public DoubleValueNode()
    {
        TextBox = new DoubleTextBox()
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            MaximumNumberDecimalDigits = int.MaxValue
        };

        Content = TextBox;
    }
}
