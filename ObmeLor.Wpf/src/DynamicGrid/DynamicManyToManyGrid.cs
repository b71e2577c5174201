using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using Expression = System.Linq.Expressions.Expression;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using Inflector;
using Syncfusion.Data;

namespace ObmeLor.DynamicGrid
{
    /// <summary>
    /// Dynamic grid for many-to-many relationships, meant to be displayed in a pager.
    /// TManyToMany is the many-to-many relationship entity, which must reference TThis
    /// and some other entity which should be displayed as grid rows
    /// </summary>
    public class DynamicManyToManyGrid<TManyToMany, TThis> : DynamicGrid<TManyToMany>, IDynamicEditorPage, IDynamicManyToManyGrid<TManyToMany, TThis>, IDynamicMemoryEntityGrid<TManyToMany> where TManyToMany : Entity, IPersistent, IRemotable, new()
        where TThis: Entity, new()
    {
        /// <summary>
        /// Which client the grid will use to load, create, and update entities
        /// of Type TManyToMany. 
        /// </summary>
        public virtual IQueryProviderFactory Client { get; set; } = ObmeLor.Clients.Client.Factory;
        
        /// <summary>
        /// The entity this grid is creating many-to-many relationships for.
        /// </summary>
        protected TThis Item;
        protected IProperty otherproperty;
        
        /// <summary>
        /// Returns the "other" entity link for the given item.
        /// </summary>
        protected IEntityLink? GetOtherLink(TManyToMany item)
        {
            return otherproperty.Getter()(item) as IEntityLink;
        }
        
        protected IProperty thisproperty;
        
        /// <summary>
        /// Returns the "this" entity link for the given item.
        /// </summary>
        protected IEntityLink? GetThisLink(TManyToMany item)
        {
            return thisproperty.Getter()(item) as IEntityLink;
        }

        protected DynamicGridCustomColumnsComponent<TManyToMany> ColumnsComponent;

        /// <summary>
        /// Returns a property that selects the ID of the parent entity
        /// </summary>
        private IProperty GetParentIDProperty()
        {
            var arg = Expression.Parameter(typeof(TThis), "x");
            var lambda = Expression.Lambda<Func<TThis, Guid>>(
                Expression.Property(arg, typeof(Entity).GetMethod("get_ID")), arg);
            return DatabaseSchema.PropertyStrict(lambda);
        }
        
        private IProperty GetChildIDProperty()
        {
            return DatabaseSchema.PropertyStrict(typeof(TManyToMany), thisproperty.Name + ".ID");
        }

        /// <summary>
        /// Contains the in-memory, current state of the grid.
        /// In edit mode, this is what the user is editing.
        /// </summary>
        protected List<TManyToMany> WorkingList = null!;

        IEnumerable<TManyToMany> IDynamicMemoryEntityGrid<TManyToMany>.Items => WorkingList;

        private TManyToMany[] MasterList = null!;
        
        public PageType PageType => PageType.Other;

        private bool _readOnly;
        
        /// <summary>
        /// Whether the grid is read-only.
        /// </summary>
        public bool ReadOnly
        {
            get
            {
                return _readOnly; 
            }
            set
            {
                // Reconfigure runs only on an actual change, so setting the same value again does
                // not rebuild the options.
                if (_readOnly != value)
                {
                    _readOnly = value;
                    Reconfigure();
                }
            }
        }
        
        /// <summary>
        /// Whether the grid is visible in the parent editor.
        /// This is determined by the security settings for TManyToMany.
        /// </summary>
        public virtual bool Visible => Security.CanView<TManyToMany>();

        private static bool IsAutoEntity => typeof(TManyToMany).HasAttribute<AutoEntity>();
        
        /// <summary>
        /// What columns the grid has loaded
        /// Note - there are cases where the columns in a query may be incomplete; 
        /// hence this may only be a subset of the columns in TManyToMany, but all rows
        /// have been loaded with these columns.
        /// 
        /// When updating a server side cached collection, we need to specify all the columns,
        /// or else SQLPersister only persists those columns that are part of the query.
        /// 
        /// To that end, we keep track of which columns the grid has loaded, so we can write those columns back.
        /// </summary>
        public HashSet<string> LoadedColumns { get; set; }
        
        /// <summary>
        /// Sets up a many-to-manu grid.
        /// </summary>
        public DynamicManyToManyGrid()
        {
            MultiSelect = true;
            
            thisproperty = CoreUtils.GetManyToManyThisProperty(typeof(TManyToMany), typeof(TThis));
            otherproperty = CoreUtils.GetManyToManyOtherProperty(typeof(TManyToMany), typeof(TThis));
            
            // The ID lambda is built by hand against Entity.get_ID and boxed to object, because
            // HiddenColumns takes Func<TManyToMany, object>.
            var arg = Expression.Parameter(typeof(TManyToMany), "x");
            var lambda = Expression.Lambda<Func<TManyToMany, object>>(
                Expression.Convert(Expression.Property(arg, typeof(Entity).GetMethod("get_ID")), typeof(object)),
                arg);
            // hide ID column
            HiddenColumns.Add(lambda);

            // hide the ID column of the "Other" entity
            HiddenColumns.Add(CoreUtils.CreateLambdaExpression<TManyToMany>(otherproperty.Name + ".ID"));
            
            ColumnsComponent = new DynamicGridCustomColumnsComponent<TManyToMany>(this, GetTag());
        }

        /// <summary>
        /// Configures the grid with the options allowed.
        /// </summary>
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.SelectColumns = true;
            options.MultiSelect = true;
            // Adding, editing, deleting and importing need both the permission and a writable
            // grid, while exporting needs only the permission.
            if (Security.CanEdit<TManyToMany>() && !ReadOnly)
            {
                options.AddRows = true;
                options.EditRows = true;
            }

            if (Security.CanDelete<TManyToMany>() && !ReadOnly)
                options.DeleteRows = true;

            if (Security.CanImport<TManyToMany>() && !ReadOnly)
                options.ImportData = true;

            if (Security.CanExport<TManyToMany>())
                options.ExportData = true;

            if (Security.CanMerge<TManyToMany>())
                options.MultiSelect = true;
        }

