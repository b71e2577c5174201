/*
 * Wraps arcs, ellipses, solids and 2D polylines for drawing and measuring. Curves are drawn by
 * turning them into a polyline with a precision of 100, exploding it into simpler entities and
 * drawing each piece through the same conversion used for top-level entities. Pieces with no
 * wrapper are skipped. Arcs, ellipses and solids are measured with axis-aligned boxes around their
 * centre or vertices rather than from the drawn pieces.
 */
using System.Drawing;
using ObmeLor.Core;
using netDxf;
using netDxf.Entities;
using netDxf.Objects;

namespace ObmeLor.Dxf;

internal class DxfArc : IDxfObject
{
    public Arc Arc { get; set; }
    public DxfArc(Arc arc)
    {
        Arc = arc;
    }
    
    public void Draw(DrawData data)
    {
        if (!data.Data.ShouldDraw(Arc))
            return;

        var poly = Arc.ToPolyline2D(100);

        foreach (var v in poly.Explode())
        {
            var dxf = DxfUtils.ConvertEl(v);
            dxf?.Draw(data);
        }
    }

    public RectangleF? GetBounds(TransformData data)
    {
        if (!data.Data.ShouldDraw(Arc))
            return null;
        // A square whose side is twice the radius, centred on the arc's centre, encloses the whole
        // circle, so it holds the arc whatever its start and end angles.
        var offset = new Vector3(Arc.Radius, Arc.Radius, 0);
        return Utils.RectangleFromPoints(
            data.TransformPoint(Arc.Center - offset),
            data.TransformPoint(Arc.Center + offset)
        );
    }
}

internal class DxfEllipse : IDxfObject
{
    public Ellipse Ellipse { get; set; }
    public DxfEllipse(Ellipse ellipse)
    {
        Ellipse = ellipse;
    }
    public void Draw(DrawData data)
    {
        if (!data.Data.ShouldDraw(Ellipse))
            return;

        var poly = Ellipse.ToPolyline2D(100);

        foreach (var v in poly.Explode())
        {
            var dxf = DxfUtils.ConvertEl(v);
            dxf?.Draw(data);
        }
    }

    public RectangleF? GetBounds(TransformData data)
    {
        if (!data.Data.ShouldDraw(Ellipse))
            return null;
        // Half the major and minor axes give an axis-aligned box around the centre.
        var offset = new Vector3(Ellipse.MajorAxis / 2, Ellipse.MinorAxis / 2, 0);
        return Utils.RectangleFromPoints(
            data.TransformPoint(Ellipse.Center - offset),
            data.TransformPoint(Ellipse.Center + offset)
        );
    }
}

internal class DxfSolid : IDxfObject
{
    public Solid Solid { get; set; }
    public DxfSolid(Solid solid)
    {
        Solid = solid;
    }
    public void Draw(DrawData data)
    {
        if (!data.Data.ShouldDraw(Solid))
            return;

        // DXF solids list their third and fourth corners swapped relative to outline order, so
        // reordering them gives a quadrilateral whose edges do not cross.
        var polygon = new Vector2[]
        {
            Solid.FirstVertex,
            Solid.SecondVertex,
            Solid.FourthVertex,
            Solid.ThirdVertex

        };

        var color = data.ResolveColour(Solid.Color, Solid);

        // The polygon is filled without an outline, in the colour resolved for the entity.
        data.Graphics.FillPolygon(color, polygon.ToArray(x => TransformData.ConvertPoint(x)));
    }

    public RectangleF? GetBounds(TransformData data)
    {
        if (!data.Data.ShouldDraw(Solid))
            return null;
        var polygon = new Vector2[]
        {
            Solid.FirstVertex,
            Solid.SecondVertex,
            Solid.FourthVertex,
            Solid.ThirdVertex
        };
        
        return Utils.RectangleFromPoints(polygon.ToArray(data.TransformPoint));
    }
}

internal class DxfPolyline2D : IDxfObject
{
    public Polyline2D Polyline { get; set; }
    public DxfPolyline2D(Polyline2D polyline)
    {
        Polyline = polyline;
    }
    public void Draw(DrawData data)
    {
        if (!data.Data.ShouldDraw(Polyline))
            return;

        var flattened = Polyline.Explode();
        foreach (var v in flattened)
        {
            var dxf = DxfUtils.ConvertEl(v);
            dxf?.Draw(data);
        }
    }

    public RectangleF? GetBounds(TransformData data)
    {
        if (!data.Data.ShouldDraw(Polyline))
            return null;
        var all = Polyline.Explode().Select(DxfUtils.ConvertEl);

        // Pieces with no wrapper yield null bounds through the null-conditional call.
        return Utils.CombineBounds(all.Select(x => x?.GetBounds(data)));
    }
}
