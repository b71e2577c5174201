/*
 * Edits a List<T> held in memory, mapping each grid row to a list position through _recordmap. The
 * list can be replaced through Items, through the non-generic interface, or by
 * OnItemSourceChanged. SaveItem appends new items and keeps sequenceable items ordered by
 * Sequence, and copies are made from clones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using ObmeLor.Core;
using System.Windows;

namespace ObmeLor.DynamicGrid;

public class DynamicItemsListGrid<T> : DynamicGrid<T>, IDynamicItemsListGrid, IDynamicGrid, IBaseDynamicGrid
    where T: BaseObject, new()
{
    private List<T> _items = new List<T>();
    public List<T> Items
    {
        get => _items; 
        set => _items = value;
    }

    IList IDynamicItemsListGrid.Items
    {
        get => _items;
        // Any value that is not a List<T>, null included, becomes a new empty list.
        set => _items = value as List<T> ?? new List<T>();
    }

    public override void OnItemSourceChanged(object value)
    {
        // Values of any other type are ignored and the grid is not refreshed.
        if (value is List<T> items)
        {
            Items = items;
            Refresh(true, true);
        }
    }

    /// <summary>
    /// Overrides Init with nothing, so the base Init is not run.
    /// </summary>
    protected override void Init() { }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        options.EditRows = true;
    }

    public override void DeleteItems(params CoreRow[] rows)
    {
        // Rows are removed in descending order, so a removal does not shift the positions still to
        // be removed.
        foreach (var row in rows.OrderByDescending(x => x.Index))
        {
            Items.RemoveAt(_recordmap[row].Index);
        }
    }

    public override T LoadItem(CoreRow row)
    {
        return Items[_recordmap[row].Index];
    }

    protected override void Reload(Filters<T> criteria, Columns<T> columns, ref SortOrder<T> sort, CancellationToken token, Action<CoreTable, Exception?> action)
    {
        CoreTable table = new CoreTable();
        table.LoadColumns(columns);
        table.LoadRows(Items);
        action(table, null);
    }

    public override void SaveItem(T item)
    {
        if (!Items.Contains(item))
        {
            Items.Add(item);
        }

        // The sort runs only when the saved item is ISequenceable, and the comparison casts every
        // list item the same way.
        if (item is ISequenceable)
        {
            Items.Sort((T a, T b) => (a as ISequenceable)!.Sequence.CompareTo((b as ISequenceable)!.Sequence));
        }
    }

    protected override bool BeforeCopy(IList<T> items)
    {
        if (!base.BeforeCopy(items))
        {
            return false;
        }
            
        for (var i = 0; i < items.Count; i++)
        {
            // Each item is replaced by its Clone, so the copies are separate from the originals.
            items[i] = items[i].Clone();
        }

        return true;
    }
}
