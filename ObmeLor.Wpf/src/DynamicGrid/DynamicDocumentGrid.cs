/*
 * Two WPF grid controls list documents attached to an entity. Each grid hands its double-click,
 * add, drag-and-drop and post-reload work to a DynamicDocumentGridImplementation that it builds
 * over itself in its constructor. DynamicDocumentDataGrid is scoped by its own Item: reloads
 * filter documents on the linked entity's ID, and new documents get that ID. DynamicDocumentGrid
 * builds on the many-to-many grid, turns on multi-select and adds no filter of its own. In both
 * grids the drag handlers ask the implementation first and fall back to the base grid only when it
 * returns false, and reload results reach the caller before AfterReload runs.
 */
#nullable enable

using System;
using System.Windows;
using System.Threading;

using ObmeLor.Core;
using ObmeLor.WPF;

namespace ObmeLor.DynamicGrid;

public class DynamicDocumentDataGrid<TDocument, TEntity, TEntityLink> : DynamicDataGrid<TDocument>
    where TDocument : Entity, IEntityDocument<TEntityLink>, IPersistent, IRemotable, new()
    where TEntity : Entity, IPersistent, IRemotable, new()
    where TEntityLink : EntityLink<TEntity>, new()
{
    /// <summary>
    /// Created and initialised in the constructor, so the delegating members below can use it
    /// without a null check.
    /// </summary>
    private DynamicDocumentGridImplementation<TDocument, TEntity, TEntityLink> Implementation;

    public bool ShowSupercededColumn
    {
        get => Implementation.ShowSupercededColumn;
        set => Implementation.ShowSupercededColumn = value;
    }

    public bool SimpleTemplate
    {
        get => Implementation.SimpleTemplate;
        set => Implementation.SimpleTemplate = value;
    }
    
    /// <summary>
    /// The entity whose documents are shown. While it is null, items cannot be created and reloads
    /// add Filter.None in place of an ID match.
    /// </summary>
    public TEntity? Item { get; set; }

    public DynamicDocumentDataGrid()
    {
        // Init runs only after the implementation is assigned, since the implementation is given
        // this grid.
        Implementation = new DynamicDocumentGridImplementation<TDocument, TEntity, TEntityLink>(this);
        Implementation.Init();
    }
    
    protected override void DoDoubleClick(object? sender, DynamicGridCellClickEventArgs args)
    {
        Implementation.DoDoubleClick();
    }


    protected override DynamicGridColumns LoadColumns()
    {
        return new DynamicGridColumns();
    }

    protected override void HandleDragOver(object? sender, DragEventArgs e)
    {
        // A false return means the implementation did not handle the event, so the base grid
        // handles it instead.
        if (!Implementation.HandleDragOver(sender, e))
        {
            base.HandleDragOver(sender, e);
        }
    }

    protected override void HandleDragDrop(object? sender, DragEventArgs e)
    {
        if (!Implementation.HandleDragDrop(sender, e))
        {
            base.HandleDragDrop(sender, e);
        }
    }

    protected override void OnDragEnd(Type? entity, CoreTable? table, DragEventArgs e)
    {
        if (!Implementation.OnDragEnd(entity, table, e))
        {
            base.OnDragEnd(entity, table, e);
        }
    }

    protected override void DoAdd(bool openEditorOnDirectEdit = false)
    {
        Implementation.DoAdd(openEditorOnDirectEdit);
    }

    protected override bool CanCreateItems()
    {
        // Creation stays blocked until an Item is set.
        return Item != null;
    }

    public override TDocument CreateItem()
    {
        TDocument result = base.CreateItem();
        // Links the new document to Item: if Item.ID is some Guid G, result.Entity.ID becomes G,
        // and with no Item it becomes Guid.Empty.
        result.Entity.ID = Item?.ID ?? Guid.Empty;
        return result;
    }

    protected override void Reload(Filters<TDocument> criteria, Columns<TDocument> columns, ref SortOrder<TDocument>? sort, CancellationToken token, Action<CoreTable, Exception?> action)
    {
        if (Item == null)
        {
            criteria.Add(Filter.None<TDocument>());
        }
        else
        {
            // Restricts the rows to documents whose Entity.ID equals Item.ID.
            criteria.Add(FilterBuilder.IsEqualTo(Filter<TDocument>.Where(x => x.Entity.ID), Item.ID));
        }
        
        base.Reload(criteria, columns, ref sort, token, (t, e) =>
        {
            // A cancelled reload skips both the caller's action and AfterReload, so stale results
            // are neither shown nor post-processed.
            if (token.IsCancellationRequested) return;
            action(t, e);
            // Runs after action, so the implementation works on a table the caller has already
            // received.
            Implementation.AfterReload(t, e, token);
        });
    }
    
    
}

public class DynamicDocumentGrid<TDocument, TEntity, TEntityLink> : DynamicManyToManyGrid<TDocument, TEntity>
    where TDocument : Entity, IEntityDocument<TEntityLink>, IPersistent, IRemotable, new()
    where TEntity : Entity, IPersistent, IRemotable, new()
    where TEntityLink : EntityLink<TEntity>, new()
{
    private DynamicDocumentGridImplementation<TDocument, TEntity, TEntityLink> Implementation;

    public override IQueryProviderFactory? Client
    {
        get => Implementation.Client;
        set => Implementation.Client = value;
    }

    public bool ShowSupercededColumn
    {
        get => Implementation.ShowSupercededColumn;
        set => Implementation.ShowSupercededColumn = value;
    }

    public bool SimpleTemplate
    {
        get => Implementation.SimpleTemplate;
        set => Implementation.SimpleTemplate = value;
    }

    public override int Order
    {
        // Defaults to int.MaxValue, so this grid sorts after any page with a lower Order.
        get; set;
    } = int.MaxValue;

    public DynamicDocumentGrid()
    {
        // Set before the implementation is created and initialised.
        MultiSelect = true;
        Implementation = new DynamicDocumentGridImplementation<TDocument, TEntity, TEntityLink>(this);
        Implementation.Init();
    }

    protected override void DoDoubleClick(object? sender, DynamicGridCellClickEventArgs args)
    {
        Implementation.DoDoubleClick();
    }


    protected override DynamicGridColumns LoadColumns()
    {
        return new DynamicGridColumns();
    }

    protected override void HandleDragOver(object? sender, DragEventArgs e)
    {
        if (!Implementation.HandleDragOver(sender, e))
        {
            base.HandleDragOver(sender, e);
        }
    }

    protected override void HandleDragDrop(object? sender, DragEventArgs e)
    {
        if (!Implementation.HandleDragDrop(sender, e))
        {
            base.HandleDragDrop(sender, e);
        }
    }

    protected override void OnDragEnd(Type? entity, CoreTable? table, DragEventArgs e)
    {
        if (!Implementation.OnDragEnd(entity, table, e))
        {
            base.OnDragEnd(entity, table, e);
        }
    }

    protected override void DoAdd(bool openEditorOnDirectEdit = false)
    {
        Implementation.DoAdd(openEditorOnDirectEdit);
    }

    protected override void Reload(Filters<TDocument> criteria, Columns<TDocument> columns, ref SortOrder<TDocument>? sort, CancellationToken token, Action<CoreTable, Exception?> action)
    {
        // Criteria go to the base unchanged; unlike DynamicDocumentDataGrid, no ID filter is added
        // here.
        base.Reload(criteria, columns, ref sort, token, (t,e) =>
        {
            if (token.IsCancellationRequested) return;
            action(t, e);
            Implementation.AfterReload(t, e, token);
        });
    }
}
