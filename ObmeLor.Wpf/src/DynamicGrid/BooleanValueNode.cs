/*
 * Edits a boolean with a two-item combo box holding the strings "True" and "False".
 */
using System.Windows;
using System.Windows.Controls;

namespace ObmeLor.DynamicGrid;

public class BooleanValueNode : ValueNode
{
    ComboBox Editor;

    public override object? Value
    {
        // No selection, or "False", reads as false.
        get => (string?)Editor.SelectedItem == "True";
        set
        {
            // Any non-bool value, null included, selects "False".
            if (value is bool boolVal)
                Editor.SelectedItem = boolVal ? "True" : "False";
            else
                Editor.SelectedItem = "False";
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

    public BooleanValueNode()
    {
        Editor = new ComboBox()
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        
        Editor.Items.Add("True");
        Editor.Items.Add("False");

        Content = Editor;
    }
}
