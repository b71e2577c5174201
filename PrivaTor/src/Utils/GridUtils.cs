/*
 * Puts a bitmap on a grid cell, scaled to about two thirds of the smaller of the row height and
 * column width. The image is centred horizontally, and the cell is made read-only. Example: a
 * 30-pixel row and a 100-pixel column give a 19.8-pixel image with a 40.1-pixel horizontal margin
 * on each side.
 */
using System.Drawing;
using Syncfusion.UI.Xaml.Kanban;
using Syncfusion.Data.Extensions;

namespace PrivaTor.Utils
{
    class GridUtils
    {
        public static void SetButtonImage(GridStyleInfo style, Bitmap bitmap, GridModel model, int column) {
            // A null bitmap leaves the style untouched, so the cell stays editable.
            if (bitmap == null) return;

            style.Image = new System.Windows.Controls.Image() { Source = ObmeLor.WPF.ImageUtils.AsBitmapImage(bitmap, true) };          
            style.ImageContentStretch = ImageContentStretch.UniformToFill;

            var rowHeight = model.RowHeights.DefaultLineSize;
            var colWidth = model.ColumnWidths[column];
            // The image is sized from the smaller dimension so it fits inside the cell both ways.
            var maximgSize = rowHeight > colWidth ? colWidth : rowHeight;
            var scaledImgSize = maximgSize * 0.66;
            style.ImageHeight = new System.Windows.GridLength(scaledImgSize);
            style.ImageWidth = new System.Windows.GridLength(scaledImgSize);

            var verticalMargin = (rowHeight - scaledImgSize) / 40;
            var horizontalMargin = (colWidth - scaledImgSize) / 2;

            style.ImageMargins = new Syncfusion.Windows.Controls.Cells.CellMarginsInfo(horizontalMargin, verticalMargin, colWidth - horizontalMargin, rowHeight - verticalMargin);


            style.ReadOnly = true;
        }
    }
}
