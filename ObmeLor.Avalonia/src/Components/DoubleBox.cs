using System;
using System.Globalization;
using Avalonia.Controls;

namespace ObmeLor.Avalonia.Components;

/// <summary>
/// A number box for decimal values, IntegerBox's counterpart: the NumericUpDown look, no spinner.
/// </summary>
public class DoubleBox : NumericUpDown
{
    protected override Type StyleKeyOverride => typeof(NumericUpDown);

    public DoubleBox()
    {
        ParsingNumberStyle = NumberStyles.Float;
        ShowButtonSpinner = false;
    }
}
