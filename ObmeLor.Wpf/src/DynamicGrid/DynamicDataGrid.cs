/*
 * Binds the generic dynamic grid to a persisted entity type: rows come from Client queries, and
 * records are saved, deleted, merged, duplicated, imported and exported on the server. The
 * constructor builds master and hidden columns from the database schema and fixes FilterColumns,
 * the key columns used wherever a grid row must be matched back to its stored record: row filters
 * for loading, stub entities for deleting, and reselection after a refresh. Reload and
 * OptionsChanged read the filter component that Init creates. Reload hands query results to the
 * base grid's callback, either in one call or page by page on a background task. Refresh stores
 * the current selection so OnAfterRefresh can restore it once the new data arrives.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Reflection;

using Syncfusion.Windows.Tools.Controls;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.Grid.Helpers;
using Syncfusion.UI.Xaml.Grid.RowDragDrop;

using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;
using System.Threading;
using System.Threading.Channels;

using ObmeLor.WPF;
using ObmeLor.Wpf;

using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using Syncfusion.SfSkinManager;
using Syncfusion.Windows.Tools.Controls.Notifications;
using Syncfusion.Data.Extensions;

namespace ObmeLor.DynamicGrid
{
    [SuppressMessage("ReSharper", "ForCanBeConvertedToForeach")]
    [SuppressMessage("ReSharper", "LoopCanBeConvertedToQuery")]
    [SuppressMessage("ReSharper", "SuggestVarOrType_Elsewhere")]
    [SuppressMessage("ReSharper", "SuggestVarOrType_SimpleTypes")]
    public class DynamicDataGrid<TEntity> : DynamicGrid<TEntity>, IDynamicDataGrid, IBaseDynamicGrid where TEntity : Entity, IRemotable, IPersistent, new()

    {

        public Type DataType
        {
            get { return typeof(TEntity); }
        }

        /// <summary>
        /// Maximum number of rows whose key filters are OR-ed into a single query in LoadItems.
        /// </summary>
        private readonly int ChunkSize;

        private Button MergeBtn;

        public DynamicGridFilterButtonComponent<TEntity> FilterComponent;

        protected DynamicGridCustomColumnsComponent<TEntity> ColumnsComponent;

        /// <summary>
        /// Key columns that identify a row's stored record; set once by SetupFilterColumns and read
        /// by row filters, deletion stubs and reselection.
        /// </summary>
        private Column<TEntity>[] FilterColumns;

        public DynamicDataGrid()
        {
            ChunkSize = 500;
            
            // Schema properties already present as master columns are skipped, so each column name
            // is added at most once.
            HashSet<string> existing = MasterColumns.Select(x => x.ColumnName).ToHashSet();

            foreach (var property in DatabaseSchema.Properties(typeof(TEntity)))
            {
                if (!existing.Contains(property.Name))
                {
                    MasterColumns.Add(new DynamicGridColumn(property));
                }
            }

            foreach (var column in LookupFactory.DefineColumns<TEntity>())
            {
                HiddenColumns.Add(column);

            }

            // TEntity is not constrained to IProblems, so the problem fields are reached by
            // casting and the generic action column is built by reflection for the concrete type.
            if (typeof(TEntity).GetInterfaces().Contains(typeof(IProblems)))
            {
                HiddenColumns.Add(x => (x as IProblems)!.Problem.Notes);
                HiddenColumns.Add(x => (x as IProblems)!.Problem.Resolved);
                DynamicActionColumn problems = Activator.CreateInstance(typeof(DynamicProblemsColumn<>).MakeGenericType(typeof(TEntity)), this) as DynamicActionColumn;
                ActionColumns.Add(problems);
            }

            // Runs last so the key columns it adds as hidden columns join the hidden columns
            // defined above.
            SetupFilterColumns();
        }

        #region Init
        
        protected override void Init()
        {
            base.Init();

            // Both filter configurations are keyed by the tag current at Init; a later change to
            // ColumnsTag does not re-key them.
            FilterComponent = new DynamicGridFilterButtonComponent<TEntity>(this,
                new GlobalConfiguration<CoreFilterDefinitions>(GetTag()),
                new UserConfiguration<CoreFilterDefinitions>(GetTag()));
            // A filter change reloads data but keeps the current column layout.
            FilterComponent.OnFilterRefresh += () => Refresh(false, true);

            ColumnsComponent = new DynamicGridCustomColumnsComponent<TEntity>(this, GetTag());

            // Starts with no fixed visibility; OptionsChanged hides it and SelectItems shows it
            // only for a valid merge selection.
            MergeBtn = AddButton("Merge", Lucide.merge, MergeClick, DynamicGridButtonPosition.Left);
        }

        #endregion

        /// <summary>
        /// Each grid capability is granted only when the user's security permits it for TEntity;
        /// import and export also need the entity to implement IImportable or IExportable.
        /// </summary>
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.ViewRows = true;
            if (Security.CanEdit<TEntity>())
            {
                options.AddRows = true;
                options.EditRows = true;
            }
            if (Security.CanDelete<TEntity>()) options.DeleteRows = true;
            if (Security.CanImport<TEntity>())
            {
                if (CoreUtils.HasInterface<IImportable>(typeof(TEntity))) options.ImportData = true;
            }
            if (Security.CanExport<TEntity>())
            {
                if (CoreUtils.HasInterface<IExportable>(typeof(TEntity))) options.ExportData = true;
            }

            if (Security.CanMerge<TEntity>())
            {
                // Merging works on several selected rows, so merge permission is what turns on
                // multi-selection.
                options.MultiSelect = true;
            }
        }

        [MemberNotNull(nameof(FilterColumns))]
        private void SetupFilterColumns()
        {
            // An AutoEntity with a generator is keyed by the generator's ID columns, an AutoEntity
            // without one gets no key columns, and any other entity is keyed by ID alone.
            var attr = typeof(TEntity).GetCustomAttribute<AutoEntity>();
            if (attr != null)
            {
                if (attr.Generator != null)
                {
                    FilterColumns = attr.Generator.IDColumns.Select(x => new Column<TEntity>(x.Property)).ToArray();
                }
                else
                {
                    FilterColumns = Array.Empty<Column<TEntity>>();
                }
            }
            else
            {
                FilterColumns = new Column<TEntity>[]
                {
                    new Column<TEntity>(x => x.ID)
                };
            }
            foreach (var column in FilterColumns)
            {
                // Key columns are added as hidden columns so they are loaded even when the user
                // has not chosen to show them.
                AddHiddenColumn(column.Property);
            }
        }

        protected override void BeforeLoad(IDynamicEditorForm form, TEntity[] items)
        {
            // Editing can only be tightened here: a form already read-only stays so, and users
            // without edit permission always get a read-only form.
            form.ReadOnly = form.ReadOnly || !Security.CanEdit<TEntity>();
            base.BeforeLoad(form, items);
        }
        
        #region Column Selectors

        public string ColumnsTag
        {
            get => _columnsTag;
            set
            {
                _columnsTag = value;
                // Only the columns component is re-tagged; GetTag then yields a name such as
                // "Job.Open" for a Job grid with ColumnsTag "Open".
                ColumnsComponent.Tag = GetTag();
            }
        }
        
        #endregion
        
        #region Filters
        
        protected override void OptionsChanged()
        {
            base.OptionsChanged();
            // The merge button is hidden after any options change until SelectItems decides it
            // applies again.
            if (MergeBtn != null) MergeBtn.Visibility = Visibility.Collapsed;
            // The saved filter list appears only when row filtering is on and database filters are
            // not hidden.
            FilterComponent.ShowFilterList = Options.FilterRows && !Options.HideDatabaseFilters;
        }

        #endregion

        protected override void SelectItems(CoreRow[] rows)
        {
            base.SelectItems(rows);
            
            // Shown only for multi-select grids of IMergeable entities that the user may merge,
            // and only when two or more rows are selected.
            MergeBtn.Visibility =
                Options.MultiSelect && 
                typeof(TEntity).IsAssignableTo(typeof(IMergeable)) 
                && Security.CanMerge<TEntity>()
                && rows != null && rows.Length > 1
                    ? Visibility.Visible
                    : Visibility.Collapsed;
        }

        /// <summary>
        /// The sort order is passed by reference so a handler can replace it before the query runs.
        /// </summary>
        public delegate void OnReloadEventHandler(object sender, Filters<TEntity> criteria, Columns<TEntity> columns, ref SortOrder<TEntity> sortby);

        public event OnReloadEventHandler OnReload;

        protected override string FormatRecordCount(int count)
        {
            // While background paging is still fetching pages, the count is marked as incomplete.
            if (IsPaging)
                return base.FormatRecordCount(count) + " (loading..)";
            else
                return base.FormatRecordCount(count);
        }

        protected override void Reload(Filters<TEntity> criteria, Columns<TEntity> columns, ref SortOrder<TEntity> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            // The filter button's filter is added first, so OnReload handlers see it and can add
            // criteria on top of it.
            criteria.Add(FilterComponent.GetFilter());

            OnReload?.Invoke(this, criteria, columns, ref sort);

            if (Options.PageSize > 0)
            {
                // A ref parameter cannot be used inside a lambda, so the sort is copied before the
                // task captures it.
                var inSort = sort;
                Task.Run(() =>
                {
                    var inRange = CoreRange.Database(Options.PageSize);
                    var inCriteria = criteria.Combine();
                    // Set before the first page so FormatRecordCount reports loading while pages
                    // arrive.
                    IsPaging = true;


                    // With PageSize 100 and 250 matching rows, pages of 100, 100 and 50 rows are
                    // delivered; the 50-row page clears IsPaging and ends the loop.
                    while (!token.IsCancellationRequested)
                    {
                        try
                        {
                            var result = Client.Query<TEntity>(inCriteria, columns, inSort, inRange);
                            // The offset tells the callback where this page's rows belong in the
                            // full result.
                            result.Offset = inRange.Offset;
                            IsPaging = result.Rows.Count == inRange.Limit;
                            // Checked after the query as well as in the loop test, so a page that
                            // arrives after cancellation is dropped instead of delivered.
                            if (token.IsCancellationRequested)
                                break;
                            action.Invoke(result, null);
                            if (!IsPaging)
                                break;

                            // Pauses briefly between pages, then advances the range with Next
                            // before the following query.
                            Thread.Sleep(100);
                            inRange.Next();
                        }
                        catch (Exception e)
                        {
                            // A failure is passed to the callback with a null table, and no
                            // further pages are requested.
                            action(null, e);
                            break;
                        }
                    }
                }, token);
            }
            else
            {
                // Without paging, a single query delivers the whole result to the callback.
                Client.Query<TEntity>(criteria.Combine(), columns, sort, action);
            }
        }

        #region Populate Grid
        
        /// <summary>
        /// Selection taken in Refresh and consumed by the next OnAfterRefresh, which clears it so
        /// it is restored only once.
        /// </summary>
        private CoreRow[]? SelectedBeforeRefresh = null;

        protected override void OnAfterRefresh()
        {
            base.OnAfterRefresh();
            if (SelectedBeforeRefresh is not null)
            {
                // Only the key column values are kept, because the row objects are replaced when
                // the data reloads.
                var selectedValues = SelectedBeforeRefresh.Select(x =>
                    FilterColumns.Select(c => x[c.Property]).ToList()).ToList();
                SelectedBeforeRefresh = null;
                // A new row is selected when every key value matches a saved row, e.g. with key
                // columns [ID] the rows whose ID equals a previously selected ID; a null saved
                // value never matches.
                var selected = Data.Rows.Where(r => selectedValues.Any(  v => 
                    {
                        for (int i = 0; i < v.Count; ++i)
                        {
                            if (v[i]?.Equals(r[FilterColumns[i].Property]) != true) return false;
                        }
                        return true;
                    }))
                    .ToArray();
                SelectedRows = selected;
                SelectItems(selected);
            }
        }

        public override void Refresh(bool reloadcolumns = true, bool reloaddata = true)
        {
            // Saved before the base refresh so OnAfterRefresh can reselect the same records in the
            // reloaded data.
            SelectedBeforeRefresh = SelectedRows;
            base.Refresh(reloadcolumns, reloaddata);
        }
        #endregion

        #region Data Handling Routines

        IColumns IDynamicDataGrid.LoadEditorColumns()
        {
            return LoadEditorColumns();
        }

        public Columns<TEntity> LoadEditorColumns()
        {
            // Builds the editor's column set from the grid's current data columns.
            return DynamicGridUtils.LoadEditorColumns<TEntity>(DataColumns());
        }

        /// <summary>
        /// Combines an equality test on every key column, using the row's stored values, into one
        /// filter.
        /// </summary>
        [return: NotNullIfNotNull(nameof(row))]
        Filter<TEntity>? GetRowFilter(CoreRow? row)
        {
            Filters<TEntity> filter = new Filters<TEntity>();
            foreach (var column in FilterColumns)
            {
                filter.Add(new Filter<TEntity>(column.Property).IsEqualTo(row[column.Property]));
            }
            return filter.Combine();
        }

        /// <summary>
        /// Each chunk's row filters are OR-ed into one query, so 1200 rows make three queries of
        /// 500, 500 and 200 rows; an empty list makes no query and returns an empty array.
        /// </summary>
        public override TEntity[] LoadItems(IList<CoreRow> rows)
        {
            Filter<TEntity>? filter = null;
            List<TEntity> results = new List<TEntity>(rows.Count);
            for (int i = 0; i < rows.Count; i += ChunkSize)
            {
                // Reset per chunk so each query matches only that chunk's rows.
                filter = null;
                foreach (CoreRow row in rows.Skip(i).Take(ChunkSize))
                {
                    Filter<TEntity>? rowfilter = GetRowFilter(row);
                    if (rowfilter is not null)
                    {
                        if (filter == null)
                            filter = rowfilter;
                        else
                            filter = filter.Or(rowfilter);
                    }
                }
                Columns<TEntity> columns = LoadEditorColumns();
                CoreTable table = Client.Query<TEntity>(filter, columns, null, (CoreRange?)null);
                results.AddRange(table.ToObjects<TEntity>());
            }
            return results.ToArray();
        }

        public override TEntity LoadItem(CoreRow row)
        {
            // The ID is read only to name the missing record in the exception below.
            Guid id = row.Get<TEntity, Guid>(x => x.ID, true);
            TEntity? item = Client.Query<TEntity>(GetRowFilter(row), LoadEditorColumns(), null, (CoreRange?)null).ToObjects<TEntity>().FirstOrDefault();
            return item ?? throw new Exception($"No {typeof(TEntity).Name} with ID {id}");
        }

        public override void SaveItem(TEntity item)
        {
            Client.Save(item, "Edited by User");
        }

        public override void SaveItems(IEnumerable<TEntity> items)
        {
            Client.Save(items, "Edited by User");
        }

        public override void DeleteItems(params CoreRow[] rows)
        {
            List<TEntity> records = new List<TEntity>();
            foreach (var row in rows)
            {
                // Only the key columns are set on each stub, as those are what identify the
                // records to delete.
                TEntity record = new TEntity();
                foreach (var column in FilterColumns)
                {
                    record.SetPropertyValue(column.Property, row[column.Property]);
                }
                records.Add(record);
            }
            Client.Delete(records, "Deleted on User Request");
            // Deleting goes straight to the server, so the grid is told its data has changed.
            DoChanged();
        }

        /// <summary>
        /// Standard properties are read through the property path and custom properties from
        /// UserProperties; columns that match neither keep their existing row value.
        /// </summary>
        protected override void ObjectToRow(TEntity obj, CoreRow row)
        {
            foreach (CoreColumn column in Data.Columns)
            {
                var property = DatabaseSchema.Property(obj.GetType(), column.ColumnName);
                if (property is StandardProperty)
                {
                    row.Set(column.ColumnName, obj.GetPropertyValue(property.Name));
                }
                else if (property is CustomProperty)
                {
                    row.Set(column.ColumnName, obj.UserProperties[column.ColumnName]);
                }
            }
        }

        /// <summary>
        /// Re-reads the row's record using the grid's data columns; if the record no longer exists
        /// the row is left unchanged.
        /// </summary>
        public void UpdateRow(CoreRow row, bool invalidate = true)
        {
            TEntity? existing = Client.Query<TEntity>(GetRowFilter(row), DataColumns(), null, (CoreRange?)null).ToObjects<TEntity>().FirstOrDefault();
            if (existing is not null)
            {
                UpdateRow(row, existing, invalidate);
            }
        }

        #endregion
        
        #region Editor
        
        public override void LoadEditorButtons(TEntity item, DynamicEditorButtons buttons)
        {
            base.LoadEditorButtons(item, buttons);

            if (!CoreUtils.HasAttribute<AutoEntity>(typeof(TEntity)) && typeof(TEntity) != typeof(AuditTrail))
            {
                buttons.Add("Audit Trail", Lucide.list_tree, item, AuditTrailClick);
            }
            
            
        }

        private void AuditTrailClick(object sender, TEntity entity)
        {
            AuditWindow window = new AuditWindow(entity.ID);
            window.ShowDialog();
        }
        
        #endregion

        #region Saving/Loading Column Settings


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
        
        private string? _columnsTag = null;

        /// <summary>
        /// The type name is the base tag, extended with ColumnsTag when it is not blank, e.g. "Job"
        /// becomes "Job.Open".
        /// </summary>
        public string GetTag()
        {
            string tag = typeof(TEntity).Name;

            if (!string.IsNullOrWhiteSpace(ColumnsTag))
            {
                tag = $"{tag}.{ColumnsTag}";
            }

            return tag;
        }
        
        #endregion
        
        #region Saving/Loading Grid Settings

        protected override DynamicGridSettings LoadSettings()
        {
            var tag = GetTag();
            // The load runs on a pool thread while the caller blocks on Wait; a failure surfaces
            // from Wait as an AggregateException.
            Task<DynamicGridSettings> result = Task.Run(() => {
                return new UserConfiguration<DynamicGridSettings>(tag).Load(true);
            });
            result.Wait();
            return result.Result;
        }

        protected override void SaveSettings(DynamicGridSettings settings)
        {
            // Settings are stored under the same tag that LoadSettings reads.
            new UserConfiguration<DynamicGridSettings>(GetTag()).Save(settings);
        }

        #endregion

        protected override BaseDynamicGridEditModel GetEditModel(TEntity[] items)
        {
            // The edit model works on the items as plain Entity instances.
            return new RootDynamicGridEditModel(this, typeof(TEntity), items.ToList<Entity>());
        }

        #region BetterSearch Routines

        protected override BaseEditor? GetEditor(object item, DynamicGridColumn column)
        {
            // A schema property's own editor takes precedence; the base grid decides for names not
            // found in the schema.
            var prop = DatabaseSchema.Properties(typeof(TEntity)).FirstOrDefault(x => x.Name == column.ColumnName);
            if (prop is not null)
                return prop.Editor;
            return base.GetEditor(item, column);
        }

        protected override object? GetEditorValue(object item, string name)
        {
            // Custom properties live in the UserProperties dictionary rather than on a CLR
            // property, so they are read from there; a missing key gives null.
            if (item is TEntity ts)
            {
                IProperty? property = DatabaseSchema.Properties(typeof(TEntity)).FirstOrDefault(x => x.Name == name);
                if (property is CustomProperty)
                {
                    if (ts.UserProperties.ContainsKey(name))
                        return ts.UserProperties[name];
                    return null;
                }
            }
            return base.GetEditorValue(item, name);
        }

        protected override void SetEditorValue(object item, string name, object? value)
        {
            // Custom property values are written into UserProperties; every other name, and items
            // that are not TEntity, go to the base implementation.
            IProperty? property = DatabaseSchema.Properties(typeof(TEntity)).FirstOrDefault(x => x.Name == name);
            if (property is CustomProperty)
            {
                if (item is TEntity ts)
                {
                    ts.UserProperties[name] = value;
                    return;
                }
            }
            base.SetEditorValue(item, name, value);
        }

        #endregion

        #region Duplicate
        
        /// <summary>
        /// Duplicate a row.
        /// </summary>
        /// <param name="childtypes">Entity types of children to be duplicated too.</param>
        protected bool Duplicate(CoreRow row, Expression<Func<TEntity, string>> codefield, params Type[] childtypes)
        {
            // The parent record, the existing codes that begin with this code, and each child
            // table are loaded in parallel, then joined at WaitAll.
            Guid id = row.Get<TEntity, Guid>(x => x.ID, true);
            var code = row.Get<TEntity, string>(codefield, true);
            
            // Collects all the loads so WaitAll can join them; an exception from any load surfaces
            // from WaitAll.
            List<Task> tasks = new();

            var parent = Task.Run(() =>
            {
                var filter = Filter<TEntity>.Where(x => x.ID).IsEqualTo(id);
                TEntity? item = new Client<TEntity>().Load(filter, null, null).FirstOrDefault();
                if (item is null)
                    throw new Exception("Entity does not exist!");
                return item;
            });
            tasks.Add(parent);

            // Stays null when the code is blank, which also skips renaming the copy.
            Task<List<string>>? codes = null;
            if (!string.IsNullOrWhiteSpace(code))
            {
                codes = Task.Run(() =>
                {
                    Columns<TEntity> columns = Columns.None<TEntity>().Add(codefield);
                    Filter<TEntity> filter = Filter<TEntity>.Where(codefield).BeginsWith(code);
                    return new Client<TEntity>().Query(filter, columns, null, null).Rows.Select(x => x.Get<TEntity, string>(codefield, true)).ToList();
                });
                tasks.Add(codes);
            }

            
            Dictionary<Type, CoreTable> children = new Dictionary<Type, CoreTable>();
            foreach (Type childtype in childtypes)
            {
                var task = Task.Run(() =>
                {
                    // The child's link to the parent is its first property whose type is an
                    // IEntityLink whose first inherited generic argument is TEntity.
                    var parentProperty =
                        childtype.GetProperties()
                            .FirstOrDefault(x => x.PropertyType.GetInterfaces().Contains(typeof(IEntityLink)) &&
                                                 x.PropertyType.GetInheritedGenericTypeArguments().FirstOrDefault() ==
                                                 typeof(TEntity));
                    if (parentProperty is not null)
                    {
                        IFilter filter = Filter.Create(childtype);
                        filter.Property = parentProperty.Name + ".ID";
                        filter.Operator = Operator.Equals;
                        filter.Value = id;
                        ISortOrder sort = LookupFactory.DefineSort(childtype);
                        CoreTable table = ClientFactory.CreateClient(childtype).Query(filter, null, sort, null);
                        foreach (var row in table.Rows)
                        {
                            // Clearing the row ID and the parent link makes each child row a new
                            // record, not attached to the original parent.
                            row["ID"] = Guid.Empty;
                            row[parentProperty.Name + ".ID"] = Guid.Empty;
                        }

                        // The child loads run concurrently, so writes to the shared dictionary are
                        // locked.
                        lock (children)
                            children[childtype] = table;
                    }
                    else
                    {
                        Logger.Send(LogType.Error, "",
                            $"DynamicDataGrid<{typeof(TEntity)}>.Duplicate(): No parent property found for child type {childtype}");
                    }
                });
                tasks.Add(task);
            }
            
            Task.WaitAll(tasks.ToArray());
            
            TEntity item = parent.Result;
            // An empty ID makes the copy save as a new record.
            item.ID = Guid.Empty;
            if (codes is not null)
            {
                List<string> otherCodes = codes.Result;
                int index = 1;
                // Picks the first free suffix: for code "ABC" with "ABC (1)" and "ABC (2)" already
                // present, the copy becomes "ABC (3)".
                while (otherCodes.Contains($"{code} ({index})"))
                    index += 1;
                
                var propname = codefield.GetFullPropertyName(".");
                item.SetPropertyValue(propname, $"{code} ({index})");
            }

            // Child tables are offered to the editor by type; types with no loaded table get null.
            var dialog = new DynamicDataGrid<TEntity>().EditItems(new[] { item },
                t => children.TryGetValue(t, out var table) ? table : null, true);

            return dialog;
        }

        #endregion
        
        #region Merging
        
        private bool MergeClick(Button arg1, CoreRow[]? rows)
        {
            // Merging needs at least two rows; otherwise nothing happens and false is returned.
            if (rows == null || rows.Length <= 1)
                return false;

            return DoMerge(rows);
        }
        
        protected virtual bool DoMerge(CoreRow[] rows)
        {
            // The last selected row is the record that survives: selecting A, B and C merges A and
            // B into C.
            CoreRow comparison = rows.Last();
            Guid targetid = comparison.Get<TEntity, Guid>(x => x.ID, true);
            string mergedName = rows.Last().ToObject<TEntity>().ToString();

            // The target ID is excluded so the surviving record is never repointed or deleted.
            var otherids = rows.Select(x => x.Get<TEntity, Guid>(r => r.ID, true)).Where(x => x != targetid).ToArray();
            string[] othernames =
                rows.Where(r => otherids.Contains(r.Get<Guid>("ID", true))).Select(x => x.ToObject<TEntity>().ToString())
                    .ToArray();

            // Nothing changes unless the user confirms; a refusal returns false.
            if (!MessageWindow.ShowYesNo($"This will merge the following items:\n\n" +
                                         $"- {string.Join("\n- ", othernames)}\n\n" +
                                         $" into:\n\n" +
                                         $"- {mergedName}\n\n" +
                                         $"After this, the items will be permanently removed.\n" +
                                         $"Are you sure you wish to do this?",
                    "Merge Items Warning"))
                return false;


            using (new WaitCursor())
            {

                #region Update Foreign References
                
                Type[] types = CoreUtils.Entities
                    .Where(x =>
                        !x.IsGenericType &&
                        x.IsSubclassOf(typeof(Entity)) &&
                        !x.Equals(typeof(AuditTrail)) &&
                        !x.Equals(typeof(TEntity)) &&
                        x.GetCustomAttribute<AutoEntity>() == null &&
                        x.HasInterface<IRemotable>() &&
                        x.HasInterface<IPersistent>()
                    ).ToArray();
                
                foreach (var type in types)
                {
                    CoreUtils.PropertyList(type, x => x.PropertyType.GetInterfaces().Contains(typeof(IEntityLink)) && x.PropertyType.GetInheritedGenericTypeArguments().Contains(typeof(TEntity)));
                    foreach (var property in DatabaseSchema.LocalProperties(type))
                    {
                        // A property with a parent whose type is an IEntityLink to TEntity is a
                        // field inside a link to TEntity; each record whose value is one of the
                        // merged IDs is pointed at the target.
                        if (property.Parent is not null)
                        {
                            var parentIsTypeMatched = CoreUtils.GetInterfaceDefinition(property.Parent.PropertyType, typeof(IEntityLink<>));
                            if (parentIsTypeMatched is not null && parentIsTypeMatched.GenericTypeArguments[0] == typeof(TEntity))
                            {
                                var filter = Filter.Create(type, property.Name).InList(otherids);
                                // Only the ID and the link field are loaded, since that field is
                                // the only thing being changed.
                                var columns = Columns.None(type).Add("ID").Add(property.Name);
                                var rs = ClientFactory.CreateClient(type).Query(filter, columns, null, null).Rows
                                            .Select(r => r.ToObject(type)).ToArray();
                                if (rs.Length > 0)
                                {
                                    foreach(BaseObject s in rs)
                                    {
                                        property.Setter()(s, targetid);
                                    }
                                    ClientFactory.CreateClient(type).Save(rs, $"Merged {typeof(TEntity).Name} Records");
                                }
                            }
                        }
                    }
                }
                
                #endregion
                
                #region Update AuditTrails
                
                // Audit trails of the merged records are moved to the target so their history
                // stays reachable.
                var trails = new Client<AuditTrail>().Query(
                    Filter<AuditTrail>.Where(x => x.EntityID).InList(otherids),
                    Columns.None<AuditTrail>().Add(x => x.ID).Add(x => x.EntityID),
                    null,
                    null).ToArray<AuditTrail>();
                foreach (var trail in trails)
                {
                    trail.EntityID = targetid;
                }
                if (trails.Length > 0)
                    new Client<AuditTrail>().Save(trails, "");
                
                #endregion

                #region Delete 
                
                // The merged records are deleted last, after every reference to them has been
                // moved to the target.
                var others = new List<object>();
                foreach(var id in otherids)
                {
                    var item = new TEntity();
                    item.SetPropertyValue("ID", id);

                    others.Add(item);
                }
                // The delete note uses the last dotted segment of the entity name.
                ClientFactory.CreateClient(typeof(TEntity)).Delete(others, $"Merged {CoreUtils.EntityName(typeof(TEntity)).Split('.').Last()} Records");
                
                #endregion

                return true;
            }
        
        }
        
        #endregion

        protected override IEnumerable<TEntity>? LoadDuplicatorItems(CoreRow[] rows)
        {
            return rows.ToObjects<TEntity>();
        }

        /// <summary>
        /// The base check runs first; each item is then replaced in the list by a clone with an
        /// empty ID, so the copies save as new records.
        /// </summary>
        protected override bool BeforeCopy(IList<TEntity> items)
        {
            if (!base.BeforeCopy(items)) return false;
            for (int i = 0; i < items.Count; ++i)
            {
                var clone = items[i].Clone<TEntity>();
                clone.ID = Guid.Empty;
                items[i] = clone;
            }
            return true;
        }
        
        /// <summary>
        /// Builds one query per requested table, keyed by type name, and runs them together with
        /// QueryMultiple.
        /// </summary>
        protected override IEnumerable<Tuple<Type, CoreTable>> LoadExportTables(Filters<TEntity> filter, IEnumerable<Tuple<Type, IColumns>> tableColumns)
        {
            Dictionary<string, IQueryDef> queries = new Dictionary<string, IQueryDef>();
            var columns = tableColumns.ToList();

            foreach (var column in columns)
            {
                var type = column.Item1;
                if (type == typeof(TEntity))
                {
                    // The main table uses the export filter directly.
                    queries[type.Name] = new QueryDef(type)
                    {
                        Filter = filter.Combine(),
                        Columns = column.Item2
                    };
                    continue;
                }
                // A related type is filtered through its many-to-many link property if one exists,
                // else through its one-to-many property; a type with neither gets no query.
                IProperty? property = null;
                var manytomany = CoreUtils.GetManyToMany(type, typeof(TEntity));
                if (manytomany != null)
                {
                    property = CoreUtils.GetManyToManyThisProperty(type, typeof(TEntity));
                }
                else
                {
                    if (CoreUtils.GetOneToMany(type, typeof(TEntity)) != null)
                    {
                        property = CoreUtils.GetOneToManyProperty(type, typeof(TEntity));
                    }
                }

                if (property is not null)
                {
                    // The subquery selects the IDs of TEntity records that match the export
                    // filter, so related rows are limited to records of exported entities.
                    SubQuery<TEntity> subquery = new SubQuery<TEntity>()
                    {
                        Filter = filter.Combine(),
                        Column = new Column<TEntity>(x => x.ID)
                    };
                    IFilter subfilter = (Activator.CreateInstance(typeof(Filter<>).MakeGenericType(type)) as IFilter)!;
                    subfilter.Property = property.Name + ".ID";
                    subfilter.InQuery(subquery);
                    queries[type.Name] = new QueryDef(type)
                    {
                        Filter = subfilter,
                        Columns = column.Item2
                    };
                }
            }

            Dictionary<string, CoreTable> results = Client.QueryMultiple(queries);
            // Tables come back in the same order as the requested columns.
            return columns.Select(x => new Tuple<Type, CoreTable>(x.Item1, results[x.Item1.Name]));
        }

        protected override CoreTable? LoadImportKeys(string[] fields)
        {
            // Loads only the requested key fields for every record, with no filter.
            return Client.Query<TEntity>(null, Columns.None<TEntity>().Add(fields), null, (CoreRange?)null);
        }

        /// <summary>
        /// The interface members forward to the control's own Margin and FontSize.
        /// </summary>
        Thickness IBaseDynamicGrid.Margin { get => Margin; set => Margin = value; }

        double IBaseDynamicGrid.FontSize { get => FontSize; set => FontSize = value; }

    }
}
