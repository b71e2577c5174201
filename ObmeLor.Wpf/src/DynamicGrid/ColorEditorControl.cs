/*
 * Edits a colour as a string using an Xceed ColorPicker with a Clear button beside it.
 * RetrieveValue writes the picker's nullable colour out as text, and UpdateValue parses it back.
 * An empty string stands for no colour in both directions, and changes to the selection, including
 * Clear, go through CheckChanged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using ObmeLor.Core;

namespace ObmeLor.DynamicGrid;

public class ColorEditorControl : DynamicEditorControl<string, ColorEditor>
{
    private Xceed.Wpf.Toolkit.ColorPicker Editor;

    static ColorEditorControl()
    {
    }

    public override void Configure()
    {
    }

    protected override FrameworkElement CreateEditor()
    {
        // LastChildFill is off, so both children dock left at their fixed widths instead of the
        // Clear button stretching over the rest of the row.
        var result = new DockPanel
        {
            LastChildFill = false
        };

        Editor = new Xceed.Wpf.Toolkit.ColorPicker
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            Width = 150
        };

        // Selection changes from the picker, from ClearButton_Click or from UpdateValue all report
        // through CheckChanged.
        Editor.SelectedColorChanged += (o,e)
            => CheckChanged();

        Editor.SetValue(DockPanel.DockProperty, Dock.Left);

        var clear = new Button
        {
            Content = "Clear",
            Margin = new Thickness(5, 0, 0, 0),
            Width = 50
        };
        clear.Click += ClearButton_Click;

        Editor.SetValue(DockPanel.DockProperty, Dock.Left);
        
        result.Children.Add(Editor);
        result.Children.Add(clear);

        return result;
    }

    private void ClearButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting null raises SelectedColorChanged, so clearing reaches CheckChanged like any
        // other edit.
        Editor.SelectedColor = null;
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
        // Color.ToString gives the hex form, such as "#FF0000FF" for opaque blue, which
        // ColorConverter in UpdateValue can read back. No selection yields "".
        return !Editor.SelectedColor.HasValue ? "" : (Editor.SelectedColor.Value.ToString() ?? "");
    }

    protected override void UpdateValue(string value)
    {
        // Empty or whitespace text clears the picker. Other text goes through ColorConverter,
        // which reads hex forms like "#FF0000FF" as well as names like "Red".
        if(!string.IsNullOrWhiteSpace(value))
        {
            Editor.SelectedColor = (Color?)ColorConverter.ConvertFromString(value);
        }
        else
        {
            Editor.SelectedColor = null;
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
