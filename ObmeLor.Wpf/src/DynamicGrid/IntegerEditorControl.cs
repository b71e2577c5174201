/*
 * Edits an int through a Syncfusion IntegerTextBox inside the dynamic editor framework. Every
 * ValueChanged from the box is forwarded to CheckChanged. Values pass as int, and are widened to
 * or narrowed from the box's own value in RetrieveValue and UpdateValue.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObmeLor.Core;
using ObmeLor.WPF;
using Syncfusion.Windows.Shared;

using System.Globalization;

namespace ObmeLor.DynamicGrid;

public class IntegerEditorControl : DynamicEditorControl<int, IntegerEditor>
{
    private IntegerTextBox Editor;

    /// <summary>
    /// IntegerEditor carries no settings that this control applies, so configuration does nothing.
    /// </summary>
    public override void Configure()
    {
    }

    protected override FrameworkElement CreateEditor()
    {
        Editor = new IntegerTextBox()
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        
        // A freshly constructed NumberFormatInfo is culture-invariant, so apart from the cleared
        // separators the formatting ignores the user's culture. For example, 12345 displays as
        // "12345".
        Editor.NumberFormat = new NumberFormatInfo()
        {
            // Blank out the thousands separators...
            NumberGroupSeparator = "",
            CurrencyGroupSeparator = "",
            PercentGroupSeparator = ""
        };
        
        Editor.ValueChanged += (o, e) =>
        {
            CheckChanged();
        };
        return Editor;
    }

    public override int DesiredHeight()
    {
        return 25;
    }

    public override int DesiredWidth()
    {
        return 150;
    }

    protected override int RetrieveValue()
    {
        // An empty box (null) reads as 0. Convert.ToInt32 throws OverflowException for a stored
        // value outside the int range, such as 3000000000.
        return Convert.ToInt32(Editor.Value ?? 0L);
    }

    protected override void UpdateValue(int value)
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
