/*
 * Provides grid columns that show an image per row. DynamicImageColumn takes the image from a
 * delegate and falls back to a shared blank 32x32 placeholder when there is none.
 * DynamicImagePreviewColumn<T> reads an image-document ID from the row through a property
 * expression. It shows a fixed preview icon when the ID is set, loads the stored document bytes
 * for its tooltip, and offers an "Image Present" / "Blank Image" checkbox filter.
 */
using System;
using System.IO;
using System.Linq.Expressions;
using System.Windows.Controls;
using System.Windows.Media;
using System.Drawing;
using System.Linq;
using System.Collections.Generic;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.WPF;
using System.Windows;

namespace ObmeLor.DynamicGrid
{
    public class DynamicImageColumn : DynamicActionColumn
    {
        public delegate ImageSource GetImageDelegate(CoreRow row);
        /// <summary>
        /// Created once and shared by every image column, then returned whenever a row has no
        /// image.
        /// </summary>
        private static ImageSource empty = new Bitmap(32, 32).ToBitmapImage();

        protected DynamicImageColumn()
            : base()
        {
        }

        /// <summary>
        /// The delegate constructor turns on VerticalHeader, whereas the fixed-image constructor
        /// below leaves it unset.
        /// </summary>
        public DynamicImageColumn(GetImageDelegate image, ActionDelegate action = null)
            : base()
        {
            Image = image;
            Action = action;
            VerticalHeader = true;
        }

        /// <summary>
        /// Every row gets the same image.
        /// </summary>
        public DynamicImageColumn(ImageSource image, ActionDelegate action = null)
            : base()
        {
            Image = row => image;
            Action = action;
        }

        public GetImageDelegate Image { get; protected set; }

        public bool AllowHeaderClick { get; set; }

        public double ImageWidth { get; set; }
        public double ImageHeight { get; set; }

        /// <summary>
        /// A missing delegate or a null result both yield the blank placeholder.
        /// </summary>
        public override Object Data(CoreRow row)
        {
            return Image?.Invoke(row) ?? empty;
        }
    }

    public class DynamicImagePreviewColumn<T> : DynamicImageColumn
        where T : BaseObject
    {
        /// <summary>
        /// One icon shared by all rows that have an image; the real image appears only in the
        /// tooltip.
        /// </summary>
        private static ImageSource _preview = Lucide.png;
        
        protected Expression<Func<T, ImageDocumentLink>> Property { get; private set; }
        /// <summary>
        /// Appends ".ID" to the path that CoreUtils.GetFullPropertyName gives for the link
        /// expression, and gives an empty string when no expression is set.
        /// </summary>
        protected String ImageIDProperty => Property != null ? CoreUtils.GetFullPropertyName(Property) + ".ID" : "";

        /// <summary>
        /// Wires the row image, the tooltip and a filter factory; each GetFilter call builds a new
        /// filter.
        /// </summary>
        public DynamicImagePreviewColumn(Expression<Func<T, ImageDocumentLink>> property)
        {
            Property = property;
            Image = PreviewImage;
            VerticalHeader = true;

            ToolTip = CreateImageToolTip;
            GetFilter = () => new FuncCheckBoxDynamicGridColumnFilter(DoFilterImages, FilterData);
        }
        
        /// <summary>
        /// Returns null for a missing row or an empty ID, which Data then turns into the blank
        /// placeholder.
        /// </summary>
        private ImageSource PreviewImage(CoreRow arg)
        {
            if (arg == null)
                return null;

            Guid imageID = arg.Get<Guid>(ImageIDProperty, true);
            if (imageID == Guid.Empty)
                return null;
            return _preview;
        }

        /// <summary>
        /// Queries Document for the matching ID, fetching only the ID and Data columns, and uses
        /// the first row. It returns null for an empty ID, a missing row, or null or empty data.
        /// </summary>
        protected Bitmap LoadBitmapFromDatabase(Guid imageid)
        {
            if ( imageid == Guid.Empty )
                return null;
            
            Bitmap bitmap = null;
            CoreRow row = new Client<Document>()
                .Query(
                    FilterBuilder.IsEqualTo(Filter<Document>.Where(x => x.ID), imageid),
                    Columns.None<Document>().Add(x => x.ID).Add(x => x.Data)).Rows.FirstOrDefault();
            if (row != null)
            {
                var bytes = row.Get<Document, System.Byte[]>(x => x.Data, true);
                if ( bytes != null && bytes.Any())
                    bitmap = new Bitmap(new MemoryStream(bytes));
            }

            return bitmap;
        }
        
        /// <summary>
        /// Loads the image from the database on each tooltip request while a WaitCursor is in
        /// scope. The result is null for a missing row or empty ID, and ImageToolTip also returns
        /// null when no bitmap was loaded.
        /// </summary>
        private FrameworkElement CreateImageToolTip(DynamicActionColumn column, CoreRow arg)
        {
            if (arg == null)
                return null;
            
            FrameworkElement result = null;
            Guid imageid = arg.Get<Guid>(ImageIDProperty, true);
            if (!imageid.Equals(Guid.Empty))
                using (new WaitCursor())
                {
                    Bitmap image = LoadBitmapFromDatabase(imageid);

                    result = ImageToolTip(image?.AsBitmapImage());
                }

            return result;
        }

        /// <summary>
        /// Supplies two filter entries whose values are true and false, matching the present/absent
        /// flag computed in DoFilterImages.
        /// </summary>
        private IEnumerable<Tuple<string, object>> FilterData()
        {
            yield return new("Image Present", true);
            yield return new("Blank Image", false);
        }

        /// <summary>
        /// Reduces the row to whether its image ID is non-empty and lets the selection decide; with
        /// only "Image Present" checked, rows with an empty ID fail.
        /// </summary>
        private Boolean DoFilterImages(CoreRow row, Predicate<object> filter)
        {
            var imageID = row.Get<Guid>(ImageIDProperty, true);
            var result = imageID != Guid.Empty;
            return filter(result);
        }
    }
}
