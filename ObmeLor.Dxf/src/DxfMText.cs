/*
 * Draws a netDxf multiline text entity through IGraphics and measures how much space it takes up.
 * Draw passes the plain text, the font, the converted position, the rotation and a TextFormat
 * chosen from the attachment point, and the back end does the alignment. GetBounds builds the same
 * placement on a TransformData: it moves to the insertion point, rotates, flips Y, then shifts by
 * the measured size so the attachment point falls on the position. The font rules and attachment
 * cases are written out in both paths, so a change to one must be matched in the other.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using netDxf.Entities;
using ObmeLor.Core;

namespace ObmeLor.Dxf;

internal class DxfMText : IDxfObject
{
    public MText MText { get; set; }

    /// <summary>
    /// This 1x1 bitmap only supplies a Graphics for MeasureString. It is static, so every instance
    /// shares it.
    /// </summary>
    private static Bitmap _placeholderBitmap = new Bitmap(1, 1);

    public DxfMText(MText text)
    {
        MText = text;
    }

    /// <summary>
    /// Falls back to the system default family when the style names no font. Any style other than
    /// Italic or Bold maps to Regular.
    /// </summary>
    private Font GetFont()
    {
        FontFamily family = MText.Style.FontFamilyName.IsNullOrWhiteSpace()
            ? SystemFonts.DefaultFont.FontFamily
            : new FontFamily(MText.Style.FontFamilyName);
        FontStyle style = MText.Style.FontStyle switch
        {
            netDxf.Tables.FontStyle.Italic => FontStyle.Italic,
            netDxf.Tables.FontStyle.Bold   => FontStyle.Bold,
            _                              => FontStyle.Regular
        };
        
        return new Font(family, (float)MText.Height, style);
    }

    private string GetText()
    {
        // Removes every literal "^M" from the plain text, so drawing and measuring see the same
        // string.
        return MText.PlainText().Replace("^M", "");
    }

    private void Transform(TransformData data, Font font, string text, Graphics g)
    {
        data.Translate(new PointF((float)MText.Position.X, (float)MText.Position.Y));
        data.Rotate((float)MText.Rotation);
        // After this flip, the offsets below work in the text's own frame, where a negative Y
        // moves the text up.
        data.Scale(1, -1);
        SizeF size = g.MeasureString(text, font, PointF.Empty, StringFormat.GenericTypographic);
        // Middle rows move up by half the measured height and Bottom rows by the full height. For
        // example, 10-unit-tall text at BottomLeft moves by -10, so its bottom edge sits on the
        // position. Top rows use the baseline correction in the default case.
        switch (MText.AttachmentPoint)
        {
            case MTextAttachmentPoint.MiddleLeft:
            case MTextAttachmentPoint.MiddleCenter:
            case MTextAttachmentPoint.MiddleRight:
                data.Translate(new PointF(0, -size.Height / 2));
                break;
            case MTextAttachmentPoint.BottomLeft:
            case MTextAttachmentPoint.BottomCenter:
            case MTextAttachmentPoint.BottomRight:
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

        // The horizontal shift is chosen apart from the vertical one. With a measured width of 40,
        // Center rows move by -20, Right rows by -40 and Left rows stay put.
        switch (MText.AttachmentPoint)
        {
            case MTextAttachmentPoint.TopCenter:
            case MTextAttachmentPoint.MiddleCenter:
            case MTextAttachmentPoint.BottomCenter:
                data.Translate(new PointF(-(float)size.Width / 2, 0));
                break;
            case MTextAttachmentPoint.TopRight:
            case MTextAttachmentPoint.MiddleRight:
            case MTextAttachmentPoint.BottomRight:
                data.Translate(new PointF(-(float)size.Width, 0));
                break;
        }
    }
    public void Draw(DrawData data)
    {
        if (!data.Data.ShouldDraw(MText))
            return;
        
        var text = GetText();

        // This must pick the same family and style as GetFont, because bounds are measured with
        // GetFont while drawing uses the font set here.
        if (MText.Style.FontFamilyName.IsNullOrWhiteSpace())
            data.Graphics.SetFont((float)MText.Height, MText.Style.FontStyle switch
            {
                netDxf.Tables.FontStyle.Italic => FontStyle.Italic,
                netDxf.Tables.FontStyle.Bold   => FontStyle.Bold,
                _                              => FontStyle.Regular
            });
        else
            data.Graphics.SetFont(MText.Style.FontFamilyName, (float)MText.Height, MText.Style.FontStyle switch
            {
                netDxf.Tables.FontStyle.Italic => FontStyle.Italic,
                netDxf.Tables.FontStyle.Bold => FontStyle.Bold,
                _ => FontStyle.Regular
            });
        
        // Alignment goes to the back end as a format, not as offsets. Top rows and any unlisted
        // value fall back to Top and Left.
        var textFormat = new TextFormat()
        {
            LineAlignment = MText.AttachmentPoint switch
            {
                MTextAttachmentPoint.MiddleLeft or MTextAttachmentPoint.MiddleCenter
                    or MTextAttachmentPoint.MiddleRight => TextLineAlignment.Center,
                MTextAttachmentPoint.BottomLeft or MTextAttachmentPoint.BottomCenter
                    or MTextAttachmentPoint.BottomRight => TextLineAlignment.Bottom,
                _ => TextLineAlignment.Top
            },
            Alignment = MText.AttachmentPoint switch
            {
                MTextAttachmentPoint.TopCenter or MTextAttachmentPoint.MiddleCenter or MTextAttachmentPoint.BottomCenter => TextAlignment.Center,
                MTextAttachmentPoint.TopRight or MTextAttachmentPoint.MiddleRight or MTextAttachmentPoint.BottomRight  => TextAlignment.Right,
                _ => TextAlignment.Left
            }
        };
        data.Graphics.DrawText(text, data.ResolveColour(MText.Color, MText), TransformData.ConvertPoint(MText.Position),
            (float)MText.Rotation, textFormat);
    }

    public RectangleF? GetBounds(TransformData data)
    {
        if (!data.Data.ShouldDraw(MText))
            return null;
        var font = GetFont();
        var text = GetText();
        
        // The push keeps Transform's translate, rotate and flip local. The pop after measuring
        // gives the caller back its transform unchanged.
        data.PushTransform();
        
        using var g = Graphics.FromImage(_placeholderBitmap);
        Transform(data, font, text, g);
        
        var size = g.MeasureString(text, font, PointF.Empty, StringFormat.GenericTypographic);
        // The box is built from the transformed origin and the transformed far corner (width,
        // height) of the measured text.
        var bounds = Utils.RectangleFromPoints(
            data.TransformPoint(0, 0),
            data.TransformPoint(size.Width, size.Height)
        );
        data.PopTransform();
        
        return bounds;
    }
}
