/*
 * Edits a list-valued property of a parent object in memory, as a page of a dynamic editor. Load
 * copies the list found through the given PropertyInfo into MasterList and Items, and the grid
 * then edits Items. Cancel rolls the items back and restores the loaded list, while BeforeSave
 * writes Items into a fresh list of the property's type. Each Reload sorts Items into RowItems and
 * builds the table from them, so LoadItem and DeleteItems map a row to its object by row index,
 * which holds only until the next reload.
 */
#nullable enable

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

using ObmeLor.Core;
using ObmeLor.Wpf;


namespace ObmeLor.DynamicGrid;

public class DynamicEnclosedListGrid<TOne, TMany> : DynamicGrid<TMany>, IDynamicEditorPage, IDynamicEnclosedListGrid<TOne, TMany>
    where TOne : BaseObject, new()
    where TMany : BaseObject, new()
{
    /// <summary>
    /// The parent's list property, which Load reads and BeforeSave replaces.
    /// </summary>
    private readonly PropertyInfo property;

    /// <summary>
    /// The items as loaded, kept so that Cancel can restore the list.
    /// </summary>
    private readonly List<TMany> MasterList = new();

    /// <summary>
    /// Items in the order of the last reload's rows.
    /// </summary>
    private List<TMany> RowItems = new();

    public PageType PageType => PageType.Other;

    public bool Visible => true;

    public bool ReadOnly { get; set; }
    
    public virtual int Order { get; set; } = int.MinValue;

    public DynamicEnclosedListGrid(PropertyInfo prop)
    {
        Items = new();
        property = prop;
        
        ColumnsComponent = new DynamicGridCustomColumnsComponent<TMany>(this, null);
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        // Base options are applied first so that these two settings take effect over them.
        base.DoReconfigure(options);
        options.RecordCount = true;
        options.SelectColumns = true;
    }

    public DynamicEditorGrid? EditorGrid { get; set; }
    public bool Ready { get; set; }

    public string Caption()
    {
        // Prefers an explicit Caption attribute; otherwise it pluralises the type name with an
        // English inflector, so a type named Line gives Lines.
        var caption = typeof(TMany).GetCustomAttribute<Caption>();
        if (caption != null) return caption.Text;
        return new Inflector.Inflector(new CultureInfo("en"))
            .Pluralize(typeof(TMany).Name);
    }

    public void Load(object item, Func<Type, CoreTable> PageDataHandler)
    {
        Entity = (TOne)item;
        this.MasterList.Clear();
        // A null or non-IList value leaves MasterList empty.
        if (property.GetValue(item) is IList list)
        {
            foreach (var a in list)
            {
                this.MasterList.Add((TMany)a);
            }
        }

        Items.AddRange(MasterList);
        Refresh(true, true);
        // Set only after the refresh, so Ready marks a finished load.
        Ready = true;
    }

    public void Cancel()
    {
        foreach (var item in this.MasterList)
        {
            // Reverts each loaded item's pending edits before the list is rebuilt from MasterList,
            // so items added since the load are dropped and removed ones come back.
            item.CancelChanges();
        }

        Items.Clear();
        Items.AddRange(MasterList);
        Refresh(false, true);
    }

    public void BeforeSave(object item)
    {
        // The property's type must have a parameterless constructor and implement IList, or
        // creation or the cast throws.
        var list = (IList)Activator.CreateInstance(property.PropertyType)!;
        foreach (var x in Items)
        {
            list.Add(x);
        }

        // A new list replaces the property's value rather than the old list being edited in place.
        property.SetValue(item, list);
    }

    public void AfterSave(object item) { }

    public Size MinimumSize() => new(400, 400);

    public List<TMany> Items { get; private set; }

    public TOne Entity { get; set; }

    public void LoadItems(IEnumerable<TMany>? items)
    {
        Items.Clear();
        if (items != null)
            Items.AddRange(items);
        Refresh(false, true);
    }

    public override DynamicGridColumns GenerateColumns()
    {
        DynamicGridColumns results = new();

        results.AddRange(
            base.GenerateColumns().Where(x => !x.ColumnName.StartsWith(property.Name + ".")));

        return results;
    }
    
    protected override DynamicGridColumns LoadColumns() => ColumnsComponent.LoadColumns();
    protected DynamicGridCustomColumnsComponent<TMany> ColumnsComponent;

    protected override void SaveColumns(DynamicGridColumns? columns)
    {
        ColumnsComponent.SaveColumns(columns);
    }
    
    protected override void LoadColumnsMenu(ContextMenu? menu)
    {
        base.LoadColumnsMenu(menu);
        ColumnsComponent.LoadColumnsMenu(menu);        
    }

    public override TMany LoadItem(CoreRow row)
    {
        // Relies on the row index matching the position in RowItems. Reload always builds rows from
        // RowItems, so the index must be taken from the last reload.
        return RowItems[row.Index];
    }

    public override void SaveItem(TMany item)
    {
        // An item already present is not added a second time.
        if (!Items.Contains(item)) Items.Add(item);
        if (item is ISequenceable)
        {
            // Sequenceable items are re-sorted by the lookup's defined sort, if there is one, and
            // Items then becomes a new list.
            var sort = LookupFactory.DefineSort<TMany>();
            if (sort != null)
            {
                Items = Items.AsQueryable().SortBy(sort.Expression).ToList();
            }
        }
    }

    public override void DeleteItems(params CoreRow[] rows)
    {
        // Sort the rows descending, so we delete the later rows first.
        foreach (var row in rows.OrderByDescending(x => x.Index))
        {
            // Removes the object the row was built from, because positions in Items can differ
            // from row order after sorting.
            Items.Remove(RowItems[row.Index]);
        }
    }
    
    protected override void Reload(Filters<TMany> criteria, Columns<TMany> columns, ref SortOrder<TMany>? sort, CancellationToken token,
        Action<CoreTable, Exception?> action)
    {
        CoreTable table = new CoreTable();
        table.LoadColumns(typeof(TMany));
        if (sort != null)
        {
            // Sorting is done with LINQ over the in-memory Items rather than through a query.
            var sortLambda = sort.Expression.ToLambda<TMany>();
            var items = (sort.Direction == SortDirection.Ascending) 
                    ? Items.AsQueryable().OrderBy(sortLambda) 
                    : Items.AsQueryable().OrderByDescending(sortLambda);
            foreach (var thenSort in sort.Thens)
            {
                var thenLambda = thenSort.Expression.ToLambda<TMany>();
                items = (sort.Direction == SortDirection.Ascending) 
                        ? items.ThenBy(thenLambda) 
                        : items.ThenByDescending(thenLambda);
            }
            // RowItems captures the sorted order, so each row index maps back to the object shown
            // in that row.
            RowItems = items.ToList();
            table.LoadRows(RowItems);
        }
        else
        {
            RowItems = Items.ToList();
            table.LoadRows(RowItems);
        }
        // Called synchronously with no error, and the token is not checked here.
        action(table, null);
    }

}
