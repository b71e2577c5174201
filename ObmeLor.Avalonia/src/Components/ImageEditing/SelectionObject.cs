/*
 * Marks a selected region as a dashed rectangle between Point1 and Point2 in either order.
 * GetTopLeft and GetSize give that normalised box to callers and to Update, which places the
 * rectangle with them. The stroke uses a black-and-white checker brush rather than PrimaryBrush.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;

namespace ObmeLor.Avalonia.Components.ImageEditing;

internal class SelectionObject : IImageEditorObject
{
    public IBrush? PrimaryBrush { get; set; }

    public Point Point1 { get; set; }
    public Point Point2 { get; set; }
    private Rectangle Control = new();
    public Control GetControl() => Control;

    /// <summary>
    /// Corner with the smaller x and smaller y, so the box is the same whichever point was set
    /// first.
    /// </summary>
    public Point GetTopLeft() => new(x: Math.Min(val1: Point1.X, val2: Point2.X),
        y: Math.Min(val1: Point1.Y, val2: Point2.Y));

    public Size GetSize() => new(width: Math.Abs(value: Point2.X - Point1.X), height: Math.Abs(value: Point2.Y - Point1.Y));

    public void Update()
    {
        // Each Update builds a new checker brush for the 5-unit dashed outline.
        Control.Stroke = GetBrush();
        Control.StrokeThickness = 5;
        Control.StrokeDashArray = new AvaloniaList<double>
        {
            2,
            2
        };
        var p = GetTopLeft();
        var s = GetSize();
        Canvas.SetLeft(Control, p.X);
        Canvas.SetTop(Control, p.Y);
        Control.Width = s.Width;
        Control.Height = s.Height;
    }

    /// <summary>
    /// Builds a 10 by 10 canvas of four 5 by 5 squares, white top-left and bottom-right, black in
    /// the others. The tile rectangle is 4 by 4 absolute units, so each 10-unit pattern repeats
    /// every 4 units along the stroke.
    /// </summary>
    private IBrush GetBrush()
    {
        var brush = new VisualBrush
        {
            TileMode = TileMode.Tile,
            DestinationRect = new RelativeRect(x: 0, y: 0, width: 4, height: 4,
                unit: RelativeUnit.Absolute)
        };
        var canv = new Canvas
        {
            Width = 10,
            Height = 10
        };
        var r1 = new Rectangle
        {
            Width = 5,
            Height = 5
        };
        var r2 = new Rectangle
        {
            Width = 5,
            Height = 5
        };
        var r3 = new Rectangle
        {
            Width = 5,
            Height = 5
        };
        var r4 = new Rectangle
        {
            Width = 5,
            Height = 5
        };
        Canvas.SetLeft(r2, 5);
        Canvas.SetTop(r2, 0);
        Canvas.SetLeft(r3, 5);
        Canvas.SetTop(r3, 5);
        Canvas.SetLeft(r4, 0);
        Canvas.SetTop(r4, 5);

        r1.Fill = new SolidColorBrush(color: Colors.White, opacity: 1);
        r2.Fill = new SolidColorBrush(color: Colors.Black, opacity: 1);
        r3.Fill = new SolidColorBrush(color: Colors.White, opacity: 1);
        r4.Fill = new SolidColorBrush(color: Colors.Black, opacity: 1);

        canv.Children.Add(r1);
        canv.Children.Add(r2);
        canv.Children.Add(r3);
        canv.Children.Add(r4);

        brush.Visual = canv;
        return brush;
    }

    public void SetActive(bool active)
    {
    }
}
