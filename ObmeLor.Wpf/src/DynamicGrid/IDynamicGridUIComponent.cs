using ObmeLor.Core;
using Syncfusion.Data;
using System;
using System.Collections.Generic;
using System.Windows;

namespace ObmeLor.DynamicGrid;

/// <summary>
/// The visual part of a DynamicGrid. It renders rows and columns and hands user actions back to
/// Parent.
/// </summary>
public interface IDynamicGridUIComponent
{
    IDynamicGridUIComponentParent Parent { get; set; }

    FrameworkElement Control { get; }

    /// <summary>
    /// Setting this changes the selection shown in the control.
    /// </summary>
    CoreRow[] SelectedRows { get; set; }

    double RowHeight { get; set; }

    double HeaderRowHeight { get; set; }

    /// <summary>
    /// Calculates the desired width, if applicable
    /// </summary>
    /// <returns>The desired width</returns>
    int DesiredWidth();


    /// <summary>
    /// Returns true if the Options have changed
    /// </summary>
    bool OptionsChanged();

    /// <summary>
    /// Updates the given row within the grid - same row if the grids share the same table type
    /// </summary>
    void UpdateRow(CoreRow row);

    /// <summary>
    /// Updates a cell within the grid.
    /// </summary>
    void UpdateCell(CoreRow row, string column, object? value);

    /// <summary>
    /// Updates a cell for a column object rather than a column name. The value is taken from the
    /// row.
    /// </summary>
    void UpdateCell(CoreRow row, DynamicColumnBase column);

    /// <summary>
    /// Adds a filter to the grid's UI. Contains is used as the match when filtertype is left out.
    /// </summary>
    void AddVisualFilter(string column, string value, FilterType filtertype = FilterType.Contains);

    /// <summary>
    /// Each predicate is paired with the name of its column, so callers can tell which column a
    /// filter belongs to.
    /// </summary>
    List<Tuple<string, Func<CoreRow, bool>>> GetFilterPredicates();

    /// <summary>
    /// Called before RefreshColumns and RefreshData, so the control can get ready for a reload.
    /// </summary>
    void BeforeRefresh();

    void RefreshColumns(IEnumerable<DynamicColumnBase> columns,DynamicGridColumnGroupings groupings);

    void RefreshData(CoreTable data);

    /// <summary>
    /// Appends a further page of rows to the data that is already loaded, for paged loading.
    /// </summary>
    void AddPage(IEnumerable<CoreRow> page);

    void InvalidateRow(CoreRow row);

    void ScrollIntoView(CoreRow row);


    CoreRow[] GetVisibleRows();
}
