/*
 * A report component that draws a set of images, taken either from a data column for each row or
 * from bytes stored in the report, using the grid or list layout of its base class. Bytes are held
 * in imageData and are decoded into Images only when items are first loaded for drawing. GetData
 * clears both, so each row starts fresh. Serialize writes whichever form is available, and
 * Deserialize restores only the bytes, leaving decoding to the next draw.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;

using FastReport;
using FastReport.Utils;

using ObmeLor.Core;

namespace ObmeLor.Wpf.Reports.CustomObjects
{
    public class MultiImageObject : MultiItemObject
    {
        /// <summary>
        /// Raw image bytes that have not been decoded yet. While Images is still null, Serialize
        /// writes these directly instead of re-encoding.
        /// </summary>
        private List<byte[]>? imageData { get; set; }

        [Category("Data")]
        public string? DataColumn { get; set; }

        [Category("Data")]
        public List<Image>? Images { get; set; }

        public override void GetData()
        {
            base.GetData();

            if (!string.IsNullOrEmpty(DataColumn))
            {
                // Clearing both here means that a column value of any other type leaves nothing to
                // draw, rather than keeping the previous row's images.
                Images = null;
                imageData = null;

                object value = Report.GetColumnValueNullable(DataColumn);
                if (value is List<byte[]> list)
                {
                    SetImageData(list);
                }
                else if (value is IEnumerable<byte[]> enumerable)
                {
                    SetImageData(enumerable);
                }
            }
        }

        /// <summary>
        /// Both overloads store a new list built with ToList, so later changes to the caller's list
        /// do not reach this object.
        /// </summary>
        private void SetImageData(IEnumerable<byte[]> imageData)
        {
            this.imageData = imageData.ToList();
        }

        private void SetImageData(List<byte[]> imageData)
        {
            this.imageData = imageData.ToList();
        }

        public override void Serialize(FRWriter writer)
        {
            base.Serialize(writer);

            MultiImageObject? c = writer.DiffObject as MultiImageObject;
            if (c != null)
            {
                if (DataColumn != c.DataColumn)
                {
                    writer.WriteValue("DataColumn", DataColumn);
                }

                // Image bytes are skipped when writing source pages. They are written for
                // previews, or for any other target when there is no data column, so that static
                // images stay with the report.
                if (writer.SerializeTo != SerializeTo.SourcePages)
                {
                    if (writer.SerializeTo == SerializeTo.Preview || string.IsNullOrEmpty(DataColumn))
                    {
                        // Undecoded bytes are written as they are. Decoded images are encoded
                        // through ImageConverter only when they differ from the diff object's
                        // images.
                        if (Images == null && imageData != null)
                        {
                            writer.WriteStr("Images", Serialization.Serialize(imageData, false));
                        }
                        else if (Images != null && !writer.AreEqual(Images, c.Images))
                        {
                            List<byte[]> bytes = Images.Select(x => (byte[])new ImageConverter().ConvertTo(x, typeof(byte[]))!).ToList();
                            writer.WriteStr("Images", Serialization.Serialize(bytes, false));
                        }
                    }
                }
            }
        }

        public override void Deserialize(FRReader reader)
        {
            base.Deserialize(reader);

            if (reader.HasProperty("Images"))
            {
                // Only the bytes are restored here; LoadItems decodes them later, but only if
                // Images is null at that point.
                SetImageData(Serialization.Deserialize<List<byte[]>>(reader.ReadStr("Images"), false));
            }
        }

        public override void Assign(Base source)
        {
            base.Assign(source);
            if (source is MultiImageObject d)
            {
                DataColumn = d.DataColumn;
                // Each image is cloned so the copy can be changed on its own. The raw bytes are
                // shared by reference, and only when the source had not decoded them yet.
                Images = d.Images?.Select(x => x.Clone() as Image).ToList();

                if (d.Images == null && d.imageData != null)
                {
                    imageData = d.imageData;
                }
            }
        }

        /// <summary>
        /// Loads an image from an array of bytes.
        /// Returns a placeholder image if the conversion fails.
        /// </summary>
        public static Image? Load(byte[] bytes)
        {
            // Null or empty input yields no image, so LoadImages skips that entry.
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
                // If decoding fails, a 10 by 10 bitmap with a red cross is returned, so the bad
                // entry still takes a visible place in the layout.
                Bitmap image = new(10, 10);
                using (Graphics graphics = Graphics.FromImage(image))
                {
                    graphics.DrawLine(Pens.Red, 0, 0, 10, 10);
                    graphics.DrawLine(Pens.Red, 0, 10, 10, 0);
                }

                return image;
            }

        }

        private void LoadImages()
        {
            if (imageData != null)
            {
                // Images can end up shorter than imageData, because entries that load as null are
                // not added.
                Images = [];
                for (int i = 0; i < imageData.Count; i++)
                {
                    byte[] bytes = imageData[i];
                    Image? image = Load(imageData[i]);
                    if (image != null)
                    {
                        Images.Add(image);
                    }
                    imageData[i] = bytes;
                }
            }
        }

        protected override void DrawItem(FRPaintEventArgs e, Item item, float x, float y, float w, float h)
        {
            if (item is ImageItem imageItem)
            {
                // The layout passes positions in unscaled report units, and ScaleX and ScaleY map
                // them to device pixels.
                e.Graphics.DrawImage(imageItem.Image, x * e.ScaleX, y * e.ScaleY, w * e.ScaleX, h * e.ScaleY);
            }
        }

        protected override IList<Item>? LoadItems()
        {

            // Decoding happens here only while Images is null; once set, later draws reuse it
            // until GetData clears it.
            if (Images == null)
            {
                LoadImages();
            }

            if (Images == null)
            {
                return null;
            }

            return Images.Select(x => new ImageItem(x) as Item).ToList();
        }

        /// <summary>
        /// Reports the image's own pixel size, which the base layouts use only for its aspect
        /// ratio.
        /// </summary>
        private class ImageItem : Item
        {
            public Image Image;

            public float Width
            {
                get
                {
                    return Image.Width;
                }
            }

            public float Height
            {
                get
                {
                    return Image.Height;
                }
            }

            public ImageItem(Image image)
            {
                Image = image;
            }
        }
    }
}
