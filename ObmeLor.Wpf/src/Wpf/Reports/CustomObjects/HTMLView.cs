/*
 * A FastReport report component that shows HTML text taken from a bound data column. In the
 * designer it only prints the column name, while at run time it looks up the column value, lays
 * the HTML out with HtmlRenderer's WPF renderer into a bitmap and paints that bitmap into the
 * padded area. CalcHeight uses the same lookup and HtmlRenderer measurement so that a growable
 * object can stretch to fit the HTML. Serialize, Assign and the smart tag keep the DataColumn and
 * Padding settings in step between copies, saved reports and the designer.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Media.Imaging;
using FastReport;
using FastReport.Design;
using FastReport.Utils;
using ObmeLor.Core;
using ObmeLor.WPF;
using TheArtOfDev.HtmlRenderer.WPF;
using Drawing = System.Drawing;
using DrawingFont = System.Drawing.Font;
using Padding = System.Windows.Forms.Padding;

namespace ObmeLor.Wpf.Reports.CustomObjects
{
    /// <summary>
    /// Designer smart tag for picking the bound column: the constructor preselects the object's
    /// current DataColumn, and a click writes the chosen column back onto the HTMLView before the
    /// base handling runs.
    /// </summary>
    class HTMLViewSmartTag : DataColumnSmartTag
    {
        protected override void ItemClicked()
        {
            (Obj as HTMLView).DataColumn = DataColumn;
            base.ItemClicked();
        }
        
        public HTMLViewSmartTag(ComponentBase obj) : base(obj)
        {
            DataColumn = (Obj as HTMLView).DataColumn;
        }
    }
    
    public class HTMLView : ReportComponentBase
    {
        [Category("Data")]
        [Editor("FastReport.TypeEditors.DataColumnEditor, FastReport", typeof(System.Drawing.Design.UITypeEditor))]
        public string DataColumn { get; set; }

        [Category("Layout")]
        public Padding Padding { get; set; }

        public HTMLView()
        {
            Padding = Padding.Empty;
            // Turning on HasSmartTag is what makes the designer offer the tag built by
            // GetSmartTag.
            SetFlags(Flags.HasSmartTag, true);
            // CanGrow starts true, so CalcHeight measures the HTML instead of keeping the fixed
            // height.
            CanGrow = true;
            Width = 10f;
        }
        
        public override SmartTagBase GetSmartTag()
        {
            return new HTMLViewSmartTag(this);
        }

        public override System.Drawing.SizeF GetPreferredSize()
        {
            // Gives a default size of half an inch high under imperial units, otherwise 10
            // millimetres, with a width taken from the page width scaled by the matching unit
            // factor.
            if ((Page as ReportPage).IsImperialUnitsUsed)
                return new System.Drawing.SizeF(Page.Width / Units.Inches, Units.Inches * 0.5f);
            return new System.Drawing.SizeF(Page.Width / Units.Millimeters, Units.Millimeters * 10f);
        }
        
        public override void Serialize(FRWriter writer)
        {
            base.Serialize(writer);
            // Only values that differ from the comparison object are written, so settings left at
            // their defaults stay out of the saved report.
            if (writer.DiffObject is HTMLView src)
            {
                if (Padding != src.Padding)
                    writer.WriteValue("Padding", Padding);

                if (!string.Equals(DataColumn, src.DataColumn))
                    writer.WriteValue("DataColumn", DataColumn);
            }
        }
        public override void Assign(Base source)
        {
            base.Assign(source);
            if (source is HTMLView src)
            {
                Padding = src.Padding;
                DataColumn = src.DataColumn;
            }
        }

        public override float CalcHeight()
        {
            // Falls back to the base height in the designer, when growing is off, when no column
            // is bound, and below when the value is empty or not a string.
            if (IsDesigning || (!CanGrow) || string.IsNullOrWhiteSpace(DataColumn))
                return base.CalcHeight();

            // Square brackets are stripped so that an expression form such as "[Table.Column]" is
            // looked up as "Table.Column".
            string data = (Report.GetColumnValueNullable(DataColumn.Replace("[","").Replace("]","")) as string);
            if (string.IsNullOrWhiteSpace(data))
                return base.CalcHeight();

            // The measure width is doubled and so is the returned height: with Width 100,
            // horizontal padding 10 and vertical padding 4, HTML measured 50 high at max width 180
            // gives (50 + 4) * 2 = 108.
            var size = HtmlRender.Measure(data, (double)(Width - Padding.Horizontal)*2);

            return (float)(size.Height + Padding.Vertical)*2;
        }

        /// <summary>
        /// Runs the render callback into a DrawingVisual and rasterises it into a Pbgra32
        /// RenderTargetBitmap that is twice the requested width and height, at the given DPI.
        /// </summary>
        public static System.Windows.Media.Imaging.BitmapSource CreateBitmap(
            int width, 
            int height, 
            double dpiX,
            double dpiY,
            Action<System.Windows.Media.DrawingContext> render
        )
        {
            var visual = new System.Windows.Media.DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                render(context);
            }
            var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
                width*2,
                height*2,
                dpiX,
                dpiY,
                System.Windows.Media.PixelFormats.Pbgra32
            );
            bmp.Render(visual);
            return bmp;
        }

        public override void Draw(FRPaintEventArgs e)
        {
            base.Draw(e);
            DrawMarkers(e);
            string data;
            IGraphics g = e.Graphics;
            RectangleF rect = new RectangleF(AbsLeft + Padding.Left, AbsTop + Padding.Top, Width - Padding.Horizontal,
                Height - Padding.Vertical);
            StringFormat format = e.Cache.GetStringFormat(StringAlignment.Near, StringAlignment.Near,
                StringTrimming.None,
                StringFormatFlags.NoWrap, 0, 48f);
            // The font and brush are only used for the design-time column-name text.
            DrawingFont font = new DrawingFont(FontFamily.GenericSansSerif, 10f, FontStyle.Regular);
            Drawing.SolidBrush brush = new SolidBrush(Drawing.Color.Black);
            if (IsDesigning)
            {
                g.DrawString((DataColumn ?? ""), font, brush, rect, format);
            }
            else
            {
                g.ResetClip();
                // Clipping to the padded rectangle keeps the HTML bitmap, which can be larger than
                // the rectangle, inside the object's content area.
                g.SetClip(rect);
                if (Report?.SmoothGraphics == true)
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                }

                if (!string.IsNullOrWhiteSpace(DataColumn))
                {
                    data = (Report.GetColumnValueNullable(DataColumn.Replace("[", "").Replace("]", "")) as string);
                    // The HTML is laid out from the bitmap's top-left corner and wrapped at the
                    // padded width.
                    var image = CreateBitmap((int)rect.Width, (int)rect.Height, 96, 96, context =>
                    {
                        HtmlRender.Render(context, data!, 0, 0, (int)rect.Width);
                    });
                    using var bitmap = image.BitmapSourceToBitmap();
                    // The bitmap is drawn at its own pixel size rather than being scaled to the
                    // rectangle, so anything beyond the rectangle is cut off by the clip.
                    g.DrawImage(bitmap, rect.X, rect.Y, bitmap.Width, bitmap.Height);
                }
            }
            // The border is drawn last over the full, unpadded bounds, so it sits on top of the
            // content.
            Border.Draw(e, new RectangleF(AbsLeft, AbsTop, Width, Height));
        }

    }
}