        /// <summary>
        /// Whether multi select is enabled - basically, whether we display a select
        /// dialog, or an editor, when adding a new row.
        /// </summary>
        public bool MultiSelect { get; set; }
        
        /// <summary>
        /// Supporting the tabbed editor - the parent editor
        /// </summary>
        public DynamicEditorGrid EditorGrid { get; set; }
        
        /// <summary>
        /// Returns the caption for the tab.
        /// This is the plural form of the "other" entity - so e.g. if TThis is a Contractor,
        /// and TManyToMany is contractor equipment, then this returns "Equipment".
        /// </summary>
        public string Caption() => new Inflector.Inflector(new CultureInfo("en")).Pluralize(OtherType().Name);
        
        /// <summary>
        /// Order of the tab. 
        /// </summary>
        public virtual int Order { get; set; } = int.MinValue;
        
        /// <summary>
        /// Whether the tab is loaded and ready to display. Normally this
        /// indicates whether all data is loaded
        /// </summary>
        public bool Ready { get; set; }
        
        /// <summary>
        /// Loads the grid for the given item, with a pre-configured set of pages
        /// (CoreTable instances).
        /// </summary>
        public void Load(object item, Func<Type, CoreTable>? PageDataHandler)
        {
            Item = (TThis)item;

            // Data supplied by the pager takes precedence over the model cache and the server
            // query.
            if (PageDataHandler is not null && PageDataHandler(typeof(TManyToMany)) is { } data)
            {
                RefreshData(data);
                return;
            }

            IProperty parentIDProperty = GetParentIDProperty();
            IProperty childIDProperty = GetChildIDProperty();

            // A parent with no ID yet cannot have saved links, so an empty table with the entity's
            // columns is used instead of querying.
            if (Item.ID == Guid.Empty)
            {
                data = new CoreTable();
                data.LoadColumns(typeof(TManyToMany));
                RefreshData(data);
            }
            else
            {
                if (EditorGrid.Model is not null &&
                    EditorGrid.Model.TryGetChildEntities<TThis, TManyToMany>(Item, parentIDProperty, childIDProperty, out var subs))
                {
                    LoadedColumns = new HashSet<string>();
                    // Every column seen on any cached child is a candidate; only those present on
                    // all children are kept. For example, children loaded with {A,B} and {A,C}
                    // give LoadedColumns {A}.
                    foreach (var column in subs.SelectMany(x => x.LoadedColumns).ToHashSet())
                    {
                        // Loaded columns is the INTERSECT of any sub-entities columns
                        // so for instance, if one sub-entity includes  some column and another does not, 
                        // we only loaded the common columns
                        if (subs.All(x => x.LoadedColumns.Contains(column)))
                            LoadedColumns.Add(column);
                    }
                    RefreshData(subs);
                }
                else
                {
                    // Rows whose parent link is Guid.Empty are excluded explicitly, in addition to
                    // matching the parent ID.
                    Filter<TManyToMany> propertyExpr =
                        Filter<TManyToMany>
                            .Where<Guid>(
                                CoreUtils
                                    .GetPropertyExpression<TManyToMany, Guid>(
                                        thisproperty.Name + ".ID")
                            )
                            .IsEqualTo(Item.ID)
                            .And(
                                CoreUtils.GetPropertyExpression<TManyToMany, Guid>(
                                    thisproperty.Name + ".ID")
                            )
                            .IsNotEqualTo(Guid.Empty);

                    var sort = LookupFactory.DefineSort<TManyToMany>();
                    var columns = DynamicGridUtils.LoadEditorColumns<TManyToMany>(DataColumns());
                    // The callback may run off the UI thread, so grid updates and error messages
                    // are marshalled through the Dispatcher.
                    Client.Query(propertyExpr, columns, sort, null, (o, e) =>
                    {
                        if (o is { } table)
                        {
                            // Records the columns actually queried so that later writes can
                            // include every loaded column.
                            LoadedColumns = columns.ColumnNames().ToHashSet();
                            var items = table.ToArray<TManyToMany>();
                            // Results are cached on the model so that reopening this tab for the
                            // same parent can use TryGetChildEntities instead of querying again.
                            EditorGrid.Model?.AddChildEntities<TThis, TManyToMany>(Item, parentIDProperty, childIDProperty, items);
                            Dispatcher.Invoke(() => RefreshData(items));
                            return;
                        }

                        if (e is not null)
                            Dispatcher.Invoke(() =>
                            {
                                MessageWindow.ShowError("An error occurred while loading data.", e, "Error");
                            });
                    });
                }
            }
        }

