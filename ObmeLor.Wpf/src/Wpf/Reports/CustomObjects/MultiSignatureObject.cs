/*
 * A report component that draws named signature images, each with its name printed as a caption
 * below the picture, using the shared grid or list layout. The bytes come from a data column
 * holding a dictionary of names to bytes, or from the "Images" value stored in the report. They
 * are decoded into Signatures only when items are loaded for drawing. Each item keeps LabelHeight
 * free below its picture: the height reported to the layout includes it, and DrawItem fits the
 * picture above it and renders the name inside it. TextFill and Font set the caption's colour and
 * font.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Linq;
using System.Windows;
using System.Windows.Forms;

using FastReport;
using FastReport.Utils;

using ObmeLor.Core;

using Font = System.Drawing.Font;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace ObmeLor.Wpf.Reports.CustomObjects
{
    public class MultiSignatureObject : MultiItemObject
    {
        /// <summary>
        /// Holds the value of TextFill; it is set in the constructor, and the setter rejects null.
        /// </summary>
        private FillBase textFill;

        /// <summary>
        /// Name-to-bytes entries that have not been decoded yet. While Signatures is null,
        /// Serialize writes these directly.
        /// </summary>
        private IDictionary<string, byte[]>? signatureData { get; set; }

        [Category("Data")]
        public string? DataColumn { get; set; }

        [Category("Data")]
        public Dictionary<string, Image>? Signatures { get; set; }

        [Category("Layout")]
        public float LabelHeight { get; set; }

        [Category("Appearance")]
        [Editor("FastReport.TypeEditors.FillEditor, FastReport", typeof(UITypeEditor))]
        public FillBase TextFill
        {
            get
            {
                return textFill;
            }

            set
            {
                // Null is rejected, and assigning a fill clears any Style.
                if (value == null)
                {
                    throw new ArgumentNullException("TextFill");
                }

                textFill = value;
                if (!string.IsNullOrEmpty(Style))
                {
                    Style = "";
                }
            }
        }

        [Category("Appearance")]
        public Font Font { get; set; }

        public MultiSignatureObject()
        {
            // The defaults are a 20 unit caption band, black text and the report's default font.
            LabelHeight = 20f;
            textFill = new SolidFill(Color.Black);
            Font = DrawUtils.DefaultReportFont;
        }

        public override void GetData()
        {
            base.GetData();

            if (!string.IsNullOrEmpty(DataColumn))
            {
                // Both are cleared before reading, so a column value that is not a name-to-bytes
                // dictionary leaves nothing to draw for this row.
                signatureData = null;
                Signatures = null;

                if (Report.GetColumnValueNullable(DataColumn) is IDictionary<string, byte[]> data)
                {
                    SetSignatureData(data);
                }
            }
        }

        private void SetSignatureData(IDictionary<string, byte[]> signatureData)
        {
            // The dictionary is kept by reference, without making a copy.
            this.signatureData = signatureData;
        }

        public override void Serialize(FRWriter writer)
        {
            base.Serialize(writer);

            MultiSignatureObject c = (writer.DiffObject as MultiSignatureObject)!;
            if (DataColumn != c.DataColumn)
            {
                writer.WriteValue("DataColumn", DataColumn);
            }

            // Font is written unless this is a preview with an unchanged font, and it is never
            // written for an item named "inherited".
            if (writer.SerializeTo != SerializeTo.Preview || Font != c.Font)
            {
                if (writer.ItemName != "inherited")
                {
                    writer.WriteValue("Font", Font);
                }
            }

            // The fill writes its own values under the "TextFill" name, compared against the diff
            // object's fill.
            if (TextFill != c.TextFill)
            {
                TextFill.Serialize(writer, "TextFill", c.TextFill);
            }

            // Signature bytes are skipped for source pages, and written for previews or whenever
            // there is no data column. Decoded signatures are encoded through ImageConverter into
            // the same name-to-bytes shape that Deserialize reads back.
            if (writer.SerializeTo != SerializeTo.SourcePages)
            {
                if (writer.SerializeTo == SerializeTo.Preview || string.IsNullOrEmpty(DataColumn))
                {
                    if (Signatures == null && signatureData != null)
                    {
                        writer.WriteStr("Images", Serialization.Serialize(signatureData, false));
                    }
                    else if (!writer.AreEqual(Signatures, c.Signatures))
                    {
                        writer.WriteStr("Images", Serialization.Serialize(Signatures?.ToDictionary(x => x.Key, x => (byte[])new ImageConverter().ConvertTo(x.Value, typeof(byte[]))!), false));
                    }
                }
            }
        }

        public override void Deserialize(FRReader reader)
        {
            base.Deserialize(reader);
            if (reader.HasProperty("TextFill"))
            {
                // The existing fill object is updated in place with the stored values.
                TextFill.Deserialize(reader, "TextFill");
            }

            if (reader.HasProperty("Images"))
            {
                SetSignatureData(Serialization.Deserialize<Dictionary<string, byte[]>>(reader.ReadStr("Images"), false));
            }

            // This applies to loads other than preview, clipboard and undo where no Font was
            // stored. If the creator version's first dotted part parses to a number below 2016,
            // the font becomes Arial 10; any parsing error leaves the current font.
            if (reader.DeserializeFrom != SerializeTo.Preview && reader.DeserializeFrom != SerializeTo.Clipboard && reader.DeserializeFrom != SerializeTo.Undo && !reader.HasProperty("Font") && reader.ItemName != "inherited")
            {
                string version = reader.Root.GetProp("ReportInfo.CreatorVersion");
                if (!string.IsNullOrEmpty(version))
                {
                    try
                    {
                        string[] s = version.Split('.');
                        int versionNumber = 0;
                        if (int.TryParse(s[0], out versionNumber) && versionNumber < 2016)
                        {
                            Font = new Font("Arial", 10);
                        }
                    }
                    catch
                    {
                        // Suppress exception
                    }
                }
            }
        }

        public override void Assign(Base source)
        {
            base.Assign(source);
            if (source is MultiSignatureObject d)
            {
                DataColumn = d.DataColumn;
                // The fill and font are shared by reference, and the signature images are cloned.
                // Undecoded bytes are shared only when the source had not decoded them.
                TextFill = d.TextFill;
                Font = d.Font;
                Signatures = d.Signatures?.ToDictionary(x => x.Key, x => x.Value.Clone() as Image);

                if (d.Signatures == null && d.signatureData != null)
                {
                    signatureData = d.signatureData;
                }
            }
        }

        /// <summary>
        /// Loads an signature from an array of bytes.
        /// Returns a placeholder signature if the conversion fails.
        /// </summary>
        public static Image? Load(byte[] bytes)
        {
            // Null or empty bytes yield no image, so LoadSignatures leaves that name out of
            // Signatures.
            if (bytes == null || bytes.Length == 0)
            {
                return null;
            }

            try
            {
                return new ImageConverter().ConvertFrom(bytes) as Image;
            }
            catch
            {
                // If decoding fails, a 10 by 10 bitmap with a red cross is returned, so the name
                // still gets a visible place.
                Bitmap image = new(10, 10);
                using (Graphics graphics = Graphics.FromImage(image))
                {
                    graphics.DrawLine(Pens.Red, 0, 0, 10, 10);
                    graphics.DrawLine(Pens.Red, 0, 10, 10, 0);
                }

                return image;
            }

        }

        /// <summary>
        /// Decodes each entry into Signatures, so Signatures can hold fewer names than the byte
        /// map. The byte map is then replaced by a new Dictionary with the same entries.
        /// </summary>
        private void LoadSignatures()
        {
            if (signatureData != null)
            {
                Signatures = [];
                var signaturesData = new Dictionary<string, byte[]>();
                foreach (var (name, bytes) in signatureData)
                {
                    byte[]? bytesStore = bytes;
                    Image? signature = Load(bytes);
                    if (signature != null)
                    {
                        Signatures.Add(name, signature);
                    }

                    signaturesData[name] = bytesStore;
                }

                signatureData = signaturesData;
            }
        }

        /// <summary>
        /// Maps the layout alignments to string alignments. Left and Stretch both become Near
        /// horizontally, and Top and Stretch both become Near vertically.
        /// </summary>
        internal StringFormat GetStringFormat(GraphicCache cache, StringFormatFlags flags, float scale)
        {
            StringAlignment align = StringAlignment.Near;
            if (HorizontalAlignment == HorizontalAlignment.Center)
            {
                align = StringAlignment.Center;
            }
            else if (HorizontalAlignment == HorizontalAlignment.Right)
            {
                align = StringAlignment.Far;
            }

            StringAlignment lineAlign = StringAlignment.Near;
            if (VerticalAlignment == VerticalAlignment.Center)
            {
                lineAlign = StringAlignment.Center;
            }
            else if (VerticalAlignment == VerticalAlignment.Bottom)
            {
                lineAlign = StringAlignment.Far;
            }

            return cache.GetStringFormat(align, lineAlign, StringTrimming.None, flags, 0f, 0f);
        }

        /// <summary>
        /// Splits the item's cell into a picture area of height h - LabelHeight above a caption
        /// band of LabelHeight at the bottom.
        /// </summary>
        protected override void DrawItem(FRPaintEventArgs e, Item item, float x, float y, float w, float h)
        {
            if (item is SignatureItem signatureItem)
            {
                float widthB = w;
                float heightB = h - LabelHeight;

                float ratio = (float)signatureItem.Image.Width / signatureItem.Image.Height;
                float w2, h2;
                // Comparing the image ratio with the area ratio picks the side that limits the
                // size. For a 100 by 100 area and a 300 by 100 image (ratio 3), w2 = 100 and h2 ≈
                // 33.3. Vertical centring then moves y2 down by about 33.3.
                if (ratio < widthB / heightB)
                {
                    h2 = heightB;
                    w2 = h2 * ratio;
                }
                else
                {
                    w2 = widthB;
                    h2 = w2 / ratio;
                }

                float x2 = x;
                float y2 = y;
                switch (HorizontalAlignment)
                {
                    case HorizontalAlignment.Center:
                        x2 += (widthB / 2) - (w2 / 2);
                        break;

                    case HorizontalAlignment.Right:
                        x2 += widthB - w2;
                        break;

                    // Stretch fills the area on that axis only, so the picture's proportions can
                    // change.
                    case HorizontalAlignment.Stretch:
                        w2 = widthB;
                        break;
                }

                switch (VerticalAlignment)
                {
                    case VerticalAlignment.Center:
                        y2 += (heightB / 2) - (h2 / 2);
                        break;

                    // Bottom alignment pushes the picture to the bottom of its area, next to the
                    // caption below it.
                    case VerticalAlignment.Bottom:
                        y2 += heightB - h2;
                        break;

                    case VerticalAlignment.Stretch:
                        h2 = heightB;
                        break;
                }

                // Caption rectangle starts LabelHeight above the item's bottom; its height is
                // LabelHeight, and the text renderer is also given LabelHeight.
                RectangleF rect = new(x * e.ScaleX, (y + h - LabelHeight) * e.ScaleY, w * e.ScaleX, LabelHeight * e.ScaleY);
                Brush? brush = null;
                // Solid fills use a cached brush. Other fills build a brush over the caption
                // rectangle, so the fill spans the caption.
                if (TextFill is SolidFill)
                {
                    brush = e.Cache.GetBrush((TextFill as SolidFill).Color);
                }
                else
                {
                    brush = TextFill.CreateBrush(rect,e.ScaleX,e.ScaleY);
                }

                // On screen, the font size follows the zoom and is corrected for the screen DPI
                // relative to 96. When printing, the stored size is used as it is.
                Font font = e.Cache.GetFont(Font.FontFamily, IsPrinting ? Font.Size : Font.Size * e.ScaleX * 96f / DrawUtils.ScreenDpi, Font.Style);
               
                e.Graphics.DrawImage(signatureItem.Image, x2 * e.ScaleX, y2 * e.ScaleY, w2 * e.ScaleX, h2 * e.ScaleY);

                // Stretch maps to Justify for the caption horizontally and to Top vertically.
                HorzAlign horizontalAlign =
                    HorizontalAlignment switch
                    {
                        HorizontalAlignment.Center => HorzAlign.Center,
                        HorizontalAlignment.Right => HorzAlign.Right,
                        HorizontalAlignment.Stretch => HorzAlign.Justify,
                        _ => HorzAlign.Left
                    };

                VertAlign verticalAlign =
                    VerticalAlignment switch
                    {
                        VerticalAlignment.Center => VertAlign.Center,
                        VerticalAlignment.Bottom => VertAlign.Bottom,
                        VerticalAlignment.Stretch => VertAlign.Top,
                        _ => VertAlign.Top
                    };

                StringFormat format = GetStringFormat(
                    e.Cache,
                    default,
                    e.ScaleX);
                // Renders the signature's name into the caption rectangle using the brush, the
                // font and the mapped alignments.
                new AdvancedTextRenderer(
                    signatureItem.Name,
                    e.Graphics,
                    font,
                    brush,
                    (Pen)null,
                    rect,
                    format,
                    horizontalAlign,
                    verticalAlign,
                    LabelHeight * e.ScaleY,
                    0,
                    1.0f,
                    false,
                    false,
                    false,
                    false,
                    e.ScaleX * 96.0f / DrawUtils.ScreenDpi,
                    IsPrinting ? 1.0f : e.ScaleX * 96.0f / DrawUtils.ScreenDpi,
                    (InlineImageCache)null,
                    IsPrinting).Draw();
            }
        }

        protected override IList<Item>? LoadItems()
        {
            if (Signatures == null)
            {
                LoadSignatures();
            }

            if (Signatures == null)
            {
                return null;
            }

            // Each item carries its name and LabelHeight, so the aspect ratio the layout sees
            // includes the caption band.
            return Signatures.Select(x => new SignatureItem(x.Key, x.Value, LabelHeight) as Item).ToList();
        }

        private class SignatureItem : Item
        {
            public string Name;
            public Image Image;

            public float Width
            {
                get
                {
                    return Image.Width;
                }
            }

            public float Height { get; }

            public SignatureItem(string name, Image image, float labelHeight)
            {
                Name = name;
                Image = image;
                // Because the height includes the label, a 300 by 100 image with a 20 unit label
                // gives the layout a ratio of 300 / 120 = 2.5.
                Height = image.Height + labelHeight;
            }
        }
    }
}
