/*
 * A column filter contract: it builds an editing control, tests rows, can be cleared, and reports
 * changes. The default GetRowsToFilter chains the filters of every other column, so the values a
 * filter offers come only from rows those filters keep.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ObmeLor.Core;

namespace ObmeLor.DynamicGrid;

public interface IDynamicGridColumnFilter
{
    public event Action<IDynamicGridColumnFilter> FilterChanged;

    public FrameworkElement CreateControl();

    public bool FilterRow(CoreRow row);

    public void ClearFilter();

    public bool IsFiltered();

    public IEnumerable<CoreRow> GetRowsToFilter(IBaseDynamicGrid grid)
    {
        IEnumerable<CoreRow> data = grid.Data.Rows;
        foreach (var column in grid.ColumnList)
        {
            var filter = grid.GetColumnFilter(column);
            
            // Exclude this filter and any columns without a filter
            if (filter is null || filter == this)
                continue;
            
            // Where is lazy, so each chained FilterRow runs only when the caller enumerates the
            // result.
            data = data.Where(filter.FilterRow);
        }

        return data;
    }
}
