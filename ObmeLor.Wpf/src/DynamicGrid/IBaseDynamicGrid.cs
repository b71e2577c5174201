using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Linq.Expressions;

using Syncfusion.Data.Extensions;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.Data;

using ObmeLor.Clients;
using ObmeLor.Core;

namespace ObmeLor.DynamicGrid
{
    /// <summary>
    /// Handler signatures for the BeforeRefresh and AfterRefresh events below.
    /// </summary>
    public delegate void BeforeRefreshEventHandler(object sender, BeforeRefreshEventArgs args);
    public delegate void AfterRefreshEventHandler(object sender, AfterRefreshEventArgs args);

    public interface IBaseDynamicGrid
    {
        /// <summary>
        /// Checks whether the control has initialised itself and has triggered the load event
        /// Any events (or other actions) you need to perform after this grid is initialised
        /// should check this property first.
        /// </summary>
        bool IsReady { get; }

        /// <summary>
        /// Allows resetting the margins of the Grid within its container.  Useful for removing the 2px border.
        /// </summary>
        Thickness Margin { get; set; }

        /// <summary>
        /// The columns currently being displayed to the user - at the DynamicColumn level
        /// </summary>
        DynamicGridColumns VisibleColumns { get; }

        /// <summary>
        /// Action columns (not the same as VisibleColumns)
        /// </summary>
        DynamicActionColumns ActionColumns {get;}

        /// <summary>
        /// the columns which are visible, but not at the DynamicGrid Level
        /// </summary>
        public IList<DynamicColumnBase> ColumnList { get; }

        /// <summary>
        /// The actual data items being displayed
        /// Please note... stored as a <see cref="CoreTable"/>
        /// </summary>
        public CoreTable Data
        {
            get;
            set;
        }

        /// <summary>
        /// The rows which have been selected in the Grid
        /// </summary>
        CoreRow[] SelectedRows { get; set; }

        /// <summary>
        /// Gets or sets the row height for grid
        /// </summary>
        double RowHeight { get; set; }

        /// <summary>
        /// Gets or sets the header row height
        /// </summary>
        double HeaderHeight { get; set; }

        /// <summary>
        /// Sets the font size for the grid
        /// </summary>
        double FontSize { get; set; }

      
        /// <summary>
        /// Refresh the grid data, and optionally the columns themselves
        /// </summary>
        /// <param name="columns">Whether the columns should also be refreshed</param>
        /// <param name="data">Whether to re-retrieve the data</param>
        void Refresh(bool columns, bool data);

        /// <summary>
        /// Clean up the grid data
        /// </summary>
        void Shutdown();

        /// <summary>
        /// Call this at the end of your OnDefineEditor / OnDefineLookup / etc events for the grid,
        /// because the grid suppresses some events when they're fired, and you need to catch up on
        /// the final state of your changes.
        /// </summary>
        void DoChanged();

        /// <summary>
        /// Define the filter for data coming into the grid.
        /// Useful for large tables where you don't want all the data coming down each time.
        /// </summary>
        event OnFilterRecord OnFilterRecord;

        /// <summary>
        /// The event fired when the grid is double-clicked.
        /// </summary>
        event OnDoubleClick OnDoubleClick;

        /// <summary>
        /// Declared inside the interface, so outside code names it
        /// IBaseDynamicGrid.ReconfigureEvent. It receives the grid's DynamicGridOptions.
        /// </summary>
        public delegate void ReconfigureEvent(DynamicGridOptions options);
        event ReconfigureEvent OnReconfigure;
        void Reconfigure();
        /// <summary>
        /// Takes the handler as an argument, as against the OnReconfigure event above.
        /// </summary>
        void Reconfigure(ReconfigureEvent onReconfigure);

        /// <summary>
        /// The options for configuring this grid
        /// </summary>
        public DynamicGridOptions Options { get; }

        /// <summary>
        /// Add a visual filter to this grid - ie a filter tag
        /// </summary>
        /// <param name="column">The column to filter against</param>
        /// <param name="value">The value to filter against</param>
        /// <param name="filtertype">The search criteria to provide to the filter - this will change how the filter is displayed to the user</param>
        void AddVisualFilter(string column, string value, FilterType filtertype = FilterType.Contains); 

        /// <summary>
        /// Add a button to the top of the grid
        /// </summary>
        /// <param name="caption">The label on this button</param>
        /// <param name="image">An image to show on the button</param>
        /// <param name="tooltip">A tooltip to display on hover</param>
        /// <param name="action">An action to execute when the button is pressed</param>
        /// <param name="isVisible">If provided, a function to determine whether this button should be displayed; is other code needs to trigger a refresh, see <see cref="DoChanged"/></param>
        Button AddButton(string caption, ImageSource image, string tooltip, DynamicGridButtonClickEvent action, DynamicGridButtonPosition position = DynamicGridButtonPosition.Left, Func<DynamicGridOptions, bool>? isVisible = null);
        /// <summary>
        /// Same as the overload above but without a tooltip; position defaults to Left and
        /// isVisible to null.
        /// </summary>
        Button AddButton(string caption, ImageSource image, DynamicGridButtonClickEvent action, DynamicGridButtonPosition position = DynamicGridButtonPosition.Left, Func<DynamicGridOptions, bool>? isVisible = null);

        /// <summary>
        /// tooltip is optional and defaults to null.
        /// </summary>
        void UpdateButton(Button button, ImageSource image, string text, string? tooltip = null);

        event OnPrintData OnPrintData;

        event BeforeRefreshEventHandler BeforeRefresh;
        event AfterRefreshEventHandler AfterRefresh;

        /// <summary>
        /// Returns an int, while RowHeight and HeaderHeight are doubles.
        /// </summary>
        int DesiredWidth();
        /// <summary>
        /// Names the column by string; refresh defaults to true on every call.
        /// </summary>
        void UpdateRow<TType>(CoreRow row, string column, TType value, bool refresh = true);
        /// <summary>
        /// Picks the column with an expression over T, so a renamed property is caught at compile
        /// time rather than left as a stale string.
        /// </summary>
        void UpdateRow<T,TType>(CoreRow row, Expression<Func<T, TType>> column, TType value, bool refresh = true);
        void InvalidateRow(CoreRow row);

        /// <summary>
        /// Whole-grid counterpart of InvalidateRow.
        /// </summary>
        void InvalidateGrid();

         
        /// <summary>
        /// Value of one column for one row, typed as object, so callers cast.
        /// </summary>
        object GetData(CoreRow row, DynamicColumnBase column);
        /// <summary>
        /// Return the instance of IDynamicGridColumnFilter for the specified column.
        /// Useful for setting filters programmatically.
        /// </summary>
        IDynamicGridColumnFilter GetColumnFilter(DynamicColumnBase column);
    }

}
