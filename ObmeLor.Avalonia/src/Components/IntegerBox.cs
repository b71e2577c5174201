/*
 * Restricts a NumericUpDown to whole numbers: it parses integers with thousands separators,
 * formats with no decimals, hides the spinner and filters typed text.
 */
using System;
using System.Globalization;
using ObmeLor.Core;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using static System.Linq.Enumerable;

namespace ObmeLor.Avalonia.Components;

public class IntegerBox : NumericUpDown
{
    protected override Type StyleKeyOverride => typeof(NumericUpDown);

    public IntegerBox()
    {
        ParsingNumberStyle = NumberStyles.Integer | NumberStyles.AllowThousands;
        FormatString = "N0";
        ShowButtonSpinner = false;
        AddHandler(TextInputEvent, TunnelTextEvent, RoutingStrategies.Direct | RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Keeps only digits, and a '-' whose Key is 0; if nothing survives, the input is marked
    /// handled and dropped.
    /// </summary>
    void TunnelTextEvent(object? sender, TextInputEventArgs e)
    {
        e.Text = new string(e.Text?.WithIndex().Where(x => 
            (x.Key == 0 && x.Value == '-') ||
            char.IsDigit(x.Value)).Select(x => x.Value
        ).ToArray());
        if (e.Text == "")
            e.Handled = true;
    }
}
