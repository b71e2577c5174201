/*
 * Defines the back end that DXF objects draw through, together with the alignment enums carried in
 * TextFormat. DrawText takes no font, so callers call SetFont just before each DrawText.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ObmeLor.Dxf;

public interface IGraphics
{
    DrawData DrawData { get; set; }
    
    void SetTransform(Matrix transform);

    void DrawLine(Color color, float thickness, params PointF[] points);

    void DrawPoint(Color color, float thickness, PointF point);

    void FillPolygon(Color color, params PointF[] points);

    void SetFont(float fontSize, FontStyle fontStyle = FontStyle.Regular);

    void SetFont(string fontName, float fontSize, FontStyle fontStyle = FontStyle.Regular);

    void DrawText(string text, Color color, PointF position, float rotation, TextFormat format);

    /// <summary>
    /// DxfText calls this width overload for Fit text. The scale argument carries 1 or -1 mirror
    /// factors.
    /// </summary>
    void DrawText(string text, Color color, PointF position, float rotation, float width, PointF scale);

    /// <summary>
    /// DxfText calls this size overload for Aligned text, passing the width times WidthFactor and
    /// the height.
    /// </summary>
    void DrawText(string text, Color color, PointF position, float rotation, SizeF size, PointF scale);

    void Clear(Color color);

    void Finish();
}

public enum TextAlignment
{
    Left,
    Center,
    Right,
    Fit,
    Justify
}

public enum TextLineAlignment
{
    Top,
    Center,
    Bottom,
    /// <summary>
    /// DxfText uses this for the Baseline rows of single-line text.
    /// </summary>
    Baseline
}
