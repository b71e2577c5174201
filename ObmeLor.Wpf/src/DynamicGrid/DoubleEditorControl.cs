/*
 * Wraps a DoubleTextBox as a grid editor for double values. CreateEditor builds the box and wires
 * its changes to CheckChanged. Configure writes to that box, so it needs CreateEditor to have run
 * first. UpdateValue pushes a value in and RetrieveValue reads it back.
 */
using System;
using System.Windows;
using System.Windows.Media;
using ObmeLor.Core;
using Syncfusion.Windows.Shared;

namespace ObmeLor.DynamicGrid;

public class DoubleEditorControl : DynamicEditorControl<double, DoubleEditor>
{
    public DoubleEditorControl() : base()
    {
        // The same 150 that DesiredWidth reports.
        Width = 150;
    }


    /// <summary>
    /// Null until CreateEditor assigns it.
    /// </summary>
    private DoubleTextBox Editor = null!;

    protected override FrameworkElement CreateEditor()
    {

        var definition = EditorDefinition;
        // Two decimal places are shown when there is no definition. Configure later replaces this
        // with the definition's Digits.
        var digits = definition?.Digits ?? 2;

        // The minimum sets how many decimals are always shown, while a maximum of Int32.MaxValue
        // leaves no practical upper limit on decimals.
        Editor = new DoubleTextBox
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            MinimumNumberDecimalDigits = digits,
            MaximumNumberDecimalDigits = Int32.MaxValue
        };
        // Each value change goes through CheckChanged.
        Editor.ValueChanged += (o, e) => CheckChanged();

        return Editor;
    }

    public override void Configure()
    {
        // Falls back to the same 2 digits that CreateEditor uses when there is no definition.
        Editor.MinimumNumberDecimalDigits = EditorDefinition?.Digits ?? 2;
    }

    public override int DesiredHeight()
    {
        return 25;
    }

    public override int DesiredWidth()
    {
        return 150;
    }

    protected override double RetrieveValue()
    {
        // An empty box reads as zero.
        return Editor.Value ?? 0;
    }

    protected override void UpdateValue(double value)
    {
        Editor.Value = value;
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
