/*
 * Shows an in-memory list of layout controls as an editable grid with a record count. Reload
 * reorders the list in place by Sequence before building the table, so each row's index equals its
 * list position. LoadItem and DeleteItems depend on that match. SaveItem appends items that are
 * not yet present.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.Windows;

using ObmeLor.Core;

namespace ObmeLor.DynamicGrid
{
    public class FormControlGrid<T> : DynamicGrid<T> where T : DFLayoutControl, new()
    {
        public FormControlGrid() : base()
        {
            Items = new List<T>();
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.EditRows = true;
        }

        public List<T> Items { get; set; }

        public override void DeleteItems(params CoreRow[] rows)
        {
            // Items are gathered before removal because removing by index one at a time would
            // shift the indices of later rows.
            List<DFLayoutControl> items = new List<DFLayoutControl>();
            foreach (CoreRow row in rows)
            {
                items.Add(Items[row.Index]);
            }
            Items.RemoveAll(x =>
            {
                return items.Contains(x);
            });
        }

        public override T LoadItem(CoreRow row)
        {
            return Items[row.Index];
        }

        protected override void Reload(Filters<T> criteria, Columns<T> columns, ref SortOrder<T> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            CoreTable result = new CoreTable();
            result.LoadColumns(typeof(T));
            var sorted = Items.OrderBy(x => { return x.Sequence; }).ToList();
            Items.Clear();
            Items.AddRange(sorted);
            result.LoadRows(Items);

            action?.Invoke(result, null);
        }

        public override void SaveItem(T item)
        {
            // An item already in the list keeps its place; a new one is appended and placed by
            // Sequence on the next Reload.
            if(!Items.Contains(item)) Items.Add(item);
        }
    }
}
