/*
 * An abstract report component that lays out a list of items supplied by a subclass and asks the
 * subclass to draw each one into a computed rectangle. DrawItems loads the items, then DrawGrid or
 * DrawList places them using the padding, gap, alignment and row settings. Drawing is clipped to
 * the padded area, and the graphics state is restored afterwards. Both layouts can change the
 * component's Height to fit the items, which is how CanGrow and CanShrink take effect. Layout
 * values stay in unscaled report units, and subclasses apply ScaleX and ScaleY when they draw.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows;
using FastReport;
using FastReport.Utils;
using Padding = System.Windows.Forms.Padding;

namespace ObmeLor.Wpf.Reports.CustomObjects
{
    public abstract class MultiItemObject : ReportComponentBase
    {
        [Category("Layout")]
        public Padding Padding { get; set; }

        [Category("Layout")]
        public float Gap { get; set; }

        /// <summary>
        /// When Columns is 0, DrawGrid picks a near-square arrangement based on the item count.
        /// </summary>
        [Category("Layout")]
        public int Columns { get; set; }

        /// <summary>
        /// Only used in genreal list mode not grid mode
        /// </summary>
        [Category("Layout")]
        public int Rows { get; set; }

        /// <summary>
        /// Each row has this height in grid mode with CanGrow, and in list mode unless Rows is
        /// non-zero with CanGrow off.
        /// </summary>
        [Category("Layout")]
        public float RowHeight { get; set; }

        [Category("Layout")]
        public HorizontalAlignment HorizontalAlignment { get; set; }

        [Category("Layout")]
        public VerticalAlignment VerticalAlignment { get; set; }

        [Category("Layout")]
        public DisplayType DisplayType { get; set; }

        /// <summary>
        /// The defaults are three columns, one row and rows 100 units high, centred horizontally
        /// and aligned to the top, in grid mode with CanGrow on.
        /// </summary>
        public MultiItemObject()
        {
            Padding = Padding.Empty;
            Columns = 3;
            Rows = 1;
            RowHeight = 100.0f;
            CanGrow = true;
            HorizontalAlignment = HorizontalAlignment.Center;
            VerticalAlignment = VerticalAlignment.Top;
            DisplayType = DisplayType.Grid;
        }

        public override void Serialize(FRWriter writer)
        {
            base.Serialize(writer);

            // Only values that differ from the diff object are written. The cast assumes the
            // writer's DiffObject is a MultiItemObject.
            var c = writer.DiffObject as MultiItemObject;
            if (Padding != c!.Padding)
            {
                writer.WriteValue("Padding", Padding);
            }

            if (Gap != c.Gap)
            {
                writer.WriteValue("Gap", Gap);
            }

            if (Columns != c.Columns)
            {
                writer.WriteValue("Columns", Columns);
            }

            if (Rows != c.Rows)
            {
                writer.WriteValue("Rows", Rows);
            }

            if (RowHeight != c.RowHeight)
            {
                writer.WriteValue("RowHeight", RowHeight);
            }

            if (HorizontalAlignment != c.HorizontalAlignment)
            {
                writer.WriteValue("HorizontalAlignment", HorizontalAlignment);
            }

            if (VerticalAlignment != c.VerticalAlignment)
            {
                writer.WriteValue("VerticalAlignment", VerticalAlignment);
            }

            if (DisplayType != c.DisplayType)
            {
                writer.WriteValue("DisplayType", DisplayType);
            }
        }

        public override void Assign(Base source)
        {
            base.Assign(source);
            if (source is MultiItemObject b)
            {
                Padding = b.Padding;
                Gap = b.Gap;
                Columns = b.Columns;
                Rows = b.Rows;
                RowHeight = b.RowHeight;
                HorizontalAlignment = b.HorizontalAlignment;
                VerticalAlignment = b.VerticalAlignment;
                DisplayType = b.DisplayType;
            }
        }

        public override void Draw(FRPaintEventArgs e)
        {
            base.Draw(e);

            // Items are drawn first, then the selection markers, then the border, so the border
            // sits on top of the items.
            DrawItems(e);
            base.DrawMarkers(e);
            Border.Draw(e, new System.Drawing.RectangleF(AbsLeft, AbsTop, Width, Height));
        }

        /// <summary>
        /// Places items in cells of equal size, filling each row from left to right before moving
        /// down. Each item is scaled to fit its cell while keeping its aspect ratio, and is then
        /// aligned within the cell.
        /// </summary>
        private void DrawGrid(FRPaintEventArgs e, IList<Item> items)
        {
            IGraphics graphics = e.Graphics;

            float left = AbsLeft + Padding.Left;
            float top = AbsTop + Padding.Top;
            float width = Width - Padding.Horizontal;
            float height = Height - Padding.Vertical;
            int columns, rows;
            if (Columns == 0)
            {
                if (CanGrow)
                {
                    // With Columns at 0 and CanGrow on, the row count is the square root of the
                    // item count, rounded up. For 5 items that gives 3 rows and ceil(5 / 3) = 2
                    // columns, and the height becomes 3 × RowHeight + 2 × Gap.
                    double sideLength = Math.Ceiling(Math.Sqrt(items.Count));
                    rows = Convert.ToInt32(sideLength);
                    height = rows * RowHeight + Math.Max(0, rows - 1) * Gap;
                    columns = Convert.ToInt32(Math.Ceiling(items.Count / sideLength));
                }
                else
                {
                    // Without CanGrow, the rounded square root sets the columns instead: 5 items
                    // give 3 columns and 2 rows, fitted into the existing height.
                    double sqrt = Math.Ceiling(Math.Sqrt(items.Count));
                    columns = Convert.ToInt32(sqrt);
                    rows = Convert.ToInt32(Math.Ceiling(Math.Ceiling(items.Count / sqrt)));
                }
            }
            else
            {
                columns = Columns;
                // With a fixed column count, 7 items in 3 columns need ceil(7 / 3) = 3 rows.
                rows = Convert.ToInt32(Math.Ceiling((double)items.Count / Columns));
                if (CanGrow)
                {
                    height = rows * RowHeight + Math.Max(0, rows - 1) * Gap;
                }
            }

            // Width is written back with its original value. Height takes on any growth computed
            // above, plus the padding.
            Width = width + Padding.Horizontal;
            Height = height + Padding.Vertical;

            // The clip is set in device units, so items cannot paint outside the padded area.
            var clipBounds = new System.Drawing.RectangleF(left * e.ScaleX, top * e.ScaleY, width * e.ScaleX, height * e.ScaleY);
            graphics.ResetClip();
            graphics.SetClip(clipBounds);
            if (Report is { SmoothGraphics: true })
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
            }

            // Add Gap * (columns - 1) to width as there will not be a gap after the final column
            float w = ((width + Gap) / columns) - Gap;
            // For a width of 300, a Gap of 10 and 3 columns, w = 310 / 3 - 10 ≈ 93.3, and 3 cells
            // plus 2 gaps add back up to 300. Without CanGrow, rows share the height in the same
            // way.
            float h = CanGrow ? RowHeight : ((height + Gap) / rows) - Gap;

            int currentColumn = 0;
            int currentRow = 0;

            for (int i = 0; i < items.Count; i++)
            {
                Item item = items[i];
                // Item sizes matter only through this ratio. The item is first sized to the full
                // cell height and narrowed if that overflows the cell width.
                float ratio = item.Width / item.Height;

                float v = h;
                float u = h * ratio;
                // For a 90 by 100 cell and a 200 by 100 item (ratio 2), u starts at 200, which
                // exceeds 90, so u = 90 and v = 45. Vertical centring then moves y down by 50 -
                // 22.5 = 27.5.
                if (u > w)
                {
                    // Item aspect ratio wider than cell
                    u = w;
                    v = u / ratio;
                }
                else
                {
                    // Item aspect ratio taller than cell
                    v = h;
                    u = v * ratio;
                }

                // left and top already include the padding offset.
                float x = currentColumn * (w + Gap) + left;
                float y = currentRow * (h + Gap) + top;

                switch (HorizontalAlignment)
                {
                    case HorizontalAlignment.Center:
                        x += (w / 2) - (u / 2);
                        break;

                    case HorizontalAlignment.Right:
                        x += w - u;
                        break;

                    // Stretch only widens the drawn size to the full cell and keeps x at the
                    // cell's left edge. Left alignment leaves x unchanged.
                    case HorizontalAlignment.Stretch:
                        u = w;
                        break;
                }

                switch (VerticalAlignment)
                {
                    case VerticalAlignment.Center:
                        y += (h / 2) - (v / 2);
                        break;

                    case VerticalAlignment.Bottom:
                        y += h - v;
                        break;

                    case VerticalAlignment.Stretch:
                        v = h;
                        break;
                }

                DrawItem(e, item, x, y, u, v);

                // After the last column, the next item starts at column 0 of the following row.
                currentColumn += 1;
                if (currentColumn >= columns)
                {
                    currentColumn = 0;
                    currentRow += 1;
                }
            }
        }

        /// <summary>
        /// Flows items from left to right at a shared height, with each item as wide as its aspect
        /// ratio allows. It wraps to a new row when the next item would cross the right edge.
        /// </summary>
        private void DrawList(FRPaintEventArgs e, IList<Item> items)
        {
            IGraphics graphics = e.Graphics;

            float left = AbsLeft + Padding.Left;
            float top = AbsTop + Padding.Top;
            float width = Width - Padding.Horizontal;
            float height = Height - Padding.Vertical;

            float h;
            // Rows divides the available height only when it is non-zero and CanGrow is off.
            if (Rows == 0)
            {
                h = RowHeight;
            }
            else if (CanGrow)
            {
                h = RowHeight;
            }
            else
            {
                h = height / Rows;
            }

            var clipBounds = new System.Drawing.RectangleF(left * e.ScaleX, top * e.ScaleY, width * e.ScaleX, height * e.ScaleY);
            graphics.ResetClip();
            graphics.SetClip(clipBounds);
           
            if (Report is { SmoothGraphics: true })
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
            }

            float currentWidth = 0;
            float currentHeight = 0;
            for (int i = 0; i < items.Count; i++)
            {
                Item item = items[i];
                float itemASpectRatio = item.Width / item.Height;
                float itemHeight = h;
                float itemWidth = h * itemASpectRatio;

                // Move to next row if doesn't fit in current row anymore
                float itemX;
                // For a width of 300, h of 100, a Gap of 10 and items 150 wide, the first item
                // sits at 0 and moves currentWidth to 160. The second would need 310 > 300, so it
                // wraps to y = 110.
                if (currentWidth + itemWidth > width)
                {
                    // An item wider than the whole area stays on an empty row instead of leaving a
                    // blank row above it.
                    if (currentWidth > 0.001f)
                    {
                        currentHeight += h + Gap;
                    }

                    currentWidth = 0;
                    itemX = 0;
                }
                else
                {
                    itemX = currentWidth;
                }

                float itemY = currentHeight;
                itemX += left;
                itemY += top;

                // Coordinates are passed unscaled; DrawItem implementations scale with
                // ScaleX and ScaleY.
                DrawItem(e, item, itemX, itemY, itemWidth, itemHeight);

                // currentWidth includes the gap after each item, so the wrap test also leaves room
                // for that gap.
                currentWidth += itemWidth + Gap;
            }

            // The final height covers every completed row, the last row and the padding. It is
            // applied only in the direction that CanGrow or CanShrink allows.
            float newHeight = currentHeight + h + Padding.Vertical;
            if ((CanGrow && newHeight > Height) || (CanShrink && newHeight < Height))
            {
                Height = newHeight;
            }
        }

        protected void DrawItems(FRPaintEventArgs e)
        {
            IGraphics graphics = e.Graphics;

            // A null list from the subclass means there is nothing to draw, so the clip and
            // graphics state are left untouched.
            IList<Item>? items = LoadItems();
            if (items == null)
            {
                return;
            }

            // Saving and restoring the state undoes the clip and smoothing settings that the
            // layouts apply, so later drawing on the same surface is not clipped.
            IGraphicsState state = graphics.Save();
            try
            {
                // Display types other than Grid and List draw no items.
                switch (DisplayType)
                {
                    case DisplayType.Grid:
                        DrawGrid(e, items);
                        break;
                    case DisplayType.List:
                        DrawList(e, items);
                        break;
                }
            }
            finally
            {
                graphics.Restore(state);
            }
        }

        /// <summary>
        /// Called on every draw; implementations may cache the items they return.
        /// </summary>
        protected abstract IList<Item>? LoadItems();

        /// <summary>
        /// x, y, w and h are in unscaled report units, and implementations multiply them by ScaleX
        /// and ScaleY.
        /// </summary>
        protected abstract void DrawItem(FRPaintEventArgs e, Item item, float x, float y, float w, float h);

        /// <summary>
        /// The layouts use only the ratio of Width to Height.
        /// </summary>
        protected interface Item
        {
            public float Width { get; }
            public float Height { get; }
        }
    }
}
