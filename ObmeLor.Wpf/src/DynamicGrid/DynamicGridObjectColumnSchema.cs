/*
 * Lists the columns a user may pick for a record type and builds a column definition for any
 * chosen name. Names come from the list passed in, if there is one. Otherwise they are worked out
 * again on each read from the type's extracted columns, filtered, sorted and handed to
 * OnProcessColumns, whose listeners can change the result.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using ObmeLor.Core;

namespace ObmeLor.DynamicGrid
{
    public class DynamicGridObjectColumnSchema : IDynamicGridColumnSchema
    {
        private System.Type wi;

        private string[]? _columnNames;

        public DynamicGridObjectColumnSchema(System.Type t, IEnumerable<string>? columnNames = null)
        {
            wi = t;
            _columnNames = columnNames?.ToArray();
        }

        public event GetAvailableColumnsEvent? OnProcessColumns;

        public bool DirectEdit { get; set; } = false;

        public IEnumerable<string> ColumnNames
        {
            get
            {
                return _columnNames ?? ProcessColumns().Select(x => x.ColumnName);
            }
        }
        private IEnumerable<DynamicGridColumn> ProcessColumns()
        {
            List<DynamicGridColumn> list = new List<DynamicGridColumn>();
            DynamicGridColumns cols = new DynamicGridColumns();
            // This method returns all the available columns for the underlying record type
            // We can filter out such columns based on their editor definitions.
            cols.ExtractColumns(wi);
            foreach (DynamicGridColumn col in cols)
            {
                if (col.Editor == null || col.Editor is NullEditor) continue;
                // Non-hidden columns are kept; hidden ones are kept only when DirectEdit is on,
                // their editor is editable and the name has at most one dot, so "A.B" passes and
                // "A.B.C" does not.
                if(col.Editor.Visible != Visible.Hidden)
                {
                    list.Add(col);
                } else if(
                    DirectEdit 
                    && col.Editor.Editable.IsEditable()
                    && col.ColumnName.Split('.').Length <= 2
                    )
                {
                    list.Add(col);
                }
            }
            // Sort them by name
            list.Sort((a, b) => a.ColumnName.CompareTo(b.ColumnName));

            var options = new GetAvailableColumnsEventArgs(list);

            OnProcessColumns?.Invoke(options);

            return options.Columns;
        }
        public DynamicGridColumn GetColumn(string column)
        {
            return DynamicGridColumn.FromCoreGridColumn(DefaultColumns.GetColumn(wi, column))!;
        }

        public string? GetComment(string column)
        {
            return DatabaseSchema.Property(wi, column)?.Comment;
        }

        public bool IsVisible(string column)
        {
            // An unknown column gives null, which is not Hidden, so it counts as visible.
            return DatabaseSchema.Property(wi, column)?.Editor.Visible is not Visible.Hidden;
        }        
    }
}
