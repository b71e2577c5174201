/*
 * Edits a double as a money amount in a Syncfusion CurrencyTextBox, with any buttons from the
 * definition docked to its right. The box holds the amount as a decimal, so RetrieveValue and
 * UpdateValue convert between double and decimal. Value changes report through CheckChanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syncfusion.Windows.Shared;

using ObmeLor.Core;

namespace ObmeLor.DynamicGrid;

public class CurrencyEditorControl : DynamicEditorControl<double, CurrencyEditor>
{
    private CurrencyTextBox Editor;
    private string _currencySymbol = "";

    static CurrencyEditorControl()
    {
    }

    /// <summary>
    /// Empty or null falls back to "$"; any other symbol gets a trailing space, so "EUR" displays
    /// as "EUR ". Before CreateEditor has run, only the field is stored.
    /// </summary>
    public string CurrencySymbol
    {
        get => _currencySymbol;
        set
        {
            _currencySymbol = value;
            if(Editor != null)
            {
                Editor.CurrencySymbol = string.IsNullOrEmpty(value) ? "$" : value + " ";
            }
        }
    }

    public CurrencyEditorControl() : base()
    {
        Width = 150;
    }

    public override void Configure()
    {
    }

    protected override FrameworkElement CreateEditor()
    {
        var area = new DockPanel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        // The right-docked buttons are added first so that the editor, added last, fills the
        // remaining width of the DockPanel.
        var buttons = CreateButtons(out bool disabled);
        foreach (var button in buttons)
        {
            button.SetValue(DockPanel.DockProperty, Dock.Right);
            area.Children.Add(button);
        }
        
        Editor = new CurrencyTextBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            CurrencyDecimalDigits = EditorDefinition.Digits
        };

        Editor.ValueChanged += (o, e)
            => CheckChanged();
        Editor.SetValue(DockPanel.DockProperty, Dock.Left);

        // The disabled flag comes from CreateButtons; when set, the amount is shown greyed and
        // cannot be edited.
        if(disabled)
        {
            Editor.Background = new SolidColorBrush(Colors.Silver);
            Editor.IsEnabled = false;
        }

        // Uses the definition's symbol rather than the CurrencySymbol property, with the same "$"
        // fallback and trailing space.
        Editor.CurrencySymbol = string.IsNullOrEmpty(EditorDefinition.CurrencySymbol) ? "$" : EditorDefinition.CurrencySymbol + " ";

        area.Children.Add(Editor);

        return area;
    }

    public override int DesiredHeight()
    {
        return 25;
    }

    public override int DesiredWidth()
    {
        int result = 150;
        // Each button adds its width plus a gap of 5: two 30-wide buttons give 150 + 35 + 35 =
        // 220.
        if(EditorDefinition is IButtonEditor button && button.Buttons is not null)
        {
            foreach(var item in button.Buttons)
            {
                result += item.Width + 5;
            }
        }
        return result;
    }

    protected override double RetrieveValue()
    {
        return Convert.ToDouble(Editor.Value);
    }

    protected override void UpdateValue(double value)
    {
        try
        {
            // Convert.ToDecimal throws for NaN, infinities and values outside decimal range such
            // as 1e30; those are shown as zero instead.
            Editor.Value = Convert.ToDecimal(value);
        }
        catch(Exception)
        {
            Editor.Value = decimal.Zero;
        }
    }

    public override void SetFocus()
    {
        Editor.Focus();
    }

    public override void SetColor(Color color)
    {
        Editor.Background = new SolidColorBrush(color);
    }
}
