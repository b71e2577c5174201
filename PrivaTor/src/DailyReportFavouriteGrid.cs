using System;
using System.Linq;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor
{
    /// <summary>
    /// Edits an in-memory list of favourites supplied by the caller; nothing here reads from or
    /// writes to the server.
    /// </summary>
    public class DailyReportFavouriteGrid : DynamicGrid<Selnoto.Classes.AssignmentFavourite>
    {
        protected override void Init()
        {
            base.Init();
            
            ActionColumns.Add(
                new DynamicImageColumn(ObmeLor.WPF.Lucide.circle_x, DeleteClick)
                {
                    Position = DynamicActionColumnPosition.Left
                }
            );
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            options.Clear();
        }

        public System.Collections.Generic.List<Selnoto.Classes.AssignmentFavourite> Items { get; set; }

        private bool DeleteClick(CoreRow arg)
        {
            if (arg == null)
                return false;

            DeleteItems(arg);

            return true;
        }
        
        public override void DeleteItems(params CoreRow[] rows)
        {
            // Removes highest row index first so earlier removals don't shift the indexes of rows
            // still to be removed.
            foreach (CoreRow row in rows.OrderByDescending(x => x.Index))
            {
                // Assumes row order matches Items order, which holds because Reload builds the
                // table straight from Items.
                var item = Items[row.Index];
                Items.Remove(item);
            }
        }

        public override Selnoto.Classes.AssignmentFavourite LoadItem(CoreRow row)
        {
            return row.ToObject<Selnoto.Classes.AssignmentFavourite>();
        }

        /// <summary>
        /// The table is rebuilt from Items on every refresh, so changes to the list show up after
        /// the next Refresh.
        /// </summary>
        protected override void Reload(Filters<Selnoto.Classes.AssignmentFavourite> criteria, Columns<Selnoto.Classes.AssignmentFavourite> columns, ref SortOrder<Selnoto.Classes.AssignmentFavourite> sort, System.Threading.CancellationToken token, Action<CoreTable, Exception> action)
        {
            var table = new CoreTable();
            table.LoadColumns(typeof(Selnoto.Classes.AssignmentFavourite));
            table.LoadRows(Items);
            action(table, null!);
        }
        
        /// <summary>
        /// Left empty: edits land on the row object only and are not copied back into Items.
        /// </summary>
        public override void SaveItem(Selnoto.Classes.AssignmentFavourite item)
        {
        }
    }
}
