/*
 * Draws a freehand stroke through Points with round caps and joins; Update pushes the current
 * points and styling onto the Polyline.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;

namespace ObmeLor.Avalonia.Components.ImageEditing;

internal class PolylineObject : IImageEditorObject
{
    public List<Point> Points { get; set; } = new();
    public IBrush? PrimaryBrush { get; set; }
    public double Thickness { get; set; } = 1;

    private Polyline Control = new();

    public Control GetControl() => Control;

    public void Update()
    {
        // ToList hands the control a copy, so points added to Points later show up only after the
        // next Update.
        Control.Points = Points.ToList();
        Control.Stroke = PrimaryBrush;
        Control.StrokeThickness = Thickness;
        Control.StrokeLineCap = PenLineCap.Round;
        Control.StrokeJoin = PenLineJoin.Round;
    }

    public void SetActive(bool active)
    {
    }
}
