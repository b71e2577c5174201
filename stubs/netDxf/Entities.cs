// Stands in for netDxf (not served): the drawing entities the reader fills.
using netDxf.Blocks;
using netDxf.Tables;

namespace netDxf.Entities;

public abstract class EntityObject
{
    public Layer Layer { get; set; } = new Layer("0");
    public AciColor Color { get; set; } = new AciColor(256);
    public Linetype Linetype { get; set; } = new Linetype("ByLayer");
    public double LinetypeScale { get; set; } = 1;
    public bool IsVisible { get; set; } = true;

    internal T CopyStyleTo<T>(T other) where T : EntityObject
    {
        other.Layer = Layer;
        other.Color = Color;
        other.Linetype = Linetype;
        other.LinetypeScale = LinetypeScale;
        other.IsVisible = IsVisible;
        return other;
    }
}

public class Line : EntityObject
{
    public Vector3 StartPoint { get; set; }
    public Vector3 EndPoint { get; set; }
    public double Thickness { get; set; }
}

public class Point : EntityObject
{
}

public class Viewport : EntityObject
{
}

/// <summary>Angles are in degrees, counter-clockwise from start to end.</summary>
public class Arc : EntityObject
{
    public Vector3 Center { get; set; }
    public double Radius { get; set; }
    public double StartAngle { get; set; }
    public double EndAngle { get; set; } = 360;

    public Polyline2D ToPolyline2D(int precision)
    {
        // Unlike netDxf, which throws for a precision under 2, nothing checks the precision here.
        var sweep = EndAngle - StartAngle;
        while (sweep <= 0) sweep += 360;
        var result = CopyStyleTo(new Polyline2D());
        for (var i = 0; i < precision; i++)
        {
            var angle = (StartAngle + sweep * i / (precision - 1)) * Math.PI / 180;
            result.Vertexes.Add(new Polyline2DVertex(new Vector2(Center.X + Radius * Math.Cos(angle), Center.Y + Radius * Math.Sin(angle))));
        }
        return result;
    }
}

public class Ellipse : EntityObject
{
    public Vector3 Center { get; set; }
    /// <summary>The major axis end point, relative to the centre.</summary>
    internal Vector3 MajorAxisPoint { get; set; } = new(1, 0, 0);
    internal double Ratio { get; set; } = 1;
    internal double StartParameter { get; set; }
    internal double EndParameter { get; set; } = 2 * Math.PI;
    public double MajorAxis => 2 * Math.Sqrt(MajorAxisPoint.X * MajorAxisPoint.X + MajorAxisPoint.Y * MajorAxisPoint.Y);
    public double MinorAxis => MajorAxis * Ratio;

    public Polyline2D ToPolyline2D(int precision)
    {
        // As in Arc, a precision under 2 is not rejected here, unlike netDxf.
        var sweep = EndParameter - StartParameter;
        while (sweep <= 0) sweep += 2 * Math.PI;
        var result = CopyStyleTo(new Polyline2D());
        for (var i = 0; i < precision; i++)
        {
            var t = StartParameter + sweep * i / (precision - 1);
            double cos = Math.Cos(t), sin = Math.Sin(t) * Ratio;
            result.Vertexes.Add(new Polyline2DVertex(new Vector2(
                Center.X + MajorAxisPoint.X * cos - MajorAxisPoint.Y * sin,
                Center.Y + MajorAxisPoint.Y * cos + MajorAxisPoint.X * sin)));
        }
        return result;
    }
}

public class Polyline2DVertex(Vector2 position, double bulge = 0)
{
    public Vector2 Position { get; set; } = position;
    public double Bulge { get; set; } = bulge;
}

public class Polyline2D : EntityObject
{
    public List<Polyline2DVertex> Vertexes { get; } = [];
    public bool IsClosed { get; set; }

