/*
 * Edits an in-memory list of column definitions as grid rows. Reload turns the Columns collection
 * into a table, and row operations map back to it by position. Adding a column and changing a name
 * both take their defaults from the schema, and the Schema setter also passes the schema on to the
 * ColumnName column's editor.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using ObmeLor.Core;
using ObmeLor.Scripting;

namespace ObmeLor.DynamicGrid
{
    public class DynamicColumnGrid : DynamicGrid<DynamicGridColumn>
    {
        private IDynamicGridColumnSchema _schema;

        public DynamicColumnGrid(IDynamicGridColumnSchema schema)
        {
            Columns = new DynamicGridColumns();
            Schema = schema;            
        }

        protected override void Init()
        {
            base.Init();
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            // Base settings are applied first so these flags override them, turning on counting,
            // multi-select and row add, edit, delete and reorder.
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.MultiSelect = true;
            options.AddRows = true;
            options.EditRows = true;
            options.DeleteRows = true;
            options.ReorderRows = true;
        }

        public IDynamicGridColumnSchema Schema 
        {
            get { return _schema; }
            [System.Diagnostics.CodeAnalysis.MemberNotNull("_schema")]
            set {
                _schema = value;
                // Finds the master column for the ColumnName property by exact name; if it uses a
                // DynamicColumnNameEditor, that editor gets the same schema so its picker lists
                // this schema's names.
                var column = MasterColumns.FirstOrDefault(x => string.Equals(x.ColumnName, nameof(DynamicGridColumn.ColumnName)));
                if (column != null)
                {
                    if (column.Editor is DynamicColumnNameEditor editor)
                    {
                        editor.Schema = value;
                    }
                }
            }
        }

        public DynamicGridColumns Columns { get; }

        public bool DirectEdit { get; set; } = false;

        /// <summary>
        /// Example: with Columns [A,B,C,D], moving A and B to index 3 picks D as the anchor,
        /// removes A and B to give [C,D], then inserts before D, giving [C,A,B,D]; a copy goes in
        /// before whatever sits at the index, and with no anchor the items are appended.
        /// </summary>
        protected override void MoveRows(CoreRow[] rows, int index, bool isCopy)
        {
            var columns = LoadItems(rows);
            var next = Columns.Skip(index).FirstOrDefault(x => isCopy || !columns.Contains(x));
            if (isCopy)
            {
                columns = columns.ToArray(x => x.Copy());
            }
            else
            {
                foreach(var column in columns)
                {
                    Columns.Remove(column);
                }
            }
            if (next != null)
            {
                var i = Columns.IndexOf(next);
                Columns.InsertRange(i, columns);
            }
            else
            {
                Columns.AddRange(columns);
            }
            Refresh();

            // Reselects the moved or copied items by their new positions in Columns, used as
            // indices into Data.Rows after the refresh.
            SelectedRows = columns.Select(x => Columns.IndexOf(x)).Select(x => Data.Rows[x]).ToArray();
        }

        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            // Nothing happens when the picker is cancelled; otherwise the schema builds the
            // column, and SaveItem appends it unless it is already in the list.
            if (DynamicGridColumnNameSelectorGrid.SelectColumnName(Schema, out string columnName))
            {
                var column = Schema.GetColumn(columnName);
                SaveItem(column);
                DoChanged();
                Refresh();
            }
        }

        protected override void DoValidate(DynamicGridColumn[] items, List<string> errors)
        {
            base.DoValidate(items, errors);
            if (items.Any(x => string.IsNullOrWhiteSpace(x.ColumnName)))
            {
                errors.Add("[ColumnName] must not be blank!");
            }
        }

        protected override Dictionary<string, object> EditorValueChanged(IDynamicEditorForm editor, DynamicGridColumn[] items, string name, object value)
        {
            var badnews = base.EditorValueChanged(editor, items, name, value);

            if (name == nameof(DynamicGridColumn.ColumnName))
            {
                // Only if we change the column name do we auto-populate the Width, Format, Alignment 
                if (value is string columnName)
                {
                    var newcol = Schema.GetColumn(columnName);                    
                    foreach (var item in items)
                    {
                        // Each edited item gets the schema's defaults for the new name inside
                        // MonitorChanges, which is passed the dictionary from the base call; that
                        // dictionary is then returned.
                        item.MonitorChanges(() =>
                        {
                            item.Width = newcol.Width;
                            item.Alignment = newcol.Alignment;
                            item.Format = newcol.Format;
                            item.Editor = newcol.Editor.CloneEditor();
                            item.Caption = newcol.Caption;
                        }, badnews);
                    }
                }
            }
            return badnews;
        }

        /// <summary>
        /// Ignores the filter, sort and token and builds the table straight from Columns, loading
        /// every DynamicGridColumn property as a column when none are requested, then calls back at
        /// once with no error.
        /// </summary>
        protected override void Reload(Filters<DynamicGridColumn> criteria, Columns<DynamicGridColumn> columns, ref ObmeLor.Core.SortOrder<DynamicGridColumn> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            var table = new CoreTable();
            if (columns == null || columns.Count == 0) { 
                table.LoadColumns(typeof(DynamicGridColumn)); 
            } else {
                table.LoadColumns(columns);
            }
            table.LoadRows(Columns);
            action(table, null);
        }

        public override DynamicGridColumn LoadItem(CoreRow row)
        {
            // Maps a row back by its position, which relies on Data.Rows being in the same order
            // as Columns, as Reload builds it.
            var index = Data.Rows.IndexOf(row);
            return Columns[index];
        }

        public override void SaveItem(DynamicGridColumn item)
        {
            if (!Columns.Contains(item))
                Columns.Add(item);
        }

        public override void DeleteItems(params CoreRow[] rows)
        {
            // Removes from the highest index down so earlier removals don't shift the positions of
            // rows still to be removed.
            foreach(var row in rows.OrderByDescending(x => x.Index))
            {
                Columns.RemoveAt(row.Index);
            }
        }
    }
}
