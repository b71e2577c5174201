/*
 * Edits a TimeSpan field with a Syncfusion TimeSpanEdit in "h:mm" format, plus "<" and ">" buttons
 * that step the value by 15 minutes. A key handler treats the text as an hour part and a minute
 * part on either side of the colon, using period, Backspace and Tab to move between or clear them.
 * Value changes set IsChanged and call CheckChanged. When the control is resized, ResizeEditor
 * sets the editor's width to the available space minus the buttons.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ObmeLor.Core;
using Syncfusion.Windows.Shared;
using System;
using System.Windows.Controls;

namespace ObmeLor.DynamicGrid;

public class DurationEditorControl : DynamicEditorControl<TimeSpan, DurationEditor>
{

    /// <summary>
    /// Set by ValueChanged and never cleared here. After the first change, every loss of focus
    /// calls CheckChanged again.
    /// </summary>
    private bool IsChanged = false;
    public override void Configure()
    {

    }

    public DurationEditorControl() : base()
    {
        // The control sits left-aligned and is capped at 260 wide; ResizeEditor applies the same
        // cap.
        MaxWidth = 260;
        HorizontalAlignment = HorizontalAlignment.Left;
    }
    private TimeSpanEdit Editor = null!;
    private Button LessButton = null!;
    private Button MoreButton = null!;

    protected override FrameworkElement CreateEditor()
    {
        var panel = new DockPanel();
        panel.HorizontalAlignment = HorizontalAlignment.Stretch;

        Editor = new TimeSpanEdit
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Format = "h:mm",
            MinValue = TimeSpan.Zero,
            MaxValue = TimeSpan.MaxValue,
            ShowArrowButtons = false,
        };
        Editor.SetValue(DockPanel.DockProperty, Dock.Left);
        Editor.PreviewKeyDown += (o, e) =>
        {
            // The colon splits hours from minutes. In "1:30" it is at index 1, so a period selects
            // indexes 2–3, the minutes "30".
            int colonPosition = Editor.Text.IndexOf(":");
            if (e.Key == Key.OemPeriod)
            {
                Editor.Select(colonPosition + 1, 2);
                e.Handled = true;
            }
            else if (e.Key == Key.Back)
            {
                // The first Backspace replaces the selected part with "00". A second one, with
                // "00" still selected, moves the selection to the hour part.
                if (Editor.SelectedText.Equals("00"))
                    Editor.Select(0, colonPosition);
                else
                    Editor.SelectedText = "00";
                e.Handled = true;
            }
            else if (e.Key == Key.Tab)
            {
                // Shift+Tab from the minutes goes back to the hours. Shift+Tab from the hours
                // falls through to normal focus movement.
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    if (Editor.SelectionStart > colonPosition)
                    {
                        Editor.Select(0, colonPosition);
                        e.Handled = true;
                    }
                }
                else if (Editor.SelectionLength != Editor.Text.Length && Editor.SelectionStart < colonPosition)
                {
                    Editor.Select(colonPosition + 1, 2);
                    e.Handled = true;
                }
            }
        };
        Editor.ValueChanged += (o, e) => { IsChanged = true;  CheckChanged(); };
        Editor.LostFocus += (o, e) => { if ( IsChanged ) CheckChanged(); };

        LessButton = new Button
        {
            Content = "<",
            Width = 23,
            Margin = new Thickness(2,0,0,0),
            Focusable = false,
        };
        LessButton.SetValue(DockPanel.DockProperty, Dock.Right);
        LessButton.Click += (o, e) =>
        {
            // The value is clamped at zero: 1:30 becomes 1:15, and 0:10 becomes 0:00. A null value
            // also compares false and becomes zero.
            Editor.Value = Editor.Value >= TimeSpan.FromMinutes(15) ? Editor.Value.Value.Subtract(TimeSpan.FromMinutes(15)) : TimeSpan.Zero;
            CheckChanged();
        };

        MoreButton = new Button
        {
            Content = ">",
            Width = 23,
            Margin = new Thickness(2, 0, 0, 0),
            Focusable = false,
        };
        MoreButton.SetValue(DockPanel.DockProperty, Dock.Right);
        MoreButton.Click += (o, e) =>
        {
            // A null value starts at 0:15.
            Editor.Value = Editor.Value?.Add(TimeSpan.FromMinutes(15)) ?? TimeSpan.FromMinutes(15);
            CheckChanged();
        };

        // DockPanel lays out children in the order they are added. More takes the right edge, Less
        // sits to its left, and the editor, as the last child, fills what remains.
        panel.Children.Add(MoreButton);
        panel.Children.Add(LessButton);
        panel.Children.Add(Editor);
        return panel;
    }

    public override int DesiredHeight()
    {
        return 25;
    }

    public override int DesiredWidth()
    {
        return 150;
    }

    protected override TimeSpan RetrieveValue()
    {
        TimeSpan result = TimeSpan.Zero;
        // An empty editor reads as TimeSpan.Zero.
        if (Editor.Value != null)
        {
            result = Editor.Value.Value;
        }
        return result;
    }

    protected override void UpdateValue(TimeSpan value)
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

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        ResizeEditor(sizeInfo.NewSize.Width);
    }

    private void ResizeEditor(double width)
    {
        // A NaN or zero width is skipped, since there is no real size to lay out yet.
        if (Double.IsNaN(width) || width.Equals(0))
            return;

        // Buttons that are missing or hidden count as zero. Two visible 23-wide buttons with a
        // left margin of 2 take 50 in total.
        var buttonWidth = LessButton != null && MoreButton != null ?
            (LessButton.Visibility == Visibility.Visible ? LessButton.ActualWidth + LessButton.Margin.Left + LessButton.Margin.Right : 0) +
            (MoreButton.Visibility == Visibility.Visible ? MoreButton.ActualWidth + MoreButton.Margin.Left + MoreButton.Margin.Right : 0) : 0;

        // With Left alignment and a width of 300, the editor gets min(300, 260) − 50 = 210.
        Editor.Width = (HorizontalAlignment == HorizontalAlignment.Stretch ? width : Math.Min(width, MaxWidth)) - buttonWidth;
    }
}