    /// <summary>Straight parts become lines and bulged parts arcs.</summary>
    public List<EntityObject> Explode()
    {
        var result = new List<EntityObject>();
        var count = IsClosed ? Vertexes.Count : Vertexes.Count - 1;
        for (var i = 0; i < count; i++)
        {
            var from = Vertexes[i];
            var to = Vertexes[(i + 1) % Vertexes.Count].Position;
            var p1 = from.Position;
            double dx = to.X - p1.X, dy = to.Y - p1.Y, chord = Math.Sqrt(dx * dx + dy * dy);
            if (from.Bulge == 0 || chord == 0)
            {
                result.Add(CopyStyleTo(new Line { StartPoint = new Vector3(p1.X, p1.Y, 0), EndPoint = new Vector3(to.X, to.Y, 0) }));
                continue;
            }
            // The centre lies off the chord's midpoint along its left normal.
            var offset = (1 - from.Bulge * from.Bulge) / (4 * from.Bulge);
            double cx = (p1.X + to.X) / 2 - dy * offset, cy = (p1.Y + to.Y) / 2 + dx * offset;
            double a1 = Math.Atan2(p1.Y - cy, p1.X - cx) * 180 / Math.PI, a2 = Math.Atan2(to.Y - cy, to.X - cx) * 180 / Math.PI;
            result.Add(CopyStyleTo(new Arc
            {
                Center = new Vector3(cx, cy, 0),
                Radius = Math.Sqrt((p1.X - cx) * (p1.X - cx) + (p1.Y - cy) * (p1.Y - cy)),
                StartAngle = from.Bulge > 0 ? a1 : a2,
                EndAngle = from.Bulge > 0 ? a2 : a1
            }));
        }
        return result;
    }
}

/// <summary>The corners in the file's order, where the third and fourth cross.</summary>
public class Solid : EntityObject
{
    public Vector2 FirstVertex { get; set; }
    public Vector2 SecondVertex { get; set; }
    public Vector2 ThirdVertex { get; set; }
    public Vector2 FourthVertex { get; set; }
}

public enum TextAlignment
{
    TopLeft, TopCenter, TopRight,
    MiddleLeft, MiddleCenter, MiddleRight,
    BottomLeft, BottomCenter, BottomRight,
    BaselineLeft, BaselineCenter, BaselineRight,
    Aligned, Middle, Fit
}

public class Text : EntityObject
{
    public string Value { get; set; } = "";
    public TextStyle Style { get; set; } = new TextStyle("Standard");
    public Vector3 Position { get; set; }
    public double Height { get; set; } = 1;
    public double Rotation { get; set; }
    public double Width { get; set; }
    public double WidthFactor { get; set; } = 1;
    public bool IsBackward { get; set; }
    public bool IsUpsideDown { get; set; }
    public TextAlignment Alignment { get; set; } = TextAlignment.BaselineLeft;
}

public enum MTextAttachmentPoint
{
    TopLeft = 1, TopCenter, TopRight,
    MiddleLeft, MiddleCenter, MiddleRight,
    BottomLeft, BottomCenter, BottomRight
}

public class MText : EntityObject
{
    public string Value { get; set; } = "";
    public TextStyle Style { get; set; } = new TextStyle("Standard");
    public Vector3 Position { get; set; }
    public double Height { get; set; } = 1;
    public double Rotation { get; set; }
    public MTextAttachmentPoint AttachmentPoint { get; set; } = MTextAttachmentPoint.TopLeft;

    /// <summary>The text with its formatting codes removed; \P becomes a line break.</summary>
    public string PlainText()
    {
        var text = System.Text.RegularExpressions.Regex.Replace(Value, @"\\[ACcFfHhQqTtWwp][^;]*;|\\[LlOoKk]|[{}]", "");
        return text.Replace("\\P", "\n").Replace("\\~", " ").Replace("\\\\", "\\");
    }
}

public class Insert : EntityObject
{
    public Block Block { get; set; }
    public Vector3 Position { get; set; }
    public Vector3 Normal { get; set; } = new(0, 0, 1);
    public double Rotation { get; set; }
    public Vector3 Scale { get; set; } = new(1, 1, 1);
}

/// <summary>Drawn through the block of lines and text that the file holds for it.</summary>
public class Dimension : EntityObject
{
    public Block Block { get; set; }
}