        /// <summary>
        /// Before saving an item in the parent editor, save all the many-to-many data.
        /// </summary>
        public void BeforeSave(object? item)
        {
            // Auto entities are not written from this tab on save, so both the delete pass and the
            // child cache update are skipped.
            if (IsAutoEntity)
                return;

            // Links present when the editor was loaded or last saved but no longer in the working
            // list are the ones the user removed. Contains compares references, so this relies on
            // WorkingList holding the same instances as MasterList rather than copies.
            var deletelist = MasterList.Where(x => !WorkingList.Contains(x)).ToList();

            if (deletelist.Count > 0)
            {
                if (EditorGrid.Model is not null)
                {
                    EditorGrid.Model.DeleteChildEntities<TThis, TManyToMany>(
                        Item,
                        GetParentIDProperty(),
                        GetChildIDProperty(),
                        deletelist
                    );
                }
                else
                    Client.Delete(deletelist, $"{typeof(TManyToMany).Name} Deleted by User");
            }

            // The full working list is handed back to the model after deletions, so the model's
            // cached children mirror exactly what the user sees, including new and edited rows.
            if (EditorGrid.Model is not null)
                EditorGrid.Model.AddChildEntities<TThis, TManyToMany>(Item, GetParentIDProperty(), GetChildIDProperty(), WorkingList);
        }

