/*
 * Presents product groups as a selectable tree for stock forecasting. A single tree UI component,
 * created on first use, links rows by ID and Parent.ID with Guid.Empty as the root.
 * CreateUIComponent, the expand/collapse button and the child lookups all share that component.
 * Every selection result is intersected with FilteredGuids, so groups hidden by the row filter are
 * never returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor;

public class StockForecastProductGroupTree: DynamicSelectorGrid<ProductGroup>, ISpecificGrid
{
    private Button _expandorcollapseAll;
    private DynamicGridTreeUIComponent<ProductGroup, Guid> _uiComponent;

    public StockForecastProductGroupTree()
        : base(DynamicActionColumnPosition.End)
    {
        ColumnsTag = "StockForecastProductGroupSelector";

        // The caption starts as "Collapse All" because the tree is created with ExpandMode All.
        _expandorcollapseAll = AddButton("Collapse All", null, ExpandOrCollapseAll);
        
        // Moves the problems column to the start while the other action columns stay at the end.
        var problemsColumn = ActionColumns.OfType<DynamicProblemsColumn<ProductGroup>>().FirstOrDefault();
        if(problemsColumn != null)
        {
            problemsColumn.Position = DynamicActionColumnPosition.Start;
        }
    }
    
    /// <summary>
    /// Toggles based on the tree's current collapsed state and swaps the caption to the opposite
    /// action. It always returns false, and does nothing while no tree component exists yet.
    /// </summary>
    private bool ExpandOrCollapseAll(Button button, CoreRow[] rows)
    {
        if (_uiComponent == null)
            return false;

        if (_uiComponent.Collapsed())
        {
            _uiComponent.ExpandAll();
            UpdateButton(_expandorcollapseAll, null, "Collapse All");
        }
        else
        {
            _uiComponent.CollapseAll();
            UpdateButton(_expandorcollapseAll, null, "Expand All");
        }

        return false;
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        options.FilterRows = true;
        options.HideDatabaseFilters = true;
    }


    public override DynamicGridColumns GenerateColumns()
    {
        var results = new DynamicGridColumns();
        results.Add<ProductGroup>(x => x.Description, 0, "Description", "", Alignment.MiddleLeft);
        return results;
    }

    /// <summary>
    /// Gets the selected items in the productgroup tree grid, if recursive is true, it'll select children of the selected categories as well.
    /// </summary>
    /// <param name="recursive"></param>
    /// <returns></returns>
    public IEnumerable<Guid> GetSelectedGroups(bool recursive)
    {
        IEnumerable<Guid> results;

        if (!recursive)
        {
            results = SelectedIDs;
        }
        else
        {
            // In recursive mode, each selected ID is expanded to the IDs GetChildren returns for
            // it. Intersect then removes duplicates, for example when a selected group is also a
            // descendant of another selected group.
            results = SelectedIDs.SelectMany(x => UIComponent.GetChildren(x)
                .Select(r => r.Get<ProductGroup, Guid>(c => c.ID)));
        }

        return results.Intersect(FilteredGuids);
    }

    /// <summary>
    /// Gets the selected Guids  manually.
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    protected override Guid[] GetSelectedGuids(Guid id)
    {
        // Gives the child IDs of one group, restricted to rows that pass the current filter.
        return UIComponent.GetChildren(id).Select(x => x.Get<ProductGroup, Guid>(r => r.ID)).Intersect(FilteredGuids).ToArray();
    }

    /// <summary>
    /// Created lazily so that the button handler, the child lookups and CreateUIComponent all work
    /// with the same instance.
    /// </summary>
    private DynamicGridTreeUIComponent<ProductGroup, Guid> UIComponent
    {
        get
        {
            if(_uiComponent == null)
            {
                _uiComponent = new DynamicGridTreeUIComponent<ProductGroup, Guid>(x => x.ID, x => x.Parent.ID, Guid.Empty)
                {
                    Parent = this,
                    ExpandMode = DynamicTreeGridExpandMode.All,
                    AutoSizeExpander = true
                };
            }

            return _uiComponent;
        }
    }

    protected override IDynamicGridUIComponent<ProductGroup> CreateUIComponent()
    {
        return UIComponent;
    }
}
