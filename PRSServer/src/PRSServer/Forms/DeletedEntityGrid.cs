/*
 * Shows the rows of a CoreTable supplied at construction as a grid of T entities, and Reload hands
 * back that same table instead of querying. Columns are cut down to those DeletionData lists for
 * T, with ID as a fallback. Viewing a row, through the eye action or the edit command, opens a
 * read-only editor form in which every field outside the deletion columns is hidden.
 */
using System;
using System.Linq;
using System.Threading;
using System.Linq.Expressions;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;

namespace PRSServer.Forms
{
    class DeletedEntityGrid<T>: DynamicGrid<T>, ISpecificGrid
        where T: Entity, new()
    {
        
        /// <summary>
        /// Filled lazily on the first editor customisation, so DeletionColumns is called once per
        /// grid rather than once per field.
        /// </summary>
        private Columns<T> _deletionColumns;

        private CoreTable Table { get; set; }

        public DeletedEntityGrid(CoreTable table)
        {
            Table = table;
            HiddenColumns.Add(x => x.ID);
            ActionColumns.Add(new DynamicImageColumn(Lucide.eye, ViewClick));
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            // After Clear, EditRows is the only option set, and DoEdit below shows a read-only
            // view rather than an editable form.
            options.Clear();
            options.EditRows = true;
        }

        protected override DynamicGridColumns LoadColumns()
        {
            var specialColumns = base.LoadColumns();
            var columns = DeletionData.DeletionColumns<T>();
            var deleteColumns = new DynamicGridColumns();
            // Keeps the DeletionColumns order and only the names that also exist among the base
            // columns; if the deletion list names ID and Name but the base has only Name, one
            // column results.
            foreach (var column in columns)
            {
                var c = specialColumns.FirstOrDefault(x => x.ColumnName == column.Property);
                if (c != null)
                {
                    deleteColumns.Add(c);
                }
            }

            if (deleteColumns.Count == 0)
            {
                // The ID fallback means the grid is never left with zero columns.
                deleteColumns.Add<T>(x => x.ID, 0, nameof(Entity.ID));
            }
            return deleteColumns;
        }

        protected override void Reload(Filters<T> criteria, Columns<T> columns, ref SortOrder<T> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            try
            {
                // Criteria, columns, sort and token are all ignored; if the callback throws, the
                // exception is caught and passed on in a second call with a null table.
                action(Table, null);
            }
            catch (Exception e)
            {
                action(null, e);
            }
        }

        public override T LoadItem(CoreRow row)
        {
            // Indexing Table by row.Index relies on the grid rows matching Table one-to-one, which
            // holds because Reload hands over Table itself.
            return Table.Rows[row.Index].ToObject<T>();
        }

        private bool ViewClick(CoreRow row)
        {
            if(row == null) return false;
            ViewItem(LoadItem(row));
            // Returns false whether or not a row was given, since viewing changes nothing.
            return false;
            
        }
        
        private void ViewItem(T item)
        {
            var editor = new DynamicEditorForm(typeof(T))
            {
                ReadOnly = true
            };
            editor.OnFormCustomiseEditor += Editor_OnFormCustomiseEditor;
            // Lookups are defined with an empty item array and true.
            editor.OnDefineLookups += sender => DefineLookups(sender,new T[]{},true);
            editor.Items = new []{item};
            editor.ShowDialog();
        }
        
        private void Editor_OnFormCustomiseEditor(IDynamicEditorForm sender, object[] items, DynamicGridColumn column,
            BaseEditor editor)
        {
            if (_deletionColumns == null) _deletionColumns = DeletionData.DeletionColumns<T>();
            // Hides every field whose name is not in the deletion columns.
            if(!_deletionColumns.Any(y => y.Property == column.ColumnName)) editor.Editable = Editable.Hidden;
        }

        protected override void DoEdit()
        {
            if(SelectedRows.Any() == false) return;
            ViewItem(LoadItem(SelectedRows.First()));
        }

        public override void SaveItem(T item)
        {
        }

        public override void DeleteItems(params CoreRow[] rows)
        {
        }
    }
}
