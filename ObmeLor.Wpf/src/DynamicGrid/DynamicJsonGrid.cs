using System;
using System.Linq;
using System.Threading;
using System.Windows;

using ObmeLor.Core;
using ObmeLor.WPF;

namespace ObmeLor.DynamicGrid
{
    internal class DynamicJsonGrid<T> : DynamicGrid<T>
        where T:BaseObject, new()
    {
        /// <summary>
        /// Index of the row last passed to LoadItem; -1 means SaveItem appends a new row instead of
        /// overwriting one.
        /// </summary>
        private int rowindex = -1;
        public override void DeleteItems(params CoreRow[] rows)
        {
            // Indices are taken before any removal, and each RemoveAt shifts later rows down by
            // one.
            foreach (var ix in rows.Select(x => x.Index).OrderByDescending(x => x).ToArray())
            {
                Data.Rows.RemoveAt(ix);
            }
        }

        /// <summary>
        /// A new item is appended, even after a row was loaded and its edit cancelled.
        /// </summary>
        public override T CreateItem()
        {
            rowindex = -1;
            return base.CreateItem();
        }

        public override T LoadItem(CoreRow row)
        {
            rowindex = row.Index;
            return row.ToObject<T>();

        }

        /// <summary>
        /// Left empty because the rows live in Data itself rather than being fetched.
        /// </summary>
        protected override void Reload(Filters<T> criteria, Columns<T> columns, ref SortOrder<T> sort, CancellationToken token, Action<CoreTable, Exception> action)
        { 
        }

        public override void SaveItem(T item)
        {
            CoreRow row;
            // After writing, this is reset to -1, so only the save following a load writes back to
            // that row.
            if (rowindex == -1)
            {
                row = Data.NewRow(false);
                Data.Rows.Add(row);
            }
            else
            {
                row = Data.Rows[rowindex];
            }

            Data.FillRow(row, item);
            rowindex = -1;
        }
    }
}