        /// <summary>
        /// After saving the item in the parent editor, save all the many-to-many data
        /// </summary>
        public void AfterSave(object? item)
        {
            if (IsAutoEntity)
                return;
            
            if (EditorGrid.Model is not null)
            {
                // With an edit model present, saving is done through the model; here the rows only
                // need their change tracking reset.
                foreach (var w in WorkingList)
                    w.CommitChanges();
            }
            else
            {
                // Rows created while the parent was still new carry Guid.Empty as the parent ID;
                // now that the parent has been saved and has an ID, every link is pointed at it
                // before saving.
                foreach (var cnn in from w in WorkingList 
                         select GetThisLink(w) into cnn 
                         where cnn.ID != Item.ID 
                         select cnn)
                    cnn.ID = Item.ID;

                // Only changed rows are sent, and the call is skipped entirely when nothing has
                // changed.
                if (WorkingList.Any(x => x.IsChanged()))
                    Client.Save(WorkingList.Where(x => x.IsChanged()), "Updated by User");
            }

            // The saved state becomes the new baseline, so a later Cancel or delete comparison
            // starts from here rather than from the original load.
            MasterList = WorkingList.ToArray();
        }
        
        public Size MinimumSize() => new (400,400);

        private static Type OtherType()
        {
            return CoreUtils.GetManyToManyOtherType(typeof(TManyToMany), typeof(TThis));
        }

        private static string GetTag() => typeof(TManyToMany).Name + "." + typeof(TThis).Name;

        /// <summary>
        /// Hide columns bound only to the parent item
        /// </summary>
        public override DynamicGridColumns GenerateColumns()
        {
            var result = new DynamicGridColumns();
            // Columns under the parent link always hold the edited item, so showing them would
            // repeat the same value on every row.
            result.AddRange(base.GenerateColumns().Where(x => !x.ColumnName.StartsWith(thisproperty.Name + ".")));
            return result;
        }

        #region Column settings
        protected override DynamicGridColumns LoadColumns() => ColumnsComponent.LoadColumns();
        protected override void SaveColumns(DynamicGridColumns columns) => ColumnsComponent.SaveColumns(columns);
        
        protected override void LoadColumnsMenu(ContextMenu menu)
        {
            base.LoadColumnsMenu(menu);
            ColumnsComponent.LoadColumnsMenu(menu);
        }
        #endregion

        #region Grid Settings

        /// <summary>
        /// Loads the grid settings from the database, using a UserConfiguration<DynamicGridSettings>.
        /// </summary>
        protected override DynamicGridSettings LoadSettings()
        {
            var tag = GetTag();
            // The load runs on a worker thread and is waited on synchronously, which blocks the
            // calling thread until the settings arrive.
            var task = Task.Run(() => new UserConfiguration<DynamicGridSettings>(tag).Load());
            task.Wait();
            return task.Result;
        }
        protected override void SaveSettings(DynamicGridSettings settings)
        {
            new UserConfiguration<DynamicGridSettings>(GetTag()).Save(settings);
        }
        #endregion

        /// <summary>
        /// Returns the GUID ids of all the "other" entities on the working list.
        /// </summary>
        protected virtual Guid[] CurrentGuids()
        {
            // The result has one entry per working row, in the same order, so duplicates are
            // possible if two rows link to the same other entity.
            var result = new List<Guid>();
                
            foreach (var m in WorkingList)
            {
                var cnn = GetOtherLink(m);
                result.Add(cnn.ID);
            }
                
            return result.ToArray();           
        }

        /// <summary>
        /// Returns the default filter for the SELECT dialog for the "Other" many-to-many
        /// grid rows.
        /// Note - this IS different to the technique used in DynamicGridHelper; that's because
        /// the last step in making a filter from the lookup attribute (in the Defaults) is
        /// to use the DynamicEditor to update any defaults; however, there's no DynamicEditors in a 
        /// DynamicManyToManyGrid.
        /// </summary>
        protected virtual IFilter? GetFilter()
        {
            var thefilter = LookupFactory.DefineChildFilter(typeof(TThis), OtherType(), [Item]);
            // Entities already linked are excluded from the pick list; the child filter from the
            // lookup is then combined with this exclusion.
            var idfilter = Filter.Create(OtherType(), "ID").NotInList(CurrentGuids());

            if (idfilter is not null)
            {
                if (thefilter is not null) idfilter.And(thefilter);
                return idfilter;
            }

            return thefilter;
        }

