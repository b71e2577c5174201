/*
 * Shows the entities from a pull result in a grid, leaving out those whose status is
 * ImportedChanges, and lets the user tick which ones to keep. A private list pairs each pulled
 * entity with a selection flag. Items is built from that same list in the same order, so a row's
 * record index leads straight back to its entry. Two leading image columns show the tick and a
 * link or refresh icon, and CanSave and Selected report the ticked entries. The column layout is
 * loaded and saved through a custom columns component keyed by the entity type name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using PRS.Shared;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor;

public class PullResultGrid<T> : DynamicItemsListGrid<T> where T : BaseObject, IPostable, new()
{
    /// <summary>
    /// Index i here matches index i in Items; GetItem depends on that order.
    /// </summary>
    private List<ResultItem> _items;
    
    private class ResultItem
    {
        public PullResultItem<T> Item { get; set; }
        public bool Selected { get; set; }
    }

    protected DynamicGridCustomColumnsComponent<T> ColumnsComponent;
    
    public bool CanSave => _items.Any(x => x.Selected);
    
    public IEnumerable<PullResultItem<T>> Selected => _items.Where(x => x.Selected).Select(x => x.Item);

    public PullResultGrid(IPullResult<T> result)
    {
        // Items is projected from this filtered list rather than from result.PulledEntities, so
        // both share one order. Every entry starts unticked, so CanSave is false until the user
        // selects something.
        _items = result.PulledEntities.Where(x => x.Item.PostedStatus != PostedStatus.ImportedChanges).Select(x => new ResultItem
        {
            Item = x,
            Selected = false
        }).ToList();
        Items = _items.Select(x => x.Item.Item).ToList();
        ColumnsComponent = new DynamicGridCustomColumnsComponent<T>(this, typeof(T).Name);
    }

    protected override DynamicGridColumns LoadColumns() => ColumnsComponent.LoadColumns();

    protected override void SaveColumns(DynamicGridColumns columns) => ColumnsComponent.SaveColumns(columns);

    protected override void LoadColumnsMenu(ContextMenu menu) => ColumnsComponent.LoadColumnsMenu(menu);

    private static readonly ImageSource tick = Lucide.check_circle;
    private static readonly ImageSource link = Lucide.link;
    private static readonly ImageSource refresh = Lucide.refresh_cw;
    
    /// <summary>
    /// Returns null for a null row; the callers treat that as the no-row case, where Selected_Click
    /// opens the select-all menu.
    /// </summary>
    private ResultItem GetItem(CoreRow row)
    {
        if (row == null) return null;
        // _recordmap gives the row's record index, which equals the index into _items because
        // Items was built from it.
        return _items[_recordmap[row].Index];
    }

    protected override void Init()
    {
        base.Init();
        ActionColumns.Add(new DynamicImageColumn(Selected_Image, Selected_Click)
        {
            Position = DynamicActionColumnPosition.Start
        });
        ActionColumns.Add(new DynamicImageColumn(Action_Image)
        {
            Position = DynamicActionColumnPosition.Start,
            ToolTip = Action_ToolTip
        });
    }
    
    private FrameworkElement Action_ToolTip(DynamicActionColumn column, CoreRow row)
    {
        
        var item = GetItem(row);
        if (item == null) return column.TextToolTip("Item Import Action");
        
        if (item.Item.Type == PullResultType.Link)
            return column.TextToolTip("Existing PRS item linked to external item.");
        if (item.Item.Type == PullResultType.Refresh)
        {
            return column.TextToolTip("Existing PRS item updated to external item.");   
        }

        // New items get a tooltip but no icon, because Action_Image returns null for them.
        if (item.Item.Type == PullResultType.New)
        {
            return column.TextToolTip("New item imported.");
        }
        
        return null;
    }
    
    private ImageSource Action_Image(CoreRow row)
    {
        var item = GetItem(row);
        if (item == null) return null;
        if(item.Item.Type == PullResultType.Link) return link;
        if(item.Item.Type == PullResultType.Refresh) return refresh;
        return null;
    }
    
    /// <summary>
    /// Unticked rows show no image, while a null row always shows the tick.
    /// </summary>
    private ImageSource Selected_Image(CoreRow row)
    {
        var item = GetItem(row);
        if (item != null)
        {
            if (!item.Selected) return null;
        }

        return tick;
    }

    /// <summary>
    /// For a real row, flips its flag, raises DoChanged and redraws just that row. For a null row,
    /// it opens a menu that sets every flag at once and redraws the whole grid. It returns false in
    /// both cases.
    /// </summary>
    private bool Selected_Click(CoreRow row)
    {
        var item = GetItem(row);
        if (item != null)
        {
            item.Selected = !item.Selected;
            DoChanged();
            InvalidateRow(row);
        }
        else
        {
            var menu = new ContextMenu();
            menu.AddItem("Select All", null, () =>
            {
                foreach (var item in _items)
                {
                    item.Selected = true;
                }

                DoChanged();
                InvalidateGrid();
            });
            menu.AddItem("Deselect All", null, () =>
            {
                foreach (var item in _items)
                {
                    item.Selected = false;
                }

                DoChanged();
                InvalidateGrid();
            });
            menu.IsOpen = true;
        }

        return false;
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        // Drops every inherited option, so only column selection and row filtering stay enabled.
        options.Clear();
        options.SelectColumns = true;
        options.FilterRows = true;
    }

}
