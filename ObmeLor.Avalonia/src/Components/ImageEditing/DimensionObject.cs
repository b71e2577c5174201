/*
 * Draws a dimension annotation for the segment Point1–Point2. It has a measure line shifted
 * sideways by Offset, dashed extension lines back to the two points, arrowhead strokes at both
 * ends, and the Text label rotated to the segment's angle at its middle. Update rebuilds these
 * shapes in one Canvas but keeps any existing Thumb, then calls CreateThumb to size, rotate and
 * place that thumb over the measure line. Dragging the thumb adds the sideways part of the drag to
 * Offset and calls Update again. SetState supplies the scale factor used for drag distance and
 * thumb height; SetActive drops the thumb, and Update recreates one only while active.
 */
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;

namespace ObmeLor.Avalonia.Components.ImageEditing;

internal class DimensionObject : IImageEditorStateObject
{
    public string Text { get; set; } = "";

    public IBrush? PrimaryBrush { get; set; }
    public Point Point1 { get; set; }
    public Point Point2 { get; set; }
    /// <summary>
    /// Sideways distance, in canvas units, from the measured segment to the drawn line, taken along
    /// GetPerpVec; a negative value puts the line on the other side.
    /// </summary>
    public double Offset { get; set; } = 10;
    public double LineThickness { get; set; }

    public bool Complete { get; set; }

    private Canvas Control = new();

    private bool _active = true;

    /// <summary>
    /// Scale factor 1 is used until SetState supplies the editor's real state.
    /// </summary>
    private ImageEditorState _state = new(scaleFactor: 1);
    internal static Point ToPoint(Vector v) => new(x: v.X, y: v.Y);

    public Control GetControl() => Control;

    /// <summary>
    /// Unit vector from Point1 to Point2, e.g. (0,0)→(3,4) gives (0.6,0.8); coinciding points give
    /// the zero vector instead of dividing by zero.
    /// </summary>
    private Vector GetMainVec()
    {
        var p1 = new Vector(Point1.X, Point1.Y);
        var p2 = new Vector(Point2.X, Point2.Y);
        var a = p2 - p1;
        var l = a.Length;
        if (l == 0)
            a = new Vector(0, 0);
        else
            a = a / l;
        return a;
    }

    /// <summary>
    /// Main direction turned a quarter turn: (1,0) becomes (0,-1), so with y growing downward a
    /// positive Offset puts a left-to-right line above its points.
    /// </summary>
    private Vector GetPerpVec()
    {
        var a = GetMainVec();
        return new Vector(a.Y, -a.X);
    }

    /// <summary>
    /// Lays the thumb over the offset line as a strip as long as the segment, centred on its
    /// midpoint and rotated to the segment's angle; it does nothing before Update has created the
    /// thumb.
    /// </summary>
    private void CreateThumb()
    {
        var p1 = new Vector(Point1.X, Point1.Y);
        var p2 = new Vector(Point2.X, Point2.Y);
        var diff = p2 - p1;
        var l = diff.Length;
        if (l == 0)
            diff = new Vector(0, 0);
        else
            diff = diff / l;

        var perpVec = new Vector(diff.Y, -diff.X) * Offset;
        var th = 30;

        if (Thumb is not null)
        {
            Thumb.RenderTransform = new TransformGroup
            {
                Children = new Transforms
                {
                    new RotateTransform
                    {
                        Angle = Math.Atan2(y: diff.Y, x: diff.X) * 180 / Math.PI
                    }
                }
            };
            Thumb.BorderThickness = new Thickness(1);
            Thumb.Width = l;
            // The thumb height is 30 divided by the scale factor, but never under 20, e.g. scale 3
            // gives 20 and scale 0.5 gives 60.
            Thumb.Height = Math.Max(val1: 20, val2: th / _state.ScaleFactor);
            var mid = p1 + perpVec + diff * l / 2;
            // The left and top are set so the thumb's centre lands on the midpoint of the offset
            // line.
            Canvas.SetLeft(Thumb, mid.X - Thumb.Width / 2);
            Canvas.SetTop(Thumb, mid.Y - Thumb.Height / 2);
        }
    }

    public void SetState(ImageEditorState state)
    {
        _state = state;
        CreateThumb();
    }