        /// <summary>
        /// Performs the adding row action.
        /// </summary>
        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            if (MultiSelect)
            {
                var filter = GetFilter();

                var editor = typeof(MultiSelectDialog<>).MakeGenericType(OtherType());
                var columns = LookupFactory.DefineLookupColumns(typeof(TManyToMany), OtherType(), otherproperty.Name);
                // Grid columns under the other link are added to the dialog with the link prefix
                // removed, so for a link named Equipment, "Equipment.Code" becomes "Code".
                columns.Add(
                        from c in DataColumns() 
                        let prefix = otherproperty.Name + "." 
                        where c.Property.StartsWith(prefix) 
                        select c.Property.Substring(prefix.Length, c.Property.Length - prefix.Length));
                
                if (Activator.CreateInstance(editor, filter, columns, true) is IMultiSelectDialog dialog &&
                    dialog.ShowDialog())
                {
                    // A second check is made after the dialog closes, so a selection that is
                    // already linked never produces a duplicate row.
                    var existing = CurrentGuids();

                    foreach (var item in dialog.Data().ToObjects(OtherType()).Cast<Entity>())
                    {
                        if (!existing.Contains(item.ID))
                        {
                            // CreateItem already fills the parent link; only the other side is set
                            // here. Each new row is added to WorkingList in memory and persisted
                            // later by BeforeSave and AfterSave.
                            var newitem = CreateItem();
                            var link = GetOtherLink(newitem);
                            link.ID = item.ID;
                            link.Synchronise(item);

                            SaveItem(newitem);
                        }
                    }

                    // The refresh happens once, after all selections are added, rather than once
                    // per row.
                    Refresh(false, true);
                }
            }
            else
                base.DoAdd(false);
        }

        /// <summary>
        /// Creates a new item with the TManyToMany.TThis entity automatically populated
        /// with the TThis Item
        /// </summary>
        public override TManyToMany CreateItem()
        {
            var result = new TManyToMany();
            // Item can still be null before Load has been called; in that case the row is created
            // without a parent link.
            if (Item is not null)
            {
                var cnn = GetThisLink(result);
                cnn.ID = Item.ID;
                cnn.Synchronise(Item);
            }
                
            return result;
        }

        /// <summary>
        /// Returns the item in the current WorkingList with a matching row, or the
        /// supplied row
        /// </summary>
        public override TManyToMany LoadItem(CoreRow row)
        {
            // Rows map back by index into WorkingList, so the list order must match the last table
            // produced by Reload.
            return WorkingList[_recordmap[row].Index];
        }

        /// <summary>
        /// Adds the item to the working list
        /// </summary>
        public override void SaveItem(TManyToMany item)
        {
            // Adding is by reference and idempotent, so saving an existing row after editing it
            // does not duplicate it.
            if (!WorkingList.Contains(item))
                WorkingList.Add(item);
        }

        /// <summary>
        /// Deletes the rows from the working list
        /// </summary>
        public override void DeleteItems(params CoreRow[] rows)
        {
            foreach (var item in rows.Select(LoadItem).ToList())
            {
                // Rows are matched by their position in WorkingList, resolved for all rows before
                // any removal, so new rows sharing Guid.Empty are told apart.
                if (item is not null)
                    WorkingList.Remove(item);
            }
        }

        /// <summary>
        /// Cancels the changes to the working list.
        /// </summary>
        public void Cancel()
        {
            // Edits to existing rows are rolled back on the same instances before the list is
            // rebuilt, so rows added since the last save are dropped and removed rows reappear.
            foreach (var item in MasterList)
                item.CancelChanges();
            WorkingList = MasterList.ToList();
            Refresh(false, true);
        }

        /// <summary>
        /// Resets the MasterList and WorkingList to the given data,
        /// ensuring sensible defaults for null and invalid values. Then
        /// refreshes the grid
        /// </summary>
        private void RefreshData(CoreTable? data)
        {
            RefreshData(data?.ToArray<TManyToMany>());
        }

        private void RefreshData(IEnumerable<TManyToMany>? items)
        {
            // MasterList and WorkingList start with the same instances, which is what the
            // reference comparisons in BeforeSave rely on.
            MasterList = items.AsArray();
            WorkingList = MasterList.ToList();
            Refresh(true, true);
            Ready = true;
        }

        protected override void Reload(Filters<TManyToMany> criteria, Columns<TManyToMany> columns, ref SortOrder<TManyToMany>? sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            var table = new CoreTable();
            table.LoadColumns(typeof(TManyToMany));
            this.EnsureColumns(columns);
            if (sort is not null)
            {
                // Sorting reorders WorkingList itself instead of a copy, which keeps LoadItem's
                // row indexes aligned with the table built below.
                var lambda = sort.Expression.ToLambda<TManyToMany>();
                var ordered = sort.Direction == SortDirection.Ascending
                    ? WorkingList.AsQueryable().OrderBy(lambda)
                    : WorkingList.AsQueryable().OrderByDescending(lambda);
                foreach (var then in sort.Thens)
                {
                    var thenlambda = then.Expression.ToLambda<TManyToMany>();
                    ordered = then.Direction == SortDirection.Ascending
                        ? ordered.ThenBy(thenlambda)
                        : ordered.ThenByDescending(thenlambda);
                }
                WorkingList = ordered.ToList();
            }
                
            // All rows come from memory; the criteria passed in do not filter them here.
            table.LoadRows(WorkingList);
            action(table, null);
        }

        /// <summary>
        /// Before opening the editor for the given column, checks to see
        /// if the column is a "parent link" (i.e. if the property is declared
        /// for TThis). If it does, then this strips out the editor
        /// for the property, since we know it will be set already.
        /// </summary>
        protected override BaseEditor GetEditor(object item, DynamicGridColumn column)
        {
            // Columns whose declaring type is a link to TThis get a NullEditor, because the parent
            // link is already set by CreateItem and must not change.
            var type = CoreUtils.GetProperty(typeof(TManyToMany), column.ColumnName).DeclaringType;
            
            if (type.GetInterfaces().Contains(typeof(IEntityLink)) && type.ContainsInheritedGenericType(typeof(TThis)))
                return new NullEditor();
            
            return base.GetEditor(item, column);
        }
        
        /// <summary>
        /// Loads the editor buttons - adds an "Audit Trail" button that displays
        /// the audit trail for the selected item.
        /// </summary>
        public override void LoadEditorButtons(TManyToMany item, DynamicEditorButtons buttons)
        {
            base.LoadEditorButtons(item, buttons);
            buttons.Add<TManyToMany>("Audit Trail", Lucide.list_tree, item, AuditTrailClick);
        }
        
        /// <summary>
        /// The audit trail click action - shows the audit trail window
        /// for the given item.
        /// </summary>
        private void AuditTrailClick(object sender, object? item)
        {
            if (item is not TManyToMany entity) return;
            var window = new AuditWindow(entity.ID);
            window.ShowDialog();
        }

        /// <summary>
        /// Checks to see whether the editor tabs should be displayed - these are suppressed
        /// for newly added rows (i.e. where the ID is Guid.Empty)
        /// </summary>
        public override DynamicEditorPages LoadEditorPages(TManyToMany item)
        {
            var pages = new DynamicEditorPages();
            
            // Sub-pages need a saved row ID to load their own children, so new rows get none.
            if (item.ID != Guid.Empty)
                return base.LoadEditorPages(item);

            return pages;
        }
        
        /// <summary>
        /// When duplicating rows, make a clone of the selected rows with their IDs set
        /// to Guid.Empty, so that they're treated as new rows.
        /// </summary>
        protected override bool BeforeCopy(IList<TManyToMany> items)
        {
            if (!base.BeforeCopy(items)) return false;
            for (int i = 0; i < items.Count; i++)
            {
                // Copies are cloned with an empty ID, so saving them creates new records instead
                // of overwriting the source rows.
                var item = items[i].Clone();
                item.ID = Guid.Empty;
                items[i] = item;
            }
            return true;
        }

        protected override void BeforeLoad(IDynamicEditorForm form, TManyToMany[] items)
        {
            // The editor stays read-only when either the form or this grid is read-only, or when
            // the user lacks edit rights.
            form.ReadOnly = form.ReadOnly || ReadOnly || !Security.CanEdit<TManyToMany>();
            base.BeforeLoad(form, items);
        }
        
        
        protected override BaseDynamicGridEditModel? GetEditModel(TManyToMany[] items)
        {
            // Without a parent edit model there is nothing to nest the row editor's changes in, so
            // the default edit behaviour is used.
            if (EditorGrid?.Model is not { } editModel)
                return null;
            return new ChildDynamicGridEditModel(editModel);
        }
    }
}
