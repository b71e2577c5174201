/*
 * Two grid classes for editing many-to-many link records. The cross-tab grid lists TRow records as
 * rows and adds one image column for each TColumn record, showing a tick wherever a link record
 * joins that row and column. Reload fetches the rows and the links in one combined query and
 * indexes the links by column ID, then row ID. The cell image, click and context-menu callbacks
 * read that index, and clicks or menu actions save or delete links and update it. The second class
 * lists the link records whose TThis link points at its ID property, and saves and deletes them
 * through Client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.WPF;

namespace ObmeLor.DynamicGrid;

public abstract class DynamicManyToManyCrossTab<TManyToMany, TRow, TColumn> : DynamicGrid<TRow>
    where TManyToMany : Entity, IRemotable, IPersistent, new()
    where TRow : Entity, IRemotable, IPersistent, new()
    where TColumn : Entity, IRemotable, IPersistent, new()
{

    /// <summary>
    /// Image returned for cells that have at least one link.
    /// </summary>
    private static readonly System.Windows.Media.ImageSource tick = WPF.Lucide.check_circle;

    /// <summary>
    /// Properties of TManyToMany that point at TRow and TColumn, resolved once in the constructor;
    /// their values are cast to IEntityLink to read or set the linked ID.
    /// </summary>
    private readonly IProperty rowProperty;
    private readonly IProperty columnProperty;

    /// <summary>
    /// TColumn records queried in LoadColumns; each row becomes one action column.
    /// </summary>
    private CoreTable? ColumnData;
    
    /// <summary>
    /// Link index keyed by column ID, then row ID, holding every link for that cell; e.g. a link
    /// joining row R to column C is stored at [C][R]. Stays null until a reload or a locally
    /// created link fills it.
    /// </summary>
    private Dictionary<Guid, Dictionary<Guid, List<TManyToMany>>>? ManyToManyData;

    public DynamicManyToManyCrossTab()
    {
        rowProperty = typeof(TManyToMany).GetManyToManyThisProperty(typeof(TRow));
        columnProperty = typeof(TManyToMany).GetManyToManyThisProperty(typeof(TColumn));
        HeaderHeight = 125;
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        // All standard grid options are removed; links are changed only through cell clicks and
        // the cell menu.
        options.Clear();
    }

    protected virtual Filter<TRow>? RowFilter() => null;
    protected virtual Filter<TColumn>? ColumnFilter() => null;
    protected abstract DynamicGridColumns LoadRowColumns();

    protected abstract Columns<TColumn> LoadColumnColumns();
    
    protected abstract SortOrder<TColumn> LoadColumnSort();

    protected abstract string FormatColumnHeader(CoreRow row);
    
    /// <summary>
    /// Builds the row columns from the subclass, then queries the column records and adds one image
    /// column per record. This replaces any earlier action columns.
    /// </summary>
    protected override DynamicGridColumns LoadColumns()
    {
        var retVal = LoadRowColumns();

        Client.Create(typeof(TColumn));

        // ID is always fetched because each image column captures its column record's ID.
        var columns = Columns
            .None<TColumn>()
            .Add(e => e.ID);

        if (LoadColumnColumns() is { } moreColumns)
        {
            foreach (var column in moreColumns)
            {
                columns.Add(column);
            }
        }
        
        ColumnData = Client.Query<TColumn>(ColumnFilter(), columns, LoadColumnSort());
        ActionColumns.Clear();
        foreach (var crow in ColumnData.Rows)
        {
            // Each closure below captures its own colID, so clicks and menus know which column
            // they belong to.
            var colID = crow.Get<TColumn, Guid>(e => e.ID, true);
            ActionColumns.Add(new DynamicImageColumn(row =>
            {
                // Before the first reload fills the index, no cell shows a tick.
                if (row is null || ManyToManyData is null) return null;
                if (ManyToManyData.TryGetValue(colID, out var allRow))
                {
                    var rowID = row.Get<TRow, Guid>(e => e.ID, true);
                    if (allRow.ContainsKey(rowID))
                    {
                        return tick;
                    }
                }
                
                return null;
            } ,row =>
            {
                if (row is null) return false;
                var rowID = row.Get<TRow, Guid>(e => e.ID, true);
                return CellClick(colID, rowID);
            })
            {
                HeaderText = FormatColumnHeader(crow),
                ContextMenu = rows =>
                {
                    // With several rows selected, only the first row's cell is used.
                    var first = rows?.FirstOrDefault();
                    if (first is null) return null;
                    var rowID = first.Get<TRow, Guid>(e => e.ID, true);
                    return CellMenu(colID, rowID);
                }
            });
        }
        
        return retVal;
    }

    /// <summary>
    /// Offers Edit and Delete when the cell already has links, or Create when it has none. Returns
    /// null rather than an empty menu when permissions leave no items.
    /// </summary>
    private System.Windows.Controls.ContextMenu? CellMenu(Guid colID, Guid rowID)
    {
        if (ManyToManyData == null) return null;
        var menu = new System.Windows.Controls.ContextMenu();
        if (ManyToManyData.TryGetValue(colID, out var allRow) && allRow.TryGetValue(rowID, out var links)  )
        {
            // Only the first link of the cell is offered for editing, even if the cell holds
            // several.
            var link = links[0];
            if (Security.CanEdit<TManyToMany>() && CanEditCell(link))
            {
                menu.AddItem("Edit Item", WPF.Lucide.pencil, link, obj =>
                {
                    if (EditCell(obj))
                    {
                        Refresh(false, true);
                    }
                });
            }

            if (Security.CanDelete<TManyToMany>())
            {
                // Deleting passes the cell key, so every link in that cell is deleted.
                menu.AddItem("Delete Item", WPF.Lucide.circle_x, (colID, rowID), DeleteCell);
            }
        }
        else if (Security.CanEdit<TManyToMany>())
        {
            menu.AddItem("Create Item", WPF.Lucide.plus, (colID, rowID), CreateCell);
        }

        return menu.Items.Count > 0 ? menu : null;
    }

    private void CreateCell((Guid colID, Guid rowID) obj)
    {
        // CreateManyToMany takes the row ID first, then the column ID.
        var link = CreateManyToMany(obj.rowID, obj.colID);
        if (SaveManyToMany(link))
        {
            // Adding the link to the index lets the cell show a tick without waiting for the query
            // in Reload.
            RememberCell(obj.colID, obj.rowID, link);
            
            Refresh(false, true);
        }
    }

    private void DeleteCell((Guid colID, Guid rowID) obj)
    {
        if (DeleteCellLinks(obj.colID, obj.rowID))
        {
            Refresh(false, true);
        }
    }

    /// <summary>
    /// Creates the index if no reload has run yet. Appends, so a cell can hold more than one link.
    /// </summary>
    private void RememberCell(Guid colID, Guid rowID, TManyToMany link)
    {
        ManyToManyData ??= [];
        ManyToManyData.GetValueOrAdd(colID).GetValueOrAdd(rowID).Add(link);
    }

    /// <summary>
    /// Deletes every link in the cell and returns true if any delete reported success. The cell
    /// entry is removed from the index even when every delete reports false, while the column's
    /// inner dictionary stays, even if empty.
    /// </summary>
    private bool DeleteCellLinks(Guid colID, Guid rowID)
    {
        if (ManyToManyData == null || !ManyToManyData.TryGetValue(colID, out var allRow)
            || !allRow.TryGetValue(rowID, out var links))
        {
            return false;
        }

        bool retVal = false;
        foreach (var link in links)
        {
            if (DeleteManyToMany(link)) retVal = true;
        }

        allRow.Remove(rowID);
        return retVal;
    }

    /// <summary>
    /// Returns false by default, so Edit Item is never shown unless both this and EditCell are
    /// overridden. A true result from EditCell refreshes the grid.
    /// </summary>
    protected virtual bool CanEditCell(TManyToMany obj) => false;

    protected virtual bool EditCell(TManyToMany obj) => false;

    /// <summary>
    /// Toggles a cell. A linked cell is cleared if delete is allowed, and an empty cell gets a new
    /// saved link if edit is allowed. Returns true only when something changed, and false while the
    /// index is null.
    /// </summary>
    private bool CellClick(Guid columnID, Guid rowID)
    {
        if (ManyToManyData == null) return false;
        if (ManyToManyData.TryGetValue(columnID, out var allRow) && allRow.ContainsKey(rowID))
        {
            return Security.CanDelete<TManyToMany>() ? DeleteCellLinks(columnID, rowID) : false;
        }
        
        if (Security.CanEdit<TManyToMany>())
        {
            var obj = CreateManyToMany(rowID, columnID);
            if (SaveManyToMany(obj))
            {
                RememberCell(columnID, rowID, obj);
                return true;
            }
        }
        
        return false;
    }

    /// <summary>
    /// Builds an unsaved link with both link IDs set. It depends on a new TManyToMany already
    /// holding non-null IEntityLink instances in both properties.
    /// </summary>
    protected virtual TManyToMany CreateManyToMany(Guid rowID, Guid columnID)
    {

        if (rowProperty == null) throw new Exception("Row Property is null");
        if (columnProperty == null) throw new Exception("Column Property is null");
        var obj = new TManyToMany();
        (rowProperty.Getter()(obj) as IEntityLink)!.ID = rowID;
        (columnProperty.Getter()(obj) as IEntityLink)!.ID = columnID;
        return obj;
    }

    /// <summary>
    /// Both defaults always report success. An override that returns false stops the index from
    /// being updated.
    /// </summary>
    protected virtual bool SaveManyToMany(TManyToMany obj)
    {
        Client.Save(obj, "Edited by user");
        return true;
    }

    protected virtual bool DeleteManyToMany(TManyToMany obj)
    {
        Client.Delete(obj, "Deleted by user");
        return true;
    }
    
    /// <summary>
    /// The row criteria are combined with RowFilter. The link query keeps only links whose row
    /// matches that same filter and whose column matches ColumnFilter, so the index covers only
    /// visible cells. Links are fetched with just their ID and the two link IDs.
    /// </summary>
    protected override void Reload(Filters<TRow> criteria, Columns<TRow> columns, ref SortOrder<TRow>? sort, 
        System.Threading.CancellationToken token, Action<CoreTable?, Exception?> action)
    {
        var rowFilter = criteria.Add(RowFilter()).Combine();
        var manyColumns = Columns.None<TManyToMany>().Add(e => e.ID);
        if (rowProperty != null) manyColumns.Add($"{rowProperty.Name}.ID");
        if (columnProperty != null) manyColumns.Add($"{columnProperty.Name}.ID");
        
        Client.QueryMultiple((QueryMultipleResults results, Exception? e) =>
            {
                if (e != null)
                {
                    action(null, e);
                    return;
                }

                if (rowProperty == null || columnProperty == null) return;
                var links = results.Get<TManyToMany>();
                // A new index is built on each successful reload, discarding links that were added
                // locally.
                ManyToManyData = [];
                foreach (var row in links.Rows)
                {
                    var link = row.ToObject<TManyToMany>();
                    
                    Guid rowID = (rowProperty.Getter()(link) as IEntityLink)!.ID;
                    Guid columnID = (columnProperty.Getter()(link) as IEntityLink)!.ID;
                    
                    ManyToManyData
                        .GetValueOrAdd(columnID)
                        .GetValueOrAdd(rowID)
                        .Add(link);
                }

                // The row table is passed back as the grid's data once the index is built.
                action(results.Get<TRow>(), null);
            },
            new KeyedQueryDef<TRow>(
                rowFilter,
                columns,
                sort,
                null),
            new KeyedQueryDef<TManyToMany>(
                new Filter<TManyToMany>($"{rowProperty.Name}.ID").InQuery(
                    rowFilter, 
                    e => (e.ID as object))
                .And<Guid>($"{columnProperty.Name}.ID").InQuery(
                    ColumnFilter(), 
                    e => e.ID),
                manyColumns));
    }

    /// <summary>
    /// Row records are never saved or deleted by this grid; only links change.
    /// </summary>
    public override void SaveItem(TRow item)
    {
        // Do Nothing
    }

    public override void DeleteItems(params CoreRow[] rows)
    {
        // DoNothing
    }

    /// <summary>
    /// Re-queries the row by ID with the editor columns and throws if it no longer exists.
    /// </summary>
    public override TRow LoadItem(CoreRow row)
    {
        var id = row.Get<TRow, Guid>(e => e.ID, true);
        var obj = Client.Query(Filter<TRow>.Where<Guid>(e =>  e.ID)
                .IsEqualTo(id),
                    DataColumns().LoadEditorColumns<TRow>(), null, (CoreRange?)null).ToObjects<TRow>().FirstOrDefault();
        if (obj == null) throw new Exception($"No {typeof(TRow).Name} with ID {id}");
        return obj;
    }
}

/// <summary>
/// Lists the link records whose TThis link property holds ID, and saves and deletes those link
/// records directly.
/// </summary>
public class DynamicManyToManyDataGrid<TManyToMany, TThis> : DynamicManyToManyGrid<TManyToMany, TThis>
    where TManyToMany : Entity, IPersistent, IRemotable, new()
    where TThis : Entity, IRemotable, IPersistent, new()

{
    private readonly PropertyInfo prop;

    public DynamicManyToManyDataGrid()
    {
        // Uses the first property whose type derives from EntityLink<TThis>. The constructor
        // throws if there is none.
        prop = CoreUtils.PropertyList(typeof(TManyToMany), p => p.PropertyType.IsSubclassOf(typeof(EntityLink<TThis>)))
            .Values.FirstOrDefault() ?? throw new Exception($"No EntityLink property to link entities for DynamicManyToManyGrid<{typeof(TManyToMany)},{typeof(TThis)}>");
    }

    /// <summary>
    /// The TThis record whose links are shown. Reload and CreateItem both read it, so it has to be
    /// set before them.
    /// </summary>
    public Guid ID { get; set; }
    
    /// <summary>
    /// Collects the linked ID from otherproperty for each loaded row, keeping duplicates, in row
    /// order.
    /// </summary>
    protected override Guid[] CurrentGuids()
    {
        var arr = new List<Guid>();
        foreach (var row in Data.Rows)
        {
            var guid = row.Get<Guid>(otherproperty.Name + ".ID", true);
            arr.Add(guid);
        }
        return arr.ToArray();
    }
    
    public override TManyToMany CreateItem()
    {
        var item = base.CreateItem();
        
        // A new item whose link property is null cannot be tied to ID, so it throws instead.
        if (prop.GetValue(item) is not IEntityLink link)
            throw new Exception($"Property {prop.Name} of {typeof(TManyToMany)} is null");

        link.ID = ID;
        return item;
    }
    
    protected override void Reload(Filters<TManyToMany> criteria, Columns<TManyToMany> columns, ref SortOrder<TManyToMany>? sort,
        System.Threading.CancellationToken token, Action<CoreTable?, Exception?> action)
    {
        // Builds a "{prop}.ID" expression and adds an equality filter on ID to the criteria passed
        // in, then runs a single query.
        var expression = CoreUtils.CreateLambdaExpression<TManyToMany, Guid>($"{prop.Name}.ID");
        
        criteria.Add(Filter<TManyToMany>.Where(expression).IsEqualTo(ID));
        Client.Query(criteria.Combine(), columns, sort, null, action);
    }

    /// <summary>
    /// Fetches the link record again with the editor columns; throws if it was deleted meanwhile.
    /// </summary>
    public override TManyToMany LoadItem(CoreRow row)
    {
        var id = row.Get<TManyToMany, Guid>(e => e.ID, true);
        var retVal = Client.Query(Filter<TManyToMany>.Where<Guid>(e => e.ID).IsEqualTo(id), 
            DataColumns().LoadEditorColumns<TManyToMany>(), null, (CoreRange?)null).ToObjects<TManyToMany>().FirstOrDefault();
        if (retVal == null)
        {
            throw new Exception($"{typeof(TManyToMany)} with ID {id} does not exist!");
        }
        return retVal;
    }

    public override void DeleteItems(params CoreRow[] rows)
    {
        // Loads full objects for the selected rows and deletes them one at a time with an empty
        // note.
        foreach (var deleteObj in LoadItems(rows))
        {
            Client.Delete(deleteObj, "");
        }
    }

    public override void SaveItem(TManyToMany item)
    {
        Client.Save(item, "");
    }
}
