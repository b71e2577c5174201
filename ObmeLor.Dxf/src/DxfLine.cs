/*
 * Draws a single line entity and measures it from its transformed end points. When the line's
 * linetype has a pattern, the line is broken into dashes, dots and gaps.
 */
using System.Drawing;
using System.Numerics;
using netDxf.Entities;
using netDxf.Tables;
using Color = System.Drawing.Color;
namespace ObmeLor.Dxf;

internal class DxfLine : IDxfObject
{
    public Line Line { get; set; }
        
    public void Draw(DrawData data)
    {
        if (!data.Data.ShouldDraw(Line))
            return;
            
        data.PushTransform();
            
        Color pen = data.ResolveColour(Line.Color, Line);
        float thickness = (float)Line.Thickness;
        // An empty pattern means a continuous line, drawn with one call below.
        if( Line.Linetype.Segments.Count > 0 )
        {
            // Manually break the line up into segments using the linetype pattern
            var start = TransformData.ConvertPoint(Line.StartPoint).ToVector2();
            var end = TransformData.ConvertPoint(Line.EndPoint).ToVector2();

            float length = Vector2.Distance(start, end);
            if( length > 0 )
            {
                // Lines
                var dir = Vector2.Normalize(end - start);
                // Each pass walks the whole pattern along dir and uses up length, and the pattern
                // repeats until the line is used up. A positive segment length is a dash, zero is
                // a dot and a negative length is a gap, all scaled by LinetypeScale. Example: the
                // pattern 0.5, -0.25 with scale 2 on a line of length 3 draws dash 1, gap 0.5,
                // dash 1, gap 0.5, which leaves 0.
                while( length > 0 )
                {
                    float before = length;
                    // Go through the linetype segments
                    foreach( var segment in Line.Linetype.Segments )
                    {
                        if( segment is LinetypeSimpleSegment simple )
                        {
                            if( simple.Length > 0 )
                            {
                                // Min clips the last dash at the end point.
                                float length2 =
                                    Math.Min(length,
                                        (float)(simple.Length * Line.LinetypeScale));

                                data.Graphics.DrawLine(pen, thickness, new PointF(start),
                                    new PointF(start + dir * length2));

                                length -= length2;
                                start += dir * length2;
                            }
                            else if( Math.Abs(simple.Length) <= 0 )
                            {
                                data.Graphics.DrawPoint(pen, thickness, new PointF(start));
                            }
                            else
                            {
                                // A gap may overshoot the end and leave length negative, which
                                // ends both loops.
                                float length2 = (float)(-simple.Length * Line.LinetypeScale);
                                // gap
                                length -= length2;
                                start += dir * length2;
                            }
                        }

                        if( length <= 0 )
                            break;
                    }

                    // A pass that only draws dots, or meets no simple segments, leaves length
                    // unchanged; without this check the loop would never end.
                    if( length >= before )
                    {
                        // The pattern cannot advance along the line, so the rest is drawn solid
                        data.Graphics.DrawLine(pen, thickness, new PointF(start), new PointF(end));
                        break;
                    }
                }
            }

        }
        else
        {
            data.Graphics.DrawLine(
                pen, thickness, [
                TransformData.ConvertPoint(Line.StartPoint),
                TransformData.ConvertPoint(Line.EndPoint)
            ]);
        }
        data.PopTransform();
    }
        
    public RectangleF? GetBounds(TransformData data)
    {
        if (!data.Data.ShouldDraw(Line))
            return null;
            
        // Bounds come from the two transformed end points only, so line thickness is not included.
        return Utils.RectangleFromPoints(
            data.TransformPoint(Line.StartPoint),
            data.TransformPoint(Line.EndPoint)
        );
    }
}
