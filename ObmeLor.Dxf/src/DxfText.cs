/*
 * Draws a netDxf single-line text entity through IGraphics and measures its bounds. Fit and
 * Aligned text is handed to the width-driven DrawText overloads with a mirror direction. Other
 * alignments are placed by pushing a translate, rotate, width-factor scale and mirror onto the
 * transform, then drawing at the origin with a TextFormat. GetBounds builds a placement in
 * Transform on a TransformData. It stretches Aligned text uniformly and Fit text along X only to
 * fill Text.Width, and shifts other text by its measured size. It then maps the measured box
 * through that transform. The font choice is written out twice here, so it must be kept the same
 * in both places.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using netDxf.Entities;
using ObmeLor.Core;
using DxfTextAlignment = netDxf.Entities.TextAlignment;

namespace ObmeLor.Dxf;

internal class DxfText : IDxfObject
{
    public Text Text { get; set; }

    /// <summary>
    /// This 1x1 bitmap only supplies a Graphics for MeasureString. It is static and shared by every
    /// instance.
    /// </summary>
    private static Bitmap _placeholderBitmap = new Bitmap(1, 1);

    public DxfText(Text text)
    {
        Text = text;
    }

    /// <summary>
    /// Uses the system default family when the style names none. Styles other than Italic and Bold
    /// become Regular.
    /// </summary>
    private Font GetFont()
    {
        FontFamily family = Text.Style.FontFamilyName.IsNullOrWhiteSpace()
            ? SystemFonts.DefaultFont.FontFamily
            : new FontFamily(Text.Style.FontFamilyName);
        FontStyle style = Text.Style.FontStyle switch
        {
            netDxf.Tables.FontStyle.Italic => FontStyle.Italic,
            netDxf.Tables.FontStyle.Bold   => FontStyle.Bold,
            _                              => FontStyle.Regular
        };
        
        return new Font(family, (float)Text.Height, style);
    }

    private string GetText()
    {
        return Text.Value;
    }

    private void Transform(TransformData data, Font font, string text, Graphics g)
    {
        data.Translate(new PointF((float)Text.Position.X, (float)Text.Position.Y));
        data.Rotate((float)Text.Rotation);
        // After this flip, the offsets below are in the text frame, where a negative Y moves the
        // text up.
        data.Scale(1, -1);
        SizeF size = g.MeasureString(text, font, PointF.Empty, StringFormat.GenericTypographic);
        // Aligned scales both axes by the target width over the measured width. For example, a
        // Width of 50 with a measured 25 gives a scale of 2, which also doubles the height.
        if (Text.Alignment == DxfTextAlignment.Aligned)
        {
            data.Scale((float)(Text.Width / size.Width));
        }
        else if (Text.Alignment == DxfTextAlignment.Fit)
        {
            // Fit stretches only X. The same 50 over 25 gives a scale of (2, 1), so the height is
            // unchanged.
            data.Scale((float)(Text.Width / size.Width), 1);
        }
        else
        {
            // Aligned and Fit skip these shifts because their scale already places them. Middle
            // rows move up by half the height and Bottom rows by the full height. Top and Baseline
            // rows take the default correction.
            switch (Text.Alignment)
            {
                case DxfTextAlignment.MiddleLeft:
                case DxfTextAlignment.MiddleCenter:
                case DxfTextAlignment.MiddleRight:
                case DxfTextAlignment.Middle:
                    data.Translate(new PointF(0, -size.Height / 2));
                    break;
                case DxfTextAlignment.BottomLeft:
                case DxfTextAlignment.BottomCenter:
                case DxfTextAlignment.BottomRight:
                    data.Translate(new PointF(0, -size.Height));
                    break;
                default:
                    // A little hack, since TextRenderer doesn't correctly render text using embedded fonts with line height transformed. We use the font's line height (baseline) to determine the offset of the text.
                    var scale = font.FontFamily.GetCellAscent(font.Style);
                    var lineSpacing = font.FontFamily.GetLineSpacing(font.Style);
                    var heightModifier = scale * font.Height / font.FontFamily.GetEmHeight(font.Style);
                    var currentHeight = font.GetHeight(g) / lineSpacing;
                    data.Translate(new PointF(0, -heightModifier + scale * currentHeight));
                    break;
            }

            // Center rows and Middle move left by half the measured width, and Right rows by the
            // full width. For example, a width of 40 gives -20 or -40.
            switch (Text.Alignment)
            {
                case DxfTextAlignment.TopCenter:
                case DxfTextAlignment.MiddleCenter:
                case DxfTextAlignment.BottomCenter:
                case DxfTextAlignment.Middle:
                    data.Translate(new PointF(-(float)size.Width / 2, 0));
                    break;
                case DxfTextAlignment.TopRight:
                case DxfTextAlignment.MiddleRight:
                case DxfTextAlignment.BottomRight:
                    data.Translate(new PointF(-(float)size.Width, 0));
                    break;
            }
        }
    }
    public void Draw(DrawData data)
    {
        if (!data.Data.ShouldDraw(Text))
            return;
        
        var text = GetText();

        // This must match GetFont, because the bounds are measured with GetFont while drawing uses
        // the font set here.
        if (Text.Style.FontFamilyName.IsNullOrWhiteSpace())
            data.Graphics.SetFont((float)Text.Height, Text.Style.FontStyle switch
            {
                netDxf.Tables.FontStyle.Italic => System.Drawing.FontStyle.Italic,
                netDxf.Tables.FontStyle.Bold   => System.Drawing.FontStyle.Bold,
                _                              => System.Drawing.FontStyle.Regular
            });
        else
            data.Graphics.SetFont(Text.Style.FontFamilyName, (float)Text.Height, Text.Style.FontStyle switch
            {
                netDxf.Tables.FontStyle.Italic => System.Drawing.FontStyle.Italic,
                netDxf.Tables.FontStyle.Bold   => System.Drawing.FontStyle.Bold,
                _                              => System.Drawing.FontStyle.Regular
            });
        if (Text.Alignment is DxfTextAlignment.Fit or DxfTextAlignment.Aligned)
        {
            // Each component is 1 or -1, so backward text mirrors X and upside-down text mirrors
            // Y.
            var direction = new PointF(Text.IsBackward ? -1 : 1, Text.IsUpsideDown ? -1 : 1);
            if (Text.Alignment == DxfTextAlignment.Aligned)
            {
                // Aligned gets both the target width, scaled by WidthFactor, and the height. For
                // example, a Width of 50 with a WidthFactor of 0.8 gives 40.
                data.Graphics.DrawText(text, data.ResolveColour(Text.Color, Text), TransformData.ConvertPoint(Text.Position),
                    (float)Text.Rotation, new SizeF((float)(Text.Width * Text.WidthFactor), (float)Text.Height), direction);
            }
            else
            {
                // Fit passes only the target width, so the back end stretches the text along X
                // alone.
                data.Graphics.DrawText(text, data.ResolveColour(Text.Color, Text), TransformData.ConvertPoint(Text.Position),
                    (float)Text.Rotation, (float)(Text.Width * Text.WidthFactor), direction);
            }
        }
        else
        {
            
            // Baseline rows map to Baseline. Center rows and Middle share the horizontal Center.
            var textFormat = new TextFormat
            {
                LineAlignment = Text.Alignment switch
                {
                    DxfTextAlignment.Aligned or DxfTextAlignment.Fit => TextLineAlignment.Baseline,
                    DxfTextAlignment.MiddleLeft or DxfTextAlignment.MiddleCenter or DxfTextAlignment.MiddleRight or DxfTextAlignment.Middle => TextLineAlignment.Center,
                    DxfTextAlignment.BottomLeft or DxfTextAlignment.BottomCenter or DxfTextAlignment.BottomRight => TextLineAlignment.Bottom,
                    DxfTextAlignment.BaselineLeft or DxfTextAlignment.BaselineCenter or DxfTextAlignment.BaselineRight => TextLineAlignment.Baseline,
                    _                                                                                         => TextLineAlignment.Top
                },
                Alignment = Text.Alignment switch
                {
                    DxfTextAlignment.Aligned => TextAlignment.Justify,
                    DxfTextAlignment.Fit     => TextAlignment.Fit,
                    DxfTextAlignment.TopCenter or DxfTextAlignment.MiddleCenter or DxfTextAlignment.BottomCenter or DxfTextAlignment.BaselineCenter or DxfTextAlignment.Middle => TextAlignment.Center,
                    DxfTextAlignment.TopRight or DxfTextAlignment.MiddleRight or DxfTextAlignment.BottomRight or DxfTextAlignment.BaselineRight                  => TextAlignment.Right,
                    _ => TextAlignment.Left
                }
            };
            // The push and pop bracket the four transform steps, so this text's placement does not
            // carry over to the entities drawn after it.
            data.PushTransform();
            data.Translate(TransformData.ConvertPoint(Text.Position));
            data.Rotate((float)Text.Rotation);
            data.Scale((float)Text.WidthFactor, 1);
            // The mirror is applied after the width factor. Both are axis scales, so the order
            // does not change the result.
            data.Scale(Text.IsBackward ? -1 : 1, Text.IsUpsideDown ? -1 : 1);
            // Position and rotation are already in the transform, so the text is drawn at the
            // origin with a rotation of 0.
            data.Graphics.DrawText(text, data.ResolveColour(Text.Color, Text), PointF.Empty, 0, textFormat);
            data.PopTransform();
        }
    }

    public RectangleF? GetBounds(TransformData data)
    {
        if (!data.Data.ShouldDraw(Text))
            return null;
        var font = GetFont();
        var text = GetText();
        
        // The pop after measuring gives the caller back its transform unchanged.
        data.PushTransform();

        using var g = Graphics.FromImage(_placeholderBitmap);
        
        Transform(data, font, text, g);
        
        var size = g.MeasureString(text, font, PointF.Empty, StringFormat.GenericTypographic);
        // Only the transformed origin and the transformed corner (width, height) of the measured
        // text make up the box.
        var bounds = Utils.RectangleFromPoints(
            data.TransformPoint(0, 0),
            data.TransformPoint(size.Width, size.Height)
        );
        data.PopTransform();
        
        return bounds;
    }
}
