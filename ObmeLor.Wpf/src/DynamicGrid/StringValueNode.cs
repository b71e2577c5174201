/*
 * Edits a value as free text in a yellow text box. Strings and a few simple types are written in
 * their ToString form. Reading always returns the box's text as a string, whatever type was
 * written.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObmeLor.Core;

namespace ObmeLor.DynamicGrid;

public class StringValueNode : ValueNode
{
    
    private TextBox Editor;
    
    public StringValueNode()
    {
        Editor = new TextBox()
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Colors.LightYellow)
        };
        
        Content = Editor;
    }
    
    public override object? Value
    {
        get => Editor.Text;
        set
        {
            // The `value is {}` test keeps null away from IsOrdinal. Null and unsupported types
            // such as Guid or arrays clear the box. DateTime and numbers are formatted with
            // ToString, so the text follows the current culture.
            if (value is string || value is {} && CoreUtils.IsOrdinal(value.GetType()) ||
                value is DateTime || value is bool || value is Enum)
                Editor.Text = value.ToString() ?? "";
            else
                Editor.Text = "";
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
