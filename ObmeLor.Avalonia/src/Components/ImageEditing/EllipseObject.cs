/*
 * Draws an ellipse filling the box between Point1 and Point2 in either order. Update copies the
 * brushes and thickness onto the Ellipse and places it on the canvas; SetActive does nothing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;

namespace ObmeLor.Avalonia.Components.ImageEditing;

internal class EllipseObject : IImageEditorObject
{
    public IBrush? PrimaryBrush { get; set; }
    public IBrush? SecondaryBrush { get; set; }
    public Point Point1 { get; set; }
    public Point Point2 { get; set; }
    public double Thickness { get; set; } = 1;

    private Ellipse Control = new();

    public Control GetControl() => Control;

    public void Update()
    {
        Control.Stroke = PrimaryBrush;
        Control.Fill = SecondaryBrush;
        Control.StrokeThickness = Thickness;
        // Taking the smaller coordinate on each axis allows any drag direction: (10,50) and
        // (30,20) give left 10, top 20, size 20 by 30.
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
