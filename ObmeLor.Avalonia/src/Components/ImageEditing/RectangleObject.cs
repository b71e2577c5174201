/*
 * Draws a rectangle filling the box between Point1 and Point2 in either order. Update copies the
 * brushes and thickness onto the Rectangle and places it on the canvas; SetActive does nothing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;

namespace ObmeLor.Avalonia.Components.ImageEditing;

internal class RectangleObject : IImageEditorObject
{
    public IBrush? PrimaryBrush { get; set; }
    public IBrush? SecondaryBrush { get; set; }
    public Point Point1 { get; set; }
    public Point Point2 { get; set; }
    public double Thickness { get; set; } = 1;

    private Rectangle Control = new();

    public Control GetControl() => Control;

    public void Update()
    {
        Control.Stroke = PrimaryBrush;
        Control.Fill = SecondaryBrush;
        Control.StrokeThickness = Thickness;
        // The smaller coordinate on each axis is the top-left corner, so (40,10) and (20,30) give
        // left 20, top 10, size 20 by 20.
        var p = new Point(Math.Min(val1: Point1.X, val2: Point2.X), Math.Min(val1: Point1.Y, val2: Point2.Y));
        Canvas.SetLeft(Control, p.X);
        Canvas.SetTop(Control, p.Y);
        Control.Width = Math.Abs(value: Point2.X - Point1.X);
        Control.Height = Math.Abs(value: Point2.Y - Point1.Y);
    }

    public void SetActive(bool active)
    {
    }
}
