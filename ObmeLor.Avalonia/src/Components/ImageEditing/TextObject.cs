/*
 * Shows Text in a TextBlock whose top-left corner sits at Point; Update copies the position, font
 * size, text and brush each time it runs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace ObmeLor.Avalonia.Components.ImageEditing;

internal class TextObject : IImageEditorObject
{
    public string Text { get; set; } = "";
    public IBrush? PrimaryBrush { get; set; }
    public Point Point { get; set; }
    public double FontSize { get; set; }

    private TextBlock Control = new();

    public Control GetControl() => Control;

    public void Update()
    {
        Canvas.SetLeft(Control, Point.X);
        Canvas.SetTop(Control, Point.Y);
        Control.FontSize = FontSize;
        Control.Text = Text;
        Control.Foreground = PrimaryBrush;
    }

    public void SetActive(bool active)
    {
    }
}
