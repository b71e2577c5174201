/*
 * Renders into a Syncfusion PDF graphics object. Geometry is not drawn under a PDF transform: the
 * last matrix from SetTransform is kept, and points are mapped through it before drawing. Text
 * maps only its anchor through that matrix. It then builds rotation and scale on the PDF state
 * between Save and Restore, using the rotation and scale that Utils reads from the matrix. SetFont
 * records the ascent ratio that the TextFormat overload uses for sizing.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

using Syncfusion.Pdf.Graphics;

using netDxf;
using netDxf.Entities;

namespace ObmeLor.Dxf;

public class PdfGraphics : IGraphics
{
    /// <summary>
    /// The ascent ratio is cell ascent over line spacing for the last font given to SetFont; it
    /// stays 0 until SetFont runs.
    /// </summary>
    private float _ascentRatio;

    public DrawData DrawData { get; set; }

    private Syncfusion.Pdf.Graphics.PdfGraphics Graphics { get; set; }

    private Matrix _transform = new Matrix();

    /// <summary>
    /// Used until SetFont replaces it.
    /// </summary>
    private PdfFont _font = new PdfStandardFont(PdfFontFamily.Helvetica, 12);

    public PdfGraphics(Syncfusion.Pdf.Graphics.PdfGraphics graphics)
    {
        Graphics = graphics;
    }

    public void Clear(Color color)
    {

    }

    public void SetTransform(Matrix transform)
    {
        _transform = transform;
    }

    public void DrawLine(Color color, float thickness, params PointF[] points)
    {
        // TransformPoints overwrites the caller's array in place. Each neighbouring pair is then
        // drawn, so a single point draws nothing.
        _transform.TransformPoints(points);

        var pen = new PdfPen(color, thickness);
        for (int i = 0; i < points.Length - 1; i++)
        {
            Graphics.DrawLine(pen, points[i], points[i + 1]);
        }
    }

    public void DrawPoint(Color color, float thickness, PointF point)
    {
        var p = Utils.Transform(_transform, point);
        var brush = new PdfSolidBrush(color);
        // Only the centre is transformed; thickness is used as a diameter in page units.
        Graphics.DrawEllipse(brush, p.X - thickness / 2, p.Y - thickness / 2, thickness, thickness);
    }

    public void SetFont(float fontSize, FontStyle fontStyle = System.Drawing.FontStyle.Regular)
    {
        // Builds the font from the system default family at the given size; its metrics supply the
        // ascent ratio.
        var f = new Font(SystemFonts.DefaultFont.FontFamily, fontSize);
        _ascentRatio = (float)f.FontFamily.GetCellAscent(f.Style) / (float)f.FontFamily.GetLineSpacing(f.Style);
        _font = new PdfTrueTypeFont(f);
    }

    public void SetFont(string fontName, float fontSize, System.Drawing.FontStyle fontStyle = System.Drawing.FontStyle.Regular)
    {
        var f = new System.Drawing.Font(fontName, fontSize);
        _ascentRatio = (float)f.FontFamily.GetCellAscent(f.Style) / (float)f.FontFamily.GetLineSpacing(f.Style);
        _font = new PdfTrueTypeFont(new System.Drawing.Font(fontName, fontSize));
    }

    public void DrawText(string text, Color color, PointF position, float rotation, TextFormat format)
    {
        var textFormat = new PdfStringFormat();
        // Maps horizontal alignment, with unknown values falling back to left.
        textFormat.Alignment = format.Alignment switch
        {
            TextAlignment.Center => PdfTextAlignment.Center,
            TextAlignment.Right => PdfTextAlignment.Right,
            TextAlignment.Justify => PdfTextAlignment.Justify,
            _ => PdfTextAlignment.Left
        };
        textFormat.LineAlignment = format.LineAlignment switch
        {
            TextLineAlignment.Center => PdfVerticalAlignment.Middle,
            TextLineAlignment.Bottom => PdfVerticalAlignment.Bottom,
            TextLineAlignment.Baseline => PdfVerticalAlignment.Bottom,
            _ => PdfVerticalAlignment.Top
        };

        // Baseline uses bottom alignment plus EnableBaseline, so the string sits on its baseline
        // at the anchor.
        if (format.LineAlignment == TextLineAlignment.Baseline) { textFormat.EnableBaseline = true; }

        Graphics.Save();

        var p = Utils.Transform(_transform, position);
        Graphics.TranslateTransform(p.X, p.Y);
        // The anchor goes through the stored matrix; the page is then rotated by the matrix angle
        // minus the text angle, and the text is drawn at the local origin.
        Graphics.RotateTransform(Utils.GetRotation(_transform) - rotation);

        var scale = Utils.GetScale(_transform);
        // For example, a matrix scale of 2 and a ratio of 0.8 scale by 2.5.
        Graphics.ScaleTransform(scale / _ascentRatio, scale / _ascentRatio);

        Graphics.DrawString(text, _font, new PdfSolidBrush(color), new System.Drawing.PointF(0, 0), textFormat);

        Graphics.Restore();
    }

    public void DrawText(string text, Color color, PointF position, float rotation, float width, PointF scale)
    {
        Graphics.Save();
        var p = Utils.Transform(_transform, position);
        Graphics.TranslateTransform(p.X, p.Y);
        Graphics.RotateTransform(Utils.GetRotation(_transform) - rotation);

        // For example, font height 13.8, size 12 and matrix scale 2 give 2.3; scale.Y multiplies
        // only the vertical axis.
        var worldScale = _font.Height / (float)_font.Size * Utils.GetScale(_transform);
        Graphics.ScaleTransform(worldScale, worldScale * scale.Y);

        if (scale.X != 1)
        {
            // Scales X about the horizontal centre of the given width, so the text stays centred.
            Graphics.TranslateTransform(width / 2, 0);
            Graphics.ScaleTransform(scale.X, 1);
            Graphics.TranslateTransform(-width / 2, 0);
        }

        // Text is justified and wraps within width, with no height limit.
        Graphics.DrawString(text, _font, new PdfSolidBrush(color), new System.Drawing.RectangleF(0, 0, width, float.MaxValue), new PdfStringFormat() { Alignment = PdfTextAlignment.Justify, LineAlignment = PdfVerticalAlignment.Top, EnableBaseline = true });
        Graphics.Restore();
    }

    public void DrawText(string text, Color color, PointF position, float rotation, SizeF size, PointF scale)
    {
        Graphics.Save();
        var p = Utils.Transform(_transform, position);
        Graphics.TranslateTransform(p.X, p.Y);
        Graphics.RotateTransform(Utils.GetRotation(_transform) - rotation);

        var worldScale = _font.Height / (float)_font.Size * Utils.GetScale(_transform);
        Graphics.ScaleTransform(worldScale, worldScale * scale.Y);

        // scale.Y is already applied above, so this block adds only the X factor about the box
        // centre.
        if (scale.X != 1 || scale.Y != 1)
        {
            Graphics.TranslateTransform(size.Width / 2, size.Height / 2);
            Graphics.ScaleTransform(scale.X, 1);
            Graphics.TranslateTransform(-size.Width / 2, -(size.Height) / 2);
        }
        // Text is clipped to the size box as well as justified in it.
        Graphics.DrawString(text, _font, new PdfSolidBrush(color), new RectangleF(0, 0, size.Width, size.Height), new PdfStringFormat() { Alignment = PdfTextAlignment.Justify, LineAlignment = PdfVerticalAlignment.Top, EnableBaseline = true });

        Graphics.Restore();
    }

    public void FillPolygon(Color color, params PointF[] points)
    {
        _transform.TransformPoints(points);
        var brush = new PdfSolidBrush(color);
        // Fills the polygon with the brush, after its points were mapped in place.
        Graphics.DrawPolygon(brush, points);
    }

    public void Finish() { }
}
