/*
 * Defines the abstract base for grid columns whose cell content comes from a per-row Data call
 * rather than from a fixed field. It carries an optional row action, a tooltip factory, a
 * context-menu factory and factories for a summary and a column filter. It also offers two helpers
 * that build bordered tooltip content from text or an image. DynamicActionColumns is a plain list
 * of such columns.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using ObmeLor.Core;

namespace ObmeLor.DynamicGrid
{
    public abstract class DynamicActionColumn : DynamicColumnBase
    {
        /// <summary>
        /// The tooltip factory receives the column as well as the row, so one delegate can serve
        /// several columns; the helpers below return null on empty input, so a delegate built on
        /// them may return null.
        /// </summary>
        public delegate FrameworkElement ActionColumnToolTip(DynamicActionColumn column, CoreRow row);
        public delegate Boolean ActionDelegate(CoreRow row);

        public ActionDelegate Action { get; set; }
        
        /// <summary>
        /// Defaults to End when the creator does not choose a position.
        /// </summary>
        public DynamicActionColumnPosition Position { get; set; } = DynamicActionColumnPosition.End;
        
        public ActionColumnToolTip ToolTip { get; set; }

        /// <summary>
        /// Defaults to a single space rather than an empty string.
        /// </summary>
        public string HeaderText { get; set; } = " ";
        public bool VerticalHeader { get; set; }

        /// <summary>
        /// The factory receives an array of rows, so one menu can be built for several rows at
        /// once; null means no context menu is supplied.
        /// </summary>
        public Func<CoreRow[], System.Windows.Controls.ContextMenu> ContextMenu { get; set; } = null;

        /// <summary>
        /// GetSummary and GetFilter are public fields rather than properties; null means the column
        /// offers no summary or filter.
        /// </summary>
        public Func<IDynamicGridSummary> GetSummary = null;

        public Func<IDynamicGridColumnFilter> GetFilter = null;

        public int Width { get; set; }
        
        /// <summary>
        /// Supplies the cell value for a row; each subclass decides what kind of object this is.
        /// </summary>
        public abstract object Data(CoreRow row);

        protected DynamicActionColumn()
        {
        }
        
        /// <summary>
        /// Returns null for null, empty or whitespace-only text; otherwise it returns a
        /// gray-bordered, rounded, light-yellow box that holds the text in a Label.
        /// </summary>
        public FrameworkElement TextToolTip(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            
            return new Border
            {
                BorderBrush = new SolidColorBrush(Colors.Gray),
                BorderThickness = new Thickness(0.75),
                CornerRadius = new CornerRadius(5),
                Background = new SolidColorBrush(Colors.LightYellow),
                Padding = new Thickness(5),
                Child = new Label{ Content = text }
            };
        }

        /// <summary>
        /// Returns null when there is no image; otherwise the image sits in a bordered light-yellow
        /// box without rounded corners.
        /// </summary>
        public FrameworkElement ImageToolTip(ImageSource image, double? maxWidth = null, double? maxHeight = null)
        {
            if (image == null)
                return null;

            Border imageToolTip = new()
            {
                Background = new SolidColorBrush(Colors.LightYellow),
                BorderBrush = new SolidColorBrush(Colors.Gray),
                BorderThickness = new Thickness(0.75)
            };

            var imageobj = new Image()
            {
                Source = image,
                Stretch = System.Windows.Media.Stretch.Uniform
            };

            // Each limit is applied only when it is passed; an omitted limit leaves that dimension
            // uncapped.
            if (maxWidth is not null)
                imageobj.MaxWidth = (double)maxWidth;
            if (maxHeight is not null)
                imageobj.MaxHeight = (double)maxHeight;

            imageToolTip.Child = imageobj;

            return imageToolTip;
        }

        /// <summary>
        /// Invokes the factory on every call, so whether callers share one summary instance depends
        /// on the delegate; with no factory the result is null.
        /// </summary>
        public IDynamicGridSummary Summary()
        {
            return GetSummary?.Invoke();
        }
    }

    public class DynamicActionColumns : List<DynamicActionColumn>
    {
        public DynamicActionColumns() { }
    }

}
