/*
 * Stacks the FilterNode<T> editors of one nested filter list, all of one kind such as And or Or,
 * in a single star-sized column with one auto-height row for each node. Filters keeps the nodes in
 * display order, and RefreshGrid rebuilds the rows and renumbers them after each add or removal.
 * Each node's Remove event drops it from both Filters and Children.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Core;
using ObmeLor.Wpf;

namespace ObmeLor.DynamicGrid;

public class FilterNodeGrid<T> : System.Windows.Controls.Grid
{
    private List<FilterNode<T>> Filters;
    private FilterEditorConfiguration Configuration;

    public FilterNodeType FilterType;
    
    public FilterNodeGrid(List<Filter<T>> filters, FilterNodeType filterType, FilterEditorConfiguration configuration)
    {
        Configuration = configuration;
        
        ColumnDefinitions.Add(new ColumnDefinition()
            {Width = new GridLength(1, GridUnitType.Star)}); // Filters
        
        FilterType = filterType;
        Filters = new List<FilterNode<T>>();
        // While changing is set, AddFilter skips RefreshGrid; the single refresh after the loop
        // assigns all the rows at once.
        changing = true;
        foreach (var filter in filters)
            AddFilter(filter);
        changing = false;
        RefreshGrid();
    }

    public void Clear()
    {
        foreach (var filter in Filters)
            Children.Remove(filter);
        Filters.Clear();
        RefreshGrid();
    }

    private bool changing;

    public void AddFilter(Filter<T> filter, bool open = false)
    {
        // RefreshGrid later discards this row and rebuilds one row for each node.
        RowDefinitions.Add(new RowDefinition() {Height = GridLength.Auto}); // And items
        var node = new FilterNode<T>(filter, FilterType, Configuration) {Margin = new Thickness(0, 5, 0, 0)};

        node.Remove += () =>
        {
            Filters.Remove(node);
            Children.Remove(node);
            RefreshGrid();
        };
        
        node.SetValue(ColumnProperty, 0);
        Children.Add(node);
        Filters.Add(node);
        if (!changing)
            RefreshGrid();
    }

    public void RefreshGrid()
    {
        RowDefinitions.Clear();
        var row = 0;
        foreach (var filter in Filters)
        {
            RowDefinitions.Add(new RowDefinition() {Height = GridLength.Auto}); // And items
            filter.SetValue(RowProperty, row);
            row++;
        }
    }

    public List<Filter<T>> GetFilters()
    {
        // Nodes whose GetFilter returns null, which are those with no property selected, are left
        // out of the result.
        return Filters.Select(x => x.GetFilter()).Where(x => x != null).Select(x => x!).ToList();
    }
}
