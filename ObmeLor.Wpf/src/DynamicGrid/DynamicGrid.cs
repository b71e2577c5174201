using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.WPF;

namespace ObmeLor.DynamicGrid
{
    /// <summary>
    /// The grid bound to a type T: it turns rows into items and back, opens the editor form for
    /// them, and leaves loading, saving and deleting to the subclass.
    /// </summary>
    public abstract class DynamicGrid<T> : BaseDynamicGrid, IDynamicGrid<T>, IDynamicGridUIComponentParent<T>, IImportDynamicGrid, IExportDynamicGrid, IDuplicateDynamicGrid
        where T : BaseObject, new()
    {
        /// <summary>
        /// Every column the grid can show; GenerateColumns picks the default set from these. Set
        /// before BaseDynamicGrid's constructor runs Init and DoReconfigure.
        /// </summary>
        public DynamicGridColumns MasterColumns { get; } = new DynamicGridColumns().ExtractColumns(typeof(T));

        /// <summary>
        /// Columns loaded with the data but not shown.
        /// </summary>
        public Columns<T> HiddenColumns { get; } = Columns.None<T>();

        public event OnCreateItem? OnCreateItem;
        public event EntitySaveEvent? OnAfterSave;
        public event EntitySaveEvent? OnBeforeSave;
        public event GenerateColumnsEvent? OnGenerateColumns;
        public event SaveColumnsEvent? OnSaveColumns;
        public event GetAvailableColumnsEvent? GetAvailableColumns;
        public event OnDefineFilter? OnDefineFilter;
        public event OnCustomiseEditor<T>? OnCustomiseEditor;
        private event OnCustomiseEditor? OnCustomiseEditorUntyped;
        event OnCustomiseEditor IDynamicGrid.OnCustomiseEditor
        {
            add => OnCustomiseEditorUntyped += value;
            remove => OnCustomiseEditorUntyped -= value;
        }
        public event OnAfterEditorValueChanged? OnAfterEditorValueChangedEvent;
        public event ValidateEvent<T>? OnValidate;
        public event OnLoadEditorButtons<T>? OnLoadEditorButtons;
        public event EditorValueChangedHandler? OnEditorValueChanged;

        public void AddHiddenColumn(string column) => HiddenColumns.Add(column);

        public DynamicGridColumns ExtractColumns(IColumns columns) => DynamicGridColumns.ExtractColumns(typeof(T), columns);

        #region Columns and data

        protected override void Init() { }

        protected override void DoReconfigure(DynamicGridOptions options) { }

        /// <summary>
        /// The default columns: each master column whose editor is visible by default, then
        /// whatever OnGenerateColumns handlers change.
        /// </summary>
        public override DynamicGridColumns GenerateColumns()
        {
            var columns = new DynamicGridColumns();
            columns.AddRange(MasterColumns.Where(x => x.Editor is not null && x.Editor.Visible == Visible.Default));
            OnGenerateColumns?.Invoke(this, new GenerateColumnsEventArgs(columns));
            return columns;
        }

        protected override void SaveColumns(DynamicGridColumns columns)
        {
            OnSaveColumns?.Invoke(this, new SaveColumnsEventArgs(columns));
        }

        protected override bool SelectColumns([NotNullWhen(true)] out DynamicGridColumns? columns)
        {
            var schema = new DynamicGridObjectColumnSchema(typeof(T), MasterColumns.Select(x => x.ColumnName));
            schema.OnProcessColumns += args => GetAvailableColumns?.Invoke(args);
            var editor = new DynamicGridColumnsEditor(schema, typeof(T)) { WindowStartupLocation = WindowStartupLocation.CenterScreen };
            editor.Columns.AddRange(VisibleColumns);
            if (editor.ShowDialog() == true)
            {
                columns = editor.Columns;
                return true;
            }
            columns = null;
            return false;
        }

        /// <summary>
        /// The data columns to load: the visible columns and the hidden ones.
        /// </summary>
        public Columns<T> DataColumns()
        {
            var columns = Columns.None<T>();
            foreach (var column in VisibleColumns ?? new DynamicGridColumns())
                columns.Add(column.ColumnName);
            foreach (var column in HiddenColumns)
                columns.Add(column);
            return columns;
        }

        protected override void ReloadData(CancellationToken token, Action<CoreTable?, Exception?> action)
        {
            var criteria = new Filters<T>();
            if (OnDefineFilter?.Invoke(typeof(T)) is Filter<T> filter)
                criteria.Add(filter);
            SortOrder<T>? sort = null;
            Reload(criteria, DataColumns(), ref sort, token, action);
        }

        /// <summary>
        /// Loads the rows matching criteria, handing each table (or the error) to action.
        /// </summary>
        protected abstract void Reload(Filters<T> criteria, Columns<T> columns, ref SortOrder<T>? sort, CancellationToken token, Action<CoreTable?, Exception?> action);

        /// <summary>
        /// Items bound to ItemsSource are shown as the grid's data.
        /// </summary>
        public override void OnItemSourceChanged(object value)
        {
            if (value is not IEnumerable<T> items)
                return;
            var table = new CoreTable();
            table.LoadColumns(typeof(T));
            table.LoadRows(items);
            MasterData = table;
            Refresh(false, false);
        }

        #endregion

        #region Items

        public virtual T CreateItem()
        {
            var item = new T();
            OnCreateItem?.Invoke(this, item);
            return item;
        }

        /// <summary>
        /// Adds the items that create makes: saved at once in direct edit mode, otherwise opened
        /// in the editor first.
        /// </summary>
        protected void CreateItems(Func<IEnumerable<T>> create)
        {
            var items = create().ToArray();
            if (items.Length == 0)
                return;
            if (IsDirectEditMode())
                SaveItems(items);
            else if (!EditItems(items))
                return;
            Refresh(false, true);
            DoChanged();
        }

        public virtual T LoadItem(CoreRow row) => row.ToObject<T>();

        public virtual T[] LoadItems(IList<CoreRow> rows) => rows.Select(LoadItem).ToArray();

        public abstract void SaveItem(T item);

        public virtual void SaveItems(IEnumerable<T> items)
        {
            foreach (var item in items)
                SaveItem(item);
        }

        public abstract void DeleteItems(params CoreRow[] rows);

        public override void DeleteRows(params CoreRow[] rows) => DeleteItems(rows);

        protected virtual bool CanCreateItems() => true;

        protected override bool CanCreateRows() => CanCreateItems();

        protected virtual bool CanDeleteItems(params CoreRow[] rows) => true;

        protected override bool CanDeleteRows(params CoreRow[] rows) => CanDeleteItems(rows);

        /// <summary>
        /// Copies the item's values into the row's columns that the item holds.
        /// </summary>
        protected virtual void ObjectToRow(T obj, CoreRow row)
        {
            row.Table.FillRow(row, obj);
        }

        /// <summary>
        /// The column's value in each selected row, or in every row for Selection.All.
        /// </summary>
        public IEnumerable<TType> ExtractValues<TType>(Expression<Func<T, TType>> column, Selection selection = Selection.All)
        {
            var rows = selection switch
            {
                Selection.All => Data.Rows.ToArray(),
                Selection.Selected => SelectedRows,
                _ => Array.Empty<CoreRow>()
            };
            return rows.Select(row => row.Get(column));
        }

        /// <summary>Adds a row holding item's values and redraws the grid without reloading.</summary>
        public void AddRow(T item)
        {
            if (MasterData == null) return;
            var newrow = MasterData.NewRow();
            MasterData.FillRow(newrow, item);
            MasterData.Rows.Add(newrow);
            Refresh(false, false);
        }

        /// <summary>
        /// Replaces the forms on the editor's <typeparamref name="TForm"/> page with a new form for each
        /// <typeparamref name="TEntityForm"/> whose column equals <paramref name="id"/> (e.g. the forms set
        /// up for the chosen activity). With no such page, or no item, the forms stay as they are.
        /// </summary>
        protected void ReloadForms<TEntity, TForm, TEntityForm>(IDynamicEditorForm editor, TEntity? item,
            Expression<Func<TEntityForm, Guid>> column, Guid id)
            where TEntity : Entity, new()
            where TForm : Entity, IPersistent, IRemotable, IBaseDigitalFormInstance, new()
            where TEntityForm : Entity, IRemotable, IPersistent, IDigitalForm<TEntity>, new()
        {
            var page = editor.Pages.OfType<DynamicOneToManyGrid<TEntity, TForm>>().FirstOrDefault();
            if (page is null || item is null)
                return;
            var forms = ObmeLor.Clients.Client.Query(Filter<TEntityForm>.Where(column).IsEqualTo(id),
                Columns.None<TEntityForm>().Add(x => x.Form.ID)).ToObjects<TEntityForm>();
            page.LoadItems(forms.Select(x =>
            {
                var form = new TForm();
                form.Form.ID = x.Form.ID;
                return form;
            }).ToArray());
        }

        public void UpdateRow<TType>(CoreRow row, Expression<Func<T, TType>> column, TType value, bool refresh = true) =>
            UpdateRow<T, TType>(row, column, value, refresh);

        public void UpdateRow(CoreRow row, T obj, bool invalidateRow = true)
        {
            ObjectToRow(obj, row);
            if (_recordmap.TryGetValue(row, out var master))
                ObjectToRow(obj, master);
            if (invalidateRow)
                InvalidateRow(row);
        }

        /// <summary>
        /// A cell edited in place: the values go into the item and the row, and the item is saved.
        /// </summary>
        void IDynamicGridUIComponentParent<T>.UpdateData(T obj, CoreRow row, string changedColumn, Dictionary<CoreColumn, object> updates)
        {
            foreach (var (column, value) in updates)
            {
                obj.SetPropertyValue(column.ColumnName, value);
                UpdateRow(row, column.ColumnName, value, false);
            }
            SaveItem(obj);
            InvalidateRow(row);
            DoChanged();
        }

        /// <summary>
        /// A column's editor changed other properties of the item being edited in place; the row
        /// shows them too.
        /// </summary>
        void IDynamicGridUIComponentParent<T>.EntityChanged(T obj, CoreRow row, string changedColumn, Dictionary<string, object> changes)
        {
            foreach (var (name, value) in changes)
            {
                obj.SetPropertyValue(name, value);
                if (row.Table.Columns.Any(x => x.ColumnName == name))
                    UpdateRow(row, name, value, false);
            }
            InvalidateRow(row);
        }

        public void UpdateRows(CoreRow[] rows, T[] objs, bool invalidateRows = true)
        {
            for (int i = 0; i < rows.Length; i++)
                UpdateRow(rows[i], objs[i], invalidateRows);
        }

        /// <summary>
        /// Null rows create a new item and edit it; otherwise the rows' items are loaded, edited and
        /// written back into the rows.
        /// </summary>
        protected override bool EditRows(CoreRow[]? rows)
        {
            if (rows is null || rows.Length == 0)
                return EditItems(new[] { CreateItem() });

            var items = LoadItems(rows);
            if (!EditItems(items))
                return false;
            UpdateRows(rows, items);
            DoChanged();
            return true;
        }

        /// <summary>
        /// Direct edit: a new item is saved and shown as a new row.
        /// </summary>
        protected override void NewRow()
        {
            if (MasterData is null)
                return;
            var item = CreateItem();
            SaveItem(item);
            var row = MasterData.NewRow();
            ObjectToRow(item, row);
            MasterData.Rows.Add(row);
            Refresh(false, false);
            DoChanged();
        }

        /// <summary>
        /// Moves (or, with isCopy, copies) the rows to index in MasterData.
        /// </summary>
        protected override void MoveRows(CoreRow[] rows, int index, bool isCopy = false)
        {
            if (MasterData is null)
                return;
            var masters = rows.Select(r => _recordmap.TryGetValue(r, out var m) ? m : r).ToList();
            if (isCopy)
            {
                var copies = LoadItems(rows);
                foreach (var copy in copies)
                {
                    var row = MasterData.NewRow();
                    ObjectToRow(copy, row);
                    MasterData.Rows.Insert(Math.Min(index++, MasterData.Rows.Count), row);
                }
            }
            else
            {
                foreach (var master in masters)
                {
                    var old = MasterData.Rows.IndexOf(master);
                    if (old < 0) continue;
                    MasterData.Rows.RemoveAt(old);
                    if (old < index) index--;
                    MasterData.Rows.Insert(Math.Min(index++, MasterData.Rows.Count), master);
                }
            }
            Refresh(false, false);
            DoChanged();
        }

        #endregion

        #region Editor

        public bool EditItems(object[] items, Func<Type, CoreTable>? PageDataHandler = null, bool PreloadPages = false)
            => EditItems(items.Cast<T>().ToArray(), PageDataHandler, PreloadPages);

        void IDynamicGrid.InitialiseEditorForm(IDynamicEditorForm editor, object[] items, Func<Type, CoreTable>? pageDataHandler, bool preloadPages)
            => InitialiseEditorForm(editor, items.Cast<T>().ToArray(), pageDataHandler, preloadPages);

        /// <summary>
        /// Opens the editor form on the items; true when they were saved.
        /// </summary>
        public virtual bool EditItems(T[] items, Func<Type, CoreTable>? PageDataHandler = null, bool PreloadPages = false)
        {
            var editor = new DynamicEditorForm();
            InitialiseEditorForm(editor, items, PageDataHandler, PreloadPages);
            return editor.ShowDialog() == true;
        }

        /// <summary>
        /// Hands each of the form's callbacks to this grid's members, so subclasses shape the
        /// editors, values, validation and saving.
        /// </summary>
        public virtual void InitialiseEditorForm(IDynamicEditorForm editor, T[] items, Func<Type, CoreTable>? pageDataHandler = null, bool preloadPages = false)
        {
            editor.OnCustomiseColumns = (sender, columns) =>
            {
                columns.Clear();
                columns.AddRange(MasterColumns);
            };
            editor.OnDefineEditor = (item, column) => GetEditor(item, column);
            editor.OnFormCustomiseEditor += (sender, objs, column, baseEditor) =>
            {
                CustomiseEditor(sender, objs.Cast<T>().ToArray(), column, baseEditor);
            };
            editor.OnDefineFilter = (type, column) => DefineLookupFilter(type, column, items);
            editor.OnDefineLookups = sender => DefineLookups(sender, items);
            editor.OnEditorValueChanged += (sender, name, value) => EditorValueChanged(sender, items, name, value);
            editor.OnAfterEditorValueChanged += (grid, args) =>
            {
                var changes = new Dictionary<string, object?>();
                OnAfterEditorValueChanged(grid, items, args, changes);
                OnAfterEditorValueChangedEvent?.Invoke(grid, args);
                return changes;
            };
            editor.OnReconfigureEditors = grid => DoReconfigureEditors(grid, items);
            editor.OnValidateData += (sender, objs) =>
            {
                var errors = new List<string>();
                DoValidate(objs.Cast<T>().ToArray(), errors);
                return errors;
            };
            editor.OnBeforeLoad += form => BeforeLoad(form, items);
            editor.OnAfterLoad += form => AfterLoad(form, items);
            editor.OnCreateEditorControl += OnCreateEditorControl;
            editor.OnSaveItem = (sender, args) =>
            {
                DoBeforeSave(editor, items, args);
                if (args.Cancel)
                    return;
                if (editor.Model is not null)
                    editor.Model.Save();
                else
                    SaveItems(items);
                DoAfterSave(editor, items);
            };

            var buttons = new DynamicEditorButtons();
            var pages = items.Length == 1 ? LoadEditorPages(items[0]) : new DynamicEditorPages();
            if (items.Length == 1)
                LoadEditorButtons(items[0], buttons);
            editor.Setup(typeof(T), pages, buttons, pageDataHandler, preloadPages);
            editor.Items = items;
            editor.Model = GetEditModel(items);
        }

        /// <summary>
        /// Adjusts the editor made for a column of the form, then hands it to the OnCustomiseEditor
        /// handlers.
        /// </summary>
        protected virtual void CustomiseEditor(IDynamicEditorForm form, T[] items, DynamicGridColumn column, BaseEditor editor)
        {
            OnCustomiseEditorUntyped?.Invoke(form, items, column, editor);
            OnCustomiseEditor?.Invoke(form, items, column, editor);
        }

        protected virtual BaseDynamicGridEditModel? GetEditModel(T[] items) => null;

        public virtual DynamicEditorPages LoadEditorPages(T item)
        {
            var pages = new DynamicEditorPages();
            DynamicGridUtils.LoadOneToManyPages(typeof(T), pages);
            DynamicGridUtils.LoadEnclosedListPages(typeof(T), pages);
            DynamicGridUtils.LoadManyToManyPages(typeof(T), pages);
            DynamicGridUtils.LoadCustomEditorPages(typeof(T), pages);
            return pages;
        }

        public virtual void LoadEditorButtons(T item, DynamicEditorButtons buttons)
        {
            OnLoadEditorButtons?.Invoke(item, buttons);
        }

        protected virtual BaseEditor? GetEditor(object item, DynamicGridColumn column) => column.Editor?.CloneEditor();

        protected virtual object? GetEditorValue(object item, string name) => CoreUtils.GetPropertyValue(item, name);

        protected virtual void SetEditorValue(object item, string name, object? value) => CoreUtils.SetPropertyValue(item, name, value);

        protected virtual IFilter? DefineLookupFilter(Type type, string column, T[] items)
            => LookupFactory.DefineLookupFilter(typeof(T), type, column, items);

        /// <summary>
        /// Fills the lookup control with its editor's values for the items, on a worker thread
        /// when async.
        /// </summary>
        protected virtual void DefineLookups(ILookupEditorControl sender, T[] items, bool async = true)
        {
            if (!async)
            {
                sender.LoadLookups(sender.LookupEditorDefinition.Values(sender.ColumnName, items));
                return;
            }
            var column = sender.ColumnName;
            Task.Run(() =>
            {
                var values = sender.LookupEditorDefinition.Values(column, items);
                Dispatcher.Invoke(() => sender.LoadLookups(values));
            });
        }

        /// <summary>
        /// Writes the value into the items and returns the other values that change with it,
        /// then those the OnEditorValueChanged handlers return.
        /// </summary>
        protected virtual Dictionary<string, object?> EditorValueChanged(IDynamicEditorForm editor, T[] items, string name, object? value)
        {
            var changes = DynamicGridUtils.UpdateEditorValue(items, name, value);
            if (OnEditorValueChanged?.Invoke(editor, name, value) is { } more)
                foreach (var (key, change) in more)
                    changes.TryAdd(key, change);
            return changes;
        }

        protected virtual void OnAfterEditorValueChanged(DynamicEditorGrid? grid, T[] items, AfterEditorValueChangedArgs args, Dictionary<string, object?> changes) { }

        protected virtual void DoReconfigureEditors(DynamicEditorGrid grid, T[] items) { }

        protected virtual void OnCreateEditorControl(string column, BaseEditor editor, IDynamicEditorControl control) { }

        protected virtual void BeforeLoad(IDynamicEditorForm form, T[] items) => form.BeforeLoad();

        protected virtual void AfterLoad(IDynamicEditorForm editor, T[] items) => editor.AfterLoad();

        protected virtual void DoValidate(T[] items, List<string> errors)
        {
            OnValidate?.Invoke(this, items, errors);
        }

        protected virtual void DoBeforeSave(IDynamicEditorForm editor, T[] items, CancelEventArgs cancel)
        {
            OnBeforeSave?.Invoke(editor, items);
        }

        protected virtual void DoAfterSave(IDynamicEditorForm editor, T[] items)
        {
            OnAfterSave?.Invoke(editor, items);
        }

        #endregion

        #region Duplicate

        protected override bool CanDuplicate => this is IDuplicateDynamicGrid && Options.AddRows;

        protected virtual IEnumerable<T>? LoadDuplicatorItems(CoreRow[] rows) => LoadItems(rows);

        /// <summary>
        /// Return false to stop the copy.
        /// </summary>
        protected virtual bool BeforeCopy(IList<T> items) => true;

        /// <summary>
        /// Copies of the rows' items, each with a new identity, saved and shown.
        /// </summary>
        public virtual bool DoDuplicate(CoreRow[] rows)
        {
            var items = LoadDuplicatorItems(rows)?.Select(x => x.Clone()).ToList();
            if (items is null || items.Count == 0 || !BeforeCopy(items))
                return false;
            foreach (var item in items.OfType<Entity>())
                item.ID = Guid.Empty;
            SaveItems(items);
            Refresh(false, true);
            DoChanged();
            return true;
        }

        #endregion

        #region Import and export

        protected virtual Guid GetImportID() => Guid.Empty;

        protected virtual string CustomiseImportFileName(string filename) => filename;

        protected virtual string CustomiseExportFileName(string filename) => filename;

        protected virtual void CustomiseExportColumns(List<string> columnnames) { }

        /// <summary>
        /// Return false to skip the item.
        /// </summary>
        protected virtual bool CustomiseImportItem(T item) => true;

        /// <summary>
        /// The existing rows that imported rows are matched to by the key fields.
        /// </summary>
        protected virtual CoreTable? LoadImportKeys(string[] fields) => null;

        protected virtual IEnumerable<Tuple<Type, CoreTable>> LoadExportTables(Filters<T> filter, IEnumerable<Tuple<Type, IColumns>> tableColumns)
        {
            var table = new CoreTable();
            table.LoadColumns(tableColumns.First().Item2);
            table.LoadRows(Data.Rows);
            return new[] { new Tuple<Type, CoreTable>(typeof(T), table) };
        }

        /// <summary>
        /// Opens the import list for T; each imported item goes through CustomiseImportItem and
        /// SaveItem.
        /// </summary>
        void IImportDynamicGrid.DoImport() => DoImport();

        protected virtual void DoImport()
        {
            var list = new DynamicImportList(typeof(T), GetImportID());
            list.OnImportItem += o => o is T t && CustomiseImportItem(t);
            list.OnLoad += (sender, type, fields, id) => LoadImportKeys(fields);
            list.OnSave += (sender, entity) => SaveItem((T)entity);
            list.ShowDialog();
            Refresh(false, true);
        }

        /// <summary>
        /// Asks for the columns, then writes the grid's rows to a spreadsheet.
        /// </summary>
        void IExportDynamicGrid.DoExport() => DoExport();

        protected virtual void DoExport()
        {
            var form = new DynamicExportForm(typeof(T), Data.Columns.Select(x => x.ColumnName));
            if (form.ShowDialog() != true)
                return;
            var columnnames = form.Fields.ToList();
            CustomiseExportColumns(columnnames);
            var columns = Columns.None<T>();
            foreach (var name in columnnames)
                columns.Add(name);
            var tables = LoadExportTables(new Filters<T>(), new[] { new Tuple<Type, IColumns>(typeof(T), columns) });
            ExcelExporter.DoExport(tables, CustomiseExportFileName(typeof(T).Name));
        }

        #endregion
    }
}