    public void Update()
    {
        // Clears every shape from the previous Update except the thumb, so the control being
        // dragged stays in place while Update redraws.
        Control.Children.RemoveAll(Control.Children.Where(x => x is not global::Avalonia.Controls.Primitives.Thumb));

        var p1 = new Vector(Point1.X, Point1.Y);
        var p2 = new Vector(Point2.X, Point2.Y);
        var diff = p2 - p1;
        var l = diff.Length;

        if (l == 0)
            diff = new Vector(0, 0);
        else
            diff = diff / l;

        var perpVec = new Vector(diff.Y, -diff.X);

        // Each arrowhead arm reaches twice the line thickness along the line and across it;
        // thickness 2 gives arms 4 units each way, at 45 degrees.
        var lw2 = LineThickness * 2;
        var offsetvec = perpVec * Offset;
        var middle = p1 + offsetvec + diff * l / 2;

        // The main line is split in two at the middle so the SizeChanged handler can open a gap
        // for the label.
        var mline1 = new Line
        {
            StartPoint = ToPoint(p1 + offsetvec),
            EndPoint = ToPoint(middle),
            StrokeLineCap = PenLineCap.Round
        };
        var mline2 = new Line
        {
            StartPoint = ToPoint(middle),
            EndPoint = ToPoint(p2 + offsetvec),
            StrokeLineCap = PenLineCap.Round
        };

        // The arms at p1 run toward p2 and the arms at p2 run back toward p1, so each tip sits at
        // an end of the offset line.
        var lines = new List<Line>
        {
            mline1,
            mline2,
            new()
            {
                StartPoint = ToPoint(p1 + offsetvec),
                EndPoint = ToPoint(p1 + diff * lw2 + perpVec * lw2 + offsetvec),
                StrokeLineCap = PenLineCap.Square
            },
            new()
            {
                StartPoint = ToPoint(p1 + offsetvec),
                EndPoint = ToPoint(p1 + diff * lw2 - perpVec * lw2 + offsetvec),
                StrokeLineCap = PenLineCap.Square
            },
            new()
            {
                StartPoint = ToPoint(p2 + offsetvec),
                EndPoint = ToPoint(p2 - diff * lw2 + perpVec * lw2 + offsetvec),
                StrokeLineCap = PenLineCap.Square
            },
            new()
            {
                StartPoint = ToPoint(p2 + offsetvec),
                EndPoint = ToPoint(p2 - diff * lw2 - perpVec * lw2 + offsetvec),
                StrokeLineCap = PenLineCap.Square
            }
        };

        // Dashed lines join each measured point to the matching end of the offset line.
        var extensions = new List<Line>
        {
            new()
            {
                StartPoint = ToPoint(p1),
                EndPoint = ToPoint(p1 + offsetvec)
            },
            new()
            {
                StartPoint = ToPoint(p2),
                EndPoint = ToPoint(p2 + offsetvec)
            }
        };

        foreach (var line in extensions)
        {
            line.StrokeThickness = LineThickness;
            line.Stroke = PrimaryBrush;
            line.StrokeDashArray = new AvaloniaList<double>
            {
                2,
                2
            };
            Control.Children.Add(line);
        }

        foreach (var line in lines)
        {
            line.StrokeThickness = LineThickness;
            line.Stroke = PrimaryBrush;
            Control.Children.Add(line);
        }

        var fontsize = 20;
        var text = new TextBlock
        {
            Text = Text,
            FontSize = fontsize,
            TextAlignment = TextAlignment.Center,
            Foreground = PrimaryBrush,
            RenderTransform = new RotateTransform
            {
                Angle = Math.Atan2(y: diff.Y, x: diff.X) * 180 / Math.PI
            }
        };
        var textPos = p1 + perpVec * Offset + diff * l / 2;
        Canvas.SetLeft(text, textPos.X);
        Canvas.SetTop(text, textPos.Y);

        // Once the label is measured, both halves stop 5 units past the text on each side, e.g.
        // width 40 cuts the line at middle ∓25 along the segment. The label is also moved so its
        // centre sits on the middle.
        text.SizeChanged += (o, e) =>
        {
            mline1.EndPoint = ToPoint(middle - diff * (text.Bounds.Width / 2 + 5));
            mline2.StartPoint = ToPoint(middle + diff * (text.Bounds.Width / 2 + 5));

            Canvas.SetLeft(text, textPos.X - text.Bounds.Width / 2);
            Canvas.SetTop(text, textPos.Y - text.Bounds.Height / 2);
        };

        Control.Children.Add(text);

        // A zero-length segment gets no thumb, since its width would be zero.
        if (Thumb is null && _active && l > 0)
        {
            Thumb = new Thumb
            {
                Cursor = new Cursor(StandardCursorType.SizeAll),
                ZIndex = 1
            };
            Thumb.DragDelta += Thumb_DragDelta;
            Control.Children.Add(Thumb);
        }

        CreateThumb();
    }

    /// <summary>
    /// Turns v by angle radians and keeps its length.
    /// </summary>
    private Vector Rotate(Vector v, double angle)
    {
        angle = Math.Atan2(v.Y, v.X) + angle;
        var l = v.Length;
        return new Vector(l * Math.Cos(angle), l * Math.Sin(angle));
    }

    private Thumb? Thumb;

    private void Thumb_DragDelta(object? sender, VectorEventArgs e)
    {
        var a = GetMainVec();
        // Rotates the drag by the segment's angle and projects it onto the perpendicular, so
        // movement along the line is ignored. E.g. a horizontal line, a drag of (5,-8) and scale 2
        // give 8/2 = 4 added to Offset.
        var dv = Vector.Dot(Rotate(e.Vector, Math.Atan2(a.Y, a.X)), GetPerpVec()) / _state.ScaleFactor;
        Offset += dv;
        Update();
    }

    /// <summary>
    /// The thumb is removed both when activating and when deactivating; only the next Update can
    /// add it again.
    /// </summary>
    public void SetActive(bool active)
    {
        _active = active;
        if (Thumb is not null)
        {
            Control.Children.Remove(Thumb);
            Thumb = null;
        }
    }
}
