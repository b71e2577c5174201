/*
 * Edits a list value as read-only bracketed text next to an Edit button. Edit opens
 * ArrayValueNodePopup filled with the current items, one TValueNode editor per item, and copies
 * the items back only when the dialog returns true. The Value setter and the dialog both replace
 * one private list, and each replacement refreshes the text.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using ObmeLor.Core;

namespace ObmeLor.DynamicGrid;

public class ArrayValueNode<TValueNode> : ValueNode where TValueNode : ValueNode, new()
{
    TextBox Display;
    Button Edit;

    /// <summary>
    /// Stays null until Value is set or the dialog is accepted; while null the getter returns null
    /// and the text shows "[]".
    /// </summary>
    List<object>? list = null;

    public override object? Value
    {
        get => list?.ToArray();
        set
        {
            // A string is tested before IEnumerable because a string is itself enumerable and
            // would otherwise split into one item per character; null reaches the last branch and
            // becomes a one-item list holding null.
            if (value is string str)
                list = new List<object>() { value };
            else if (value is IEnumerable ie)
                list = ie.Cast<object>().ToList();
            else
            {
                if (value is ISubQuery)
                    list = new List<object>();
                else
                    list = new List<object>() { value };
            }
            
            UpdateDisplayText();
        }
    }
    
    public ArrayValueNode()
    {
        var panel = new DockPanel();

        Display = new TextBox()
        {
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Colors.LightYellow),
            Margin = new Thickness(0,0,5,0),
            IsEnabled = false
        };
        Edit = new Button()
        {
            Content = "Edit",
            Padding = new Thickness(5)
        };
        Edit.Click += Edit_Click;
        
        DockPanel.SetDock(Display, Dock.Left);
        DockPanel.SetDock(Edit, Dock.Right);
        
        // Edit is added first so that Display, as the DockPanel's last child, fills the space that
        // remains.
        panel.Children.Add(Edit);
        panel.Children.Add(Display);
        Content = panel;
    }
    
    public override bool IsEnabled
    {
        // Only the Edit button follows this flag; the text box is created disabled and stays that
        // way.
        get => Edit.IsEnabled;
        set
        {
            Edit.IsEnabled = value;
        }
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        var popup = new ArrayValueNodePopup();
        popup.SetList<TValueNode>(list??new List<object>());
        if (popup.ShowDialog() == true)
        {
            list = popup.GetList<TValueNode>();
            UpdateDisplayText();
        }
    }

    void UpdateDisplayText()
    {
        // For example, items 1 and 2 give "[1,2]".
        Display.Text = "[" + (list != null?string.Join(',', list):"") + "]";
    }
}
