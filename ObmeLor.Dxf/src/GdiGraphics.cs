/*
 * Draws onto a GDI+ Graphics surface. Lines, points and polygons go straight to GDI+ and are
 * placed by Graphics.Transform, which DrawData replaces through SetTransform whenever its own
 * transform changes. Text drawing instead pushes, alters and pops the DrawData transform and
 * relies on that callback to move the GDI+ transform. So DrawData must be linked, and a font
 * chosen with SetFont, before any text is drawn.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

using System.Numerics;
using netDxf;



using ObmeLor.Core;

using netDxf.Entities;

namespace ObmeLor.Dxf;

public class GdiGraphics : IGraphics
{
    public Graphics Graphics { get; set; }

    public DrawData DrawData { get; set; }

    public GdiGraphics(Graphics graphics)
    {
        Graphics = graphics;
    }

    public void DrawLine(Color color, float thickness, params PointF[] points)
    {
        // Two points give one segment; any other count is joined as a polyline.
        if (points.Length == 2)
        {
            Graphics.DrawLine(new Pen(color, thickness), points[0], points[1]);
        }
        else
        {
            Graphics.DrawLines(new Pen(color, thickness), points);
        }
    }

    public void DrawPoint(Color color, float thickness, PointF point)
    {
        // Thickness is the diameter of a filled circle centred on the point.
        Graphics.FillEllipse(new SolidBrush(color), point.X - thickness / 2, point.Y - thickness / 2, thickness, thickness);
    }

    private Font Font { get; set; }

    /// <summary>
    /// Moves the origin to position, rotates, flips the Y axis and scales the glyphs, then shifts
    /// them vertically so the chosen line alignment lands on the origin.
    /// </summary>
    private void TransformTextVertical(string text, Font font, PointF position, float rotation, TextFormat format)
    {
        DrawData.Translate(position);
        DrawData.Rotate(rotation);
        DrawData.Scale(1, -1);

        // scale is the ascent as a fraction of line spacing, and s maps the measured typographic
        // height onto that ascent height. For example, a ratio of 0.787 and font height 20 give
        // 15.7; if the string measures 22 high, s is about 0.71.
        var scale = (float)font.FontFamily.GetCellAscent(font.Style) / (float)font.FontFamily.GetLineSpacing(font.Style);

        var dims = Graphics.MeasureString(text, font, new System.Drawing.PointF(), StringFormat.GenericTypographic);
        var s = (scale * font.Height) / dims.Height;


        DrawData.Scale(s, s);

        switch (format.LineAlignment)
        {
            case TextLineAlignment.Top:
                var y = scale * font.Height;
                var lineSpacing = font.FontFamily.GetLineSpacing(font.Style);
                var lineHeight = font.GetHeight(Graphics) / lineSpacing;

                // The two terms cancel when font.Height equals GetHeight(Graphics), leaving no
                // offset.
                DrawData.Translate(new PointF(0, -y + font.FontFamily.GetCellAscent(font.Style) * lineHeight));

                break;
            case TextLineAlignment.Center:
                DrawData.Translate(new PointF(0, -dims.Height / 2));
                break;
            case TextLineAlignment.Bottom:
                DrawData.Translate(new PointF(0, -dims.Height));
                break;
            case TextLineAlignment.Baseline:
                // Moves up by the ascent height so the baseline sits on the anchor.
                y = scale * font.Height;
                DrawData.Translate(new PointF(0, -y));
                break;
        }
    }

    public void DrawText(string text, Color color, PointF position, float rotation, TextFormat format)
    {

        // Blank text returns before any transform is pushed, so nothing needs popping.
        if (CoreUtils.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // The outer push undoes the whole text placement; each line pushes its own, so per-line
        // offsets don't add up.
        DrawData.PushTransform();
        TransformTextVertical(text, Font, position, rotation, format);

        var j = 0;
        // Splits on both CR and LF and drops empty entries, so a CRLF pair counts as one break and
        // blank lines vanish.
        foreach (var line in text.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            DrawData.PushTransform();
            // Line j moves down j font heights in the scaled text space.
            DrawData.Translate(0, j * Font.Height);
            var size = Graphics.MeasureString(line, Font);
            switch (format.Alignment)
            {
                case TextAlignment.Center:
                    DrawData.Translate(new PointF(-(float)size.Width / 2, 0));
                    break;
                case TextAlignment.Right:
                    DrawData.Translate(new PointF(-(float)size.Width, 0));
                    break;
                // Justify and any other value fall through to left alignment.
                default:
                case TextAlignment.Left:
                    break;
            }

            // Drawn at the origin, since placement comes entirely from the transform.
            Graphics.DrawString(line, Font, new SolidBrush(color), new PointF(0, 0), StringFormat.GenericTypographic);
            DrawData.PopTransform();
            ++j;
        }

        DrawData.PopTransform();
    }

    public void DrawText(string text, Color color, PointF position, float rotation, float width, PointF scale)
    {
        var size = Graphics.MeasureString(text, Font, new System.Drawing.PointF(), StringFormat.GenericTypographic);
        // The height keeps the measured aspect ratio: width 100 for a string measuring 50 by 10
        // gives height 20.
        DrawText(text, color, position, rotation, new System.Drawing.SizeF(width, size.Height * width / size.Width), scale);
    }

    public void DrawText(string text, Color color, PointF position, float rotation, SizeF size, PointF scale)
    {
        DrawData.PushTransform();

        DrawData.Translate(position);
        DrawData.Rotate(rotation);
        DrawData.Scale(1, -1);

        var width = size.Width;
        var height = size.Height;

        // Applies scale about the box centre, so stretching keeps the text centred in its box.
        DrawData.Translate(new PointF(width / 2, height / 2));
        DrawData.Scale(scale.X, scale.Y);
        DrawData.Translate(new PointF(-width / 2, -height / 2));

        // Width and height are taken from size, so this factor is 1 on each axis.
        DrawData.Scale(width / size.Width, height / size.Height);

        Graphics.DrawString(text, Font, new SolidBrush(color), new PointF(0, 0), StringFormat.GenericTypographic);
        DrawData.PopTransform();
    }

    public void FillPolygon(Color color, params PointF[] points)
    {
        Graphics.FillPolygon(new SolidBrush(color), points);
    }

    public void SetFont(string fontName, float fontSize, System.Drawing.FontStyle fontStyle)
    {
        // Each call replaces the font used by every later text call.
        Font = new Font(new FontFamily(fontName), fontSize, fontStyle);
    }

    public void SetFont(float fontSize, FontStyle fontStyle = System.Drawing.FontStyle.Regular)
    {
        Font = new Font(SystemFonts.DefaultFont.FontFamily, fontSize, fontStyle);
    }

    public void SetTransform(System.Drawing.Drawing2D.Matrix transform)
    {
        Graphics.Transform = transform;
    }

    public void Clear(Color color)
    {
        Graphics.Clear(color);
    }

    /// <summary>
    /// Draws immediately, so there is nothing left to flush.
    /// </summary>
    public void Finish() { }
}
