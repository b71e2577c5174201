/*
 * Edits the child records (TMany) of one parent record (TOne) inside an editor page, keeping rows
 * in memory until the parent is saved. Load fills MasterList from data handed in by the page, from
 * the editor model's cache of child entities, or from a server query on the child's link to the
 * parent ID, then copies it into Items, which the add, edit, delete and sort operations work on.
 * BeforeSave deletes rows that are in MasterList but no longer in Items, and AfterSave commits or
 * saves Items and makes them the new MasterList. Cancel puts Items back to that last loaded or
 * saved state. When TMany has no link property to TOne, parent filtering, link assignment and the
 * model-based save and delete paths are all skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Inflector;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.WPF;

namespace ObmeLor.DynamicGrid;

public partial interface IDynamicOneToManyGrid<TOne, TMany> : IDynamicGrid<TMany>
    where TOne : Entity, new()
    where TMany : Entity, IPersistent, IRemotable, new()
{
}

public class DynamicOneToManyGrid<TOne, TMany> : DynamicGrid<TMany>, IDynamicEditorPage, IDynamicOneToManyGrid<TOne, TMany>,
    IDynamicMemoryEntityGrid<TMany> where TOne : Entity, new() where TMany : Entity, IPersistent, IRemotable, new()
{
    /// <summary>
    /// The property on TMany that links it to TOne, resolved once in the constructor; null when no
    /// such link exists.
    /// </summary>
    private readonly IProperty _property;
    protected DynamicGridCustomColumnsComponent<TMany> ColumnsComponent;

    private bool _readOnly;

    /// <summary>
    ///     Collection containing the master list of loaded items
    /// </summary>
    private TMany[] MasterList = [];

    public DynamicOneToManyGrid()
    {
        Ready = false;
        Items = new List<TMany>();
        Criteria = new Filters<TMany>();

        var property = CoreUtils.GetOneToManyProperty(typeof(TMany), typeof(TOne));

        if (property is not null)
        {
            _property = DatabaseSchema.PropertyStrict(typeof(TMany), property.Name);
            // Keeps the link ID loaded with every row even though GenerateColumns hides the link's
            // columns from the user.
            AddHiddenColumn(_property.Name + ".ID");
        }

        foreach (var column in LookupFactory.RequiredColumns<TMany>()) HiddenColumns.Add(column);

        // Column layouts and settings share the tag from GetTag, so a TOne named A with a TMany
        // named B stores them under "A.B".
        ColumnsComponent = new DynamicGridCustomColumnsComponent<TMany>(this, GetTag());
    }
    
    /// <summary>
    /// List of all Memory Properties that are loaded from the back end - handles
    /// the Select statement to grab the appropriate data
    /// </summary>
    public HashSet<string> LoadedColumns { get; set; }

    IEnumerable<TMany> IDynamicMemoryEntityGrid<TMany>.Items => Items;

    public virtual bool Visible => Security.CanView<TMany>();

    /// <summary>
    /// Builds the expression x =&gt; x.ID over TOne and resolves it to a schema property; this is
    /// the parent key used with the editor model's child-entity cache.
    /// </summary>
    private IProperty GetParentIDProperty()
    {
        var oneParam = System.Linq.Expressions.Expression.Parameter(typeof(TOne), "x");
        return DatabaseSchema.PropertyStrict<TOne, Guid>(System.Linq.Expressions.Expression.Lambda<Func<TOne, Guid>>(
            System.Linq.Expressions.Expression.Property(oneParam, typeof(Entity).GetMethod("get_ID")), oneParam));
    }

    private IProperty GetChildIDProperty()
    {
        // Gives the link's ID sub-property on the child, named "<link>.ID", or null when there is
        // no link.
        return _property is null ? null : DatabaseSchema.PropertyStrict(typeof(TMany), _property.Name + ".ID");
    }
    
    protected Filters<TMany> Criteria { get; } = new Filters<TMany>();

    public virtual int Order { get; set; } = int.MinValue;

    /// <summary>
    /// Add, edit, delete and import need both the security permission and a grid that isn't
    /// read-only; export and multi-select depend only on permission.
    /// </summary>
    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        options.RecordCount = true;
        options.SelectColumns = true;
        options.ViewRows = true;
        if (Security.CanEdit<TMany>() && !ReadOnly)
        {
            options.AddRows = true;
            options.EditRows = true;
        }

        if (Security.CanDelete<TMany>() && !ReadOnly) options.DeleteRows = true;

        if (Security.CanImport<TMany>() && !ReadOnly) options.ImportData = true;

        if (Security.CanExport<TMany>()) options.ExportData = true;

        if (Security.CanMerge<TMany>()) options.MultiSelect = true;
    }

    /// <summary>
    /// Children marked with AutoEntity skip all deletion and save work in BeforeSave, AfterSave and
    /// OnDeleteItem.
    /// </summary>
    private static bool IsAutoEntity => typeof(TMany).HasAttribute<AutoEntity>();

    public TOne Item { get; protected set; }

    public List<TMany> Items { get; private set; }

    /// <summary>
    /// Replaces Items but not MasterList, so a later BeforeSave treats masters absent from the new
    /// array as deleted.
    /// </summary>
    public void LoadItems(TMany[] items)
    {
        Items.Clear();
        Items.AddRange(items);
        Refresh(false, true);
    }

    private static string GetTag()
    {
        return typeof(TOne).Name + "." + typeof(TMany).Name;
    }


    public DynamicEditorGrid EditorGrid { get; set; }

    public PageType PageType => PageType.Other;

    public bool Ready { get; set; }

    public bool ReadOnly
    {
        get => _readOnly;
        set
        {
            // Reconfigure runs only when the value actually changes, so that permission-based
            // options are recomputed.
            if (_readOnly != value)
            {
                _readOnly = value;
                Reconfigure();
            }
        }
    }

    public virtual void Load(object item, Func<Type, CoreTable> PageDataHandler)
    {
        Reconfigure();
        Item = (TOne)item;
        // This refresh runs before any rows are loaded, and the one after Items is set shows the
        // data.
        Refresh(true, false);
        // Data supplied by the page is used as is, leaving LoadedColumns unchanged.
        var data = PageDataHandler?.Invoke(typeof(TMany));
        if (data is not null)
        {
            MasterList = data.ToArray<TMany>();
        }
        else
        {
            var parentprop = GetParentIDProperty();
            var childprop = GetChildIDProperty();
            // A parent with an empty ID is unsaved and has no children yet, and without a link
            // there is nothing to filter on, so an empty table with TMany's columns is used.
            if (Item.ID == Guid.Empty || childprop is null)
            {
                data = new CoreTable();
                data.LoadColumns(typeof(TMany));
                MasterList = data.ToArray<TMany>();
            }
            else if (EditorGrid.Model is not null &&
                     EditorGrid.Model.TryGetChildEntities<TOne, TMany>(Item, parentprop, childprop,
                         out var children))
            {
                MasterList = children.ToArray();
                LoadedColumns = new HashSet<string>();
                // Keeps only columns loaded on every child. For example, children with {A, B} and
                // {A} give LoadedColumns {A}.
                foreach (var column in children.SelectMany(x => x.LoadedColumns).ToHashSet())
                {
                    if (children.All(x => x.LoadedColumns.Contains(column))) LoadedColumns.Add(column);
                }
            }
            else
            {
                // Queries children whose link ID equals the parent's ID, adds any extra Criteria
                // and uses the lookup sort. The results are stored in the model so the next Load
                // for this parent takes the cached branch.
                var filter = new Filters<TMany>();
                if (Item.ID.Equals(Guid.Empty)) filter.Add(Filter.None<TMany>());
                else filter.Add(Filter<TMany>.Where<Guid>(childprop).IsEqualTo(Item.ID));
                filter.AddRange(Criteria.Items);
                var sort = LookupFactory.DefineSort<TMany>();
                var columns = DynamicGridUtils.LoadEditorColumns<TMany>(DataColumns());
                data = Client.Query(filter.Combine(), columns, sort);
                LoadedColumns = columns.ColumnNames().ToHashSet();
                MasterList = data.ToArray<TMany>();
                EditorGrid.Model?.AddChildEntities<TOne, TMany>(Item, parentprop, childprop, MasterList);
            }
        }

        // A new list is made so adding and removing rows never changes MasterList's membership;
        // the entity objects themselves are shared.
        Items = MasterList.ToList();
        Refresh(false, true);
        Ready = true;
    }


    /// <summary>
    ///     Called when the user clicks Cancel on an edit form
    /// </summary>
    public void Cancel()
    {
        // Field-level edits are reverted only when a model is present, but list membership is
        // restored in either case.
        if (EditorGrid.Model is not null)
            foreach (var row in MasterList)
                row.CancelChanges();
        Items = MasterList.ToList();
        Refresh(false, true);
    }


    /// <summary>
    ///     Called by the edit form before saving the current item
    /// </summary>
    public virtual void BeforeSave(object item)
    {
        if (IsAutoEntity) return;

        // Each master missing from Items was removed by the user, so it is deleted here, before
        // the parent is saved.
        foreach (var master in MasterList)
        {
            if (!Items.Contains(master)) OnDeleteItem(master);
        }

        if (EditorGrid.Model is not null && _property is not null)
            EditorGrid.Model.AddChildEntities<TOne, TMany>(Item, GetParentIDProperty(), GetChildIDProperty(), Items);
    }

    /// <summary>
    ///     Called by the edit form after saving the current item
    /// </summary>
    public virtual void AfterSave(object item)
    {
        if (IsAutoEntity) return;

        // With a model, changes are only committed on the entities. Otherwise each child's link is
        // pointed at the now-saved parent and the changed children are saved directly.
        if (EditorGrid.Model is not null && _property is not null)
        {
            foreach (var x in Items) x.CommitChanges();
        }
        else
        {
            foreach (var c in Items)
            {
                var item2 = _property?.Getter().Invoke(c);
                if (item2 is IEntityLink link)
                {
                    link.ID = Item.ID;
                    link.Synchronise(Item);
                }
            }

            Client.Save(Items.Where(x => x.IsChanged()), "Updated by User");
        }

        // The saved Items become the new baseline for later deletes and cancels.
        MasterList = Items.ToArray();
    }


    public Size MinimumSize()
    {
        return new Size(400, 400);
    }


    public string Caption()
    {
        var attribute = typeof(TMany).GetCustomAttribute(typeof(Caption));

        if (attribute is not null) return ((Caption)attribute).Text;

        // Without a Caption attribute the type name is pluralised with English rules.
        return new Inflector.Inflector(new CultureInfo("en")).Pluralize(typeof(TMany).Name);
    }

    protected override void BeforeLoad(IDynamicEditorForm form, TMany[] items)
    {
        // The edit form becomes read-only if it already was, if this grid is read-only, or if the
        // user may not edit TMany.
        form.ReadOnly = form.ReadOnly || ReadOnly || !Security.CanEdit<TMany>();

        base.BeforeLoad(form, items);
    }

    protected override BaseDynamicGridEditModel? GetEditModel(TMany[] items)
    {
        if (EditorGrid.Model is null) return null;
        // Child editors share the parent editor's model; with no model, null is returned.
        return new ChildDynamicGridEditModel(EditorGrid.Model);
    }

    protected virtual void OnDeleteItem(TMany item)
    {
        if (IsAutoEntity) return;

        if (EditorGrid.Model is not null && _property is not null)
        {
            EditorGrid.Model.DeleteChildEntities<TOne, TMany>(Item, GetParentIDProperty(), GetChildIDProperty(),
                [item]);
        }
        else
        {
            Client.Delete(item, typeof(TMany).Name + " Deleted by User");
        }
    }


    protected override CoreTable LoadImportKeys(string[] fields)
    {
        var results = base.LoadImportKeys(fields);
        // Adds the in-memory children to the key table so imported rows can be matched against
        // them as well as against whatever the base returns.
        results.LoadRows(MasterList);
        return results;
    }


    /// <summary>
    /// Only items the base accepts are linked to the parent.
    /// </summary>
    protected override bool CustomiseImportItem(TMany item)
    {
        var result = base.CustomiseImportItem(item);
        if (result)
        {
            var item2 = _property?.Getter().Invoke(item);
            if (item2 is IEntityLink link)
            {
                link.ID = Item.ID;
                link.Synchronise(Item);
            }
        }

        return result;
    }

    public override DynamicGridColumns GenerateColumns()
    {
        DynamicGridColumns result = new DynamicGridColumns();
        // Drops every column under the link property, such as "<link>.ID", because every row
        // shares the same parent.
        result.AddRange(base.GenerateColumns().Where(
            x =>
            {
                if (_property is null) return true;
                return !x.ColumnName.StartsWith(_property.Name + ".");
            }));
        return result;
    }

    protected override DynamicGridColumns LoadColumns()
    {
        return ColumnsComponent.LoadColumns();
    }

    protected override void SaveColumns(DynamicGridColumns columns)
    {
        ColumnsComponent.SaveColumns(columns);
    }

    protected override void LoadColumnsMenu(ContextMenu menu)
    {
        base.LoadColumnsMenu(menu);
        ColumnsComponent.LoadColumnsMenu(menu);
    }

    protected override DynamicGridSettings LoadSettings()
    {
        var tag = GetTag();
        var task = Task.Run(() => new UserConfiguration<DynamicGridSettings>(tag).Load(true));
        task.Wait();
        return task.Result;
    }

    protected override void SaveSettings(DynamicGridSettings settings)
    {
        new UserConfiguration<DynamicGridSettings>(GetTag()).Save(settings);
    }

    /// <summary>
    /// New children are pre-linked to the current parent, so Item must be set by Load first
    /// whenever a link exists.
    /// </summary>
    public override TMany CreateItem()
    {
        var result = new TMany();
        var item2 = _property?.Getter().Invoke(result);
        if (item2 is IEntityLink link)
        {
            link.ID = Item.ID;
            link.Synchronise(Item);
        }

        return result;
    }


    public override TMany LoadItem(CoreRow row)
    {
        // _recordmap gives the row's position in Items; this only holds while Items stays in the
        // order last loaded into the table.
        return Items[_recordmap[row].Index];
    }

    public override void SaveItem(TMany item)
    {
        if (!Items.Contains(item)) Items.Add(item);

        // Sequenceable items are re-sorted by Sequence after each save, and Items becomes a new
        // list.
        if (item is ISequenceable)
            Items = Items.AsQueryable().OrderBy(x => ((ISequenceable)x).Sequence).ToList();
    }


    public override void DeleteItems(params CoreRow[] rows)
    {
        // All items are resolved before any are removed, because removing first would shift the
        // indexes that LoadItem relies on.
        var items = rows.Select(LoadItem).ToList();

        foreach (var item in items) Items.Remove(item);
    }

    /// <summary>
    ///     Required because this version isn't querying the database for rows to refresh
    /// </summary>
    protected override void Reload(Filters<TMany>? criteria, Columns<TMany> columns, ref SortOrder<TMany>? sort, CancellationToken token, Action<CoreTable, Exception> action)
    {
        // Builds the table from the in-memory Items instead of the server, and the criteria
        // argument isn't applied.
        var result = new CoreTable();
        result.LoadColumns(typeof(TMany));

        //Ensure all columns are in the table
        this.EnsureColumns(columns);

        // Work Out the Sort
        if (sort is not null)
        {
            // Applies the primary sort and then each Then in turn. Items is replaced with the
            // sorted list so its order matches the table rows that LoadItem indexes into.
            var expr = sort.Expression.ToLambda<TMany>();
            var sorted = (sort.Direction == SortDirection.Ascending) ? Items.AsQueryable().OrderBy(expr) : Items.AsQueryable().OrderByDescending(expr);
            
            foreach (var then in sort.Thens)
            {
                var expr2 = then.Expression.ToLambda<TMany>();
                sorted = (then.Direction == SortDirection.Ascending) ? sorted.ThenBy(expr2) : sorted.ThenByDescending(expr2);
            }
            Items = sorted.ToList();
        }
        
        result.LoadRows(Items);
        action(result, null);
    }
    

    protected override BaseEditor GetEditor(object item, DynamicGridColumn column)
    {
        // A column whose declaring type is a link to TOne gets a NullEditor, so the parent link
        // can't be edited.
        var declaringType = CoreUtils.GetProperty(typeof(TMany), column.ColumnName).DeclaringType;
        if (declaringType.GetInterfaces().Contains(typeof(IEntityLink)) &&
            declaringType.ContainsInheritedGenericType(
                typeof(TOne))) //Prevents the ManyToOne link property from being edited.
            return new NullEditor();
        return base.GetEditor(item, column);
    }

    public override void LoadEditorButtons(TMany item, DynamicEditorButtons buttons)
    {
        base.LoadEditorButtons(item, buttons);
        buttons.Add<TMany>("Audit Trail", Lucide.list_tree, item, AuditTrailClick);
    }

    private void AuditTrailClick(object? sender, object item)
    {
        if (item is not TMany ti) return;
        var wnd = new AuditWindow(ti.ID);
        wnd.ShowDialog();
    }

    public override DynamicEditorPages LoadEditorPages(TMany item)
    {
        // Unsaved children, whose ID is empty, get no extra editor pages.
        if (item.ID == Guid.Empty) return new DynamicEditorPages();
        return base.LoadEditorPages(item);
    }
    
    protected override bool BeforeCopy(IList<TMany> items)
    {
        if (!base.BeforeCopy(items)) return false;
        
        for (var i = 0; i < items.Count; i++)
        {
            // Each copy is a clone with an empty ID, so it is handled as a new, unsaved record
            // instead of another reference to the original.
            var clone = items[i].Clone();
            clone.ID = Guid.Empty;
            items[i] = clone;
        }

        return true;
    }
}
