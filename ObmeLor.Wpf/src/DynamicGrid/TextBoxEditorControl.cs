/*
 * Edits a plain string in a text box, with any buttons from CreateButtons docked to its right.
 * Once Loaded is true, each edit marks the control as changed; the change check runs on each
 * keystroke when ImmediateUpdates is set, and otherwise only when the box loses focus. The
 * read-only flag returned alongside the buttons greys out and disables the text box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObmeLor.Core;

namespace ObmeLor.DynamicGrid;

public class TextBoxEditorControl : DynamicEditorControl<string, TextBoxEditor>
{
    private TextBox Editor;

    /// <summary>
    /// Set by the first edit after loading, so a focus loss without any edit triggers no change
    /// check.
    /// </summary>
    private bool IsChanged;
    public override void Configure()
    {
    }

    protected override FrameworkElement CreateEditor()
    {
        var panel = new DockPanel();

        var buttons = CreateButtons(out var readOnly);
        // The buttons are added before the text box, so the text box, as the last child of the
        // DockPanel, fills the space left of them.
        foreach (var button in buttons)
        {
            button.SetValue(DockPanel.DockProperty, Dock.Right);
            panel.Children.Add(button);
        }
        
        Editor = new TextBox()
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        Editor.SetValue(DockPanel.DockProperty, Dock.Left);

        if (readOnly)
        {
            Editor.Background = new SolidColorBrush(Colors.Silver);
            Editor.IsEnabled = false;
        }

        Editor.TextChanged += (object o, System.Windows.Controls.TextChangedEventArgs e) =>
        {
            // Text set before loading does not count as a user edit.
            if (Loaded)
            {
                IsChanged = true;
                if (EditorDefinition.ImmediateUpdates) CheckChanged();
            }
        };
        Editor.LostFocus += (object o, RoutedEventArgs e) =>
        {
            if (IsChanged) CheckChanged();
        };

        panel.Children.Add(Editor);

        return panel;
    }

    public override int DesiredHeight()
    {
        return 25;
    }

    public override int DesiredWidth()
    {
        return int.MaxValue;
    }

    protected override string RetrieveValue()
    {
        return Editor.Text;
    }

    protected override void UpdateValue(string? value)
    {
        // An equal value is skipped, so no change check runs for a value that is already shown.
        if (Editor != null && value != Editor.Text)
        {
            Editor.Text = value;
            if(Loaded)
                CheckChanged();
        }
    }

    public override void SetFocus()
    {
        Editor.Focus();
        // Puts the caret after the last character of Value, or at the start when Value is empty or
        // null.
        Editor.CaretIndex = string.IsNullOrEmpty(Value) ? 0 : Value.Length;
    }

    public override void SetColor(Color color)
    {
        Editor.Background = new SolidColorBrush(color);
    }
}
