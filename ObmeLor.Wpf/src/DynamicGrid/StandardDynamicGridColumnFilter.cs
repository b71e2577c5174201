/*
 * Offers each distinct value the column holds among the rows kept by the other column filters,
 * sorted by display text. A row passes when SelectedFilters is null or contains the row's value.
 */
using System;
using System.Linq;
using ObmeLor.Core;
using ObmeLor.WPF;

namespace ObmeLor.DynamicGrid;

public class StandardDynamicGridColumnFilter
    : CheckBoxDynamicGridColumnFilter
{
    public StandardDynamicGridColumnFilter(IBaseDynamicGrid grid, DynamicColumnBase column)
    {
        Grid = grid;
        Column = column;
    }

    public IBaseDynamicGrid Grid { get; set; }
    
    public DynamicColumnBase Column { get; set; }

    protected override FilterItem[] GetData()
    {
        var items =
            ((IDynamicGridColumnFilter)this)
                .GetRowsToFilter(Grid)
                .Select(x => Grid.GetData(x, Column))
                .Distinct()
                .Select(x => new FilterItem(x, x?.ToString() ?? "", this))
                .ToArray();

        // Sorts by text, not by value, so 10 comes before 9 because "10" < "9". A null value shows
        // as an empty string and sorts first.
        Array.Sort(items, (a,b) => a.Display.CompareTo(b.Display));
        
        return items;
    }
    
    public override bool FilterRow(CoreRow row)
    {
        object? data = Grid.GetData(row, Column);

        // Contains compares the raw cell object, including null, with the stored selections.
        return SelectedFilters == null || (SelectedFilters.Contains(data));
    }
}
