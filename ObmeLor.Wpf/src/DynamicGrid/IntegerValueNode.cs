/*
 * Edits a whole number as a 64-bit value in a Syncfusion IntegerTextBox. Ordinal values and
 * numeric text are accepted, and anything else resets the box to 0.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObmeLor.Core;
using Syncfusion.Windows.Shared;

namespace ObmeLor.DynamicGrid;

public class IntegerValueNode : ValueNode
{
    private IntegerTextBox Editor;
    
    public IntegerValueNode()
    {
        Editor = new IntegerTextBox()
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };

        Content = Editor;
    }

    public override object? Value
    {
        // Returns the box's value as stored, which can be null when the box is empty, rather than
        // substituting 0.
        get => Editor.Value;
        set {
            // Types that CoreUtils.IsOrdinal accepts are widened with Convert.ToInt64. Text is
            // parsed with Int64.TryParse, so "42" gives 42 while "4.2", null or a Guid give 0.
            if (value != null && CoreUtils.IsOrdinal(value.GetType()))
                Editor.Value = Convert.ToInt64(value);
            else if (value is string text && Int64.TryParse(text, out var result))
                Editor.Value = result;
            else
                Editor.Value = 0;
        }
    }
    
    public override bool IsEnabled
    {
        get => Editor.IsEnabled;
        set
        {
            Editor.IsEnabled = value;
            Editor.IsReadOnly = !value;
        }
    }
}
