/*
 * Shows deleted records in a grid where they can be filtered, viewed, recovered or permanently
 * purged. Rows come from a database query sorted newest deletion first. Recover and Delete pass
 * each selected row's Deletion object to a new database provider. Viewing opens ViewDeletionWindow
 * for a single selected row. Adding and editing are switched off, and SaveItem does nothing, so
 * the grid does not save Deletion rows itself.
 */
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using ObmeLor.Wpf;
using System;
using System.Linq;
using System.Windows.Controls;
using ObmeLor.Database;

namespace PRSServer.Forms
{
    public class DeletionsGrid : DynamicGrid<Deletion>
    {
        /// <summary>
        /// The field names Refresh, Recover and View hide the inherited methods of the same names
        /// inside this class, so a call to the base Refresh has to go through a cast.
        /// </summary>
        private Button Refresh;
        private Button Recover;
        private Button View;

        public DeletionsGrid()
        {
            // ID stays in the row but hidden because LoadItem reads it, and Data is hidden because
            // it holds the serialized payload that ViewDeletionWindow shows.
            HiddenColumns.Add(x => x.ID);
            HiddenColumns.Add(x => x.Data);
            
            Refresh = AddButton("", Lucide.refresh_cw, RefreshItems);
            Recover = AddButton("Recover", null, RecoverItems);
            View = AddButton("", Lucide.eye, ViewItems);
            OnDoubleClick += DeletionsGrid_OnDoubleClick;
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            // Clearing first means only delete, filter and multi-select are on, with no add or
            // edit.
            options.Clear();
            options.DeleteRows = true;
            options.FilterRows = true;
            options.MultiSelect = true;
        }

        private void DeletionsGrid_OnDoubleClick(object sender, System.ComponentModel.HandledEventArgs args)
        {
            // Double-clicking views the current selection instead of opening an editor.
            DoViewItems(SelectedRows);
        }
        
        /// <summary>
        /// This does no work of its own; its only effect is to hand true back to the button
        /// handler, the same value RecoverItems returns after it changes data.
        /// </summary>
        private bool RefreshItems(Button button, CoreRow[] selectedRows)
        {
            return true;
        }

        private bool RecoverItems(Button button, CoreRow[] selectedRows)
        {
            // This uses the grid's SelectedRows rather than the selectedRows argument, and returns
            // false when nothing is selected or the user says no.
            var rows = SelectedRows.ToList();
            if (!rows.Any()) return false;
            if (MessageWindow.ShowYesNo("Are you sure you wish to recover these records?", "Confirm Recover"))
            {
                foreach (var row in rows)
                {
                    DbFactory.NewProvider(Logger.Main).Recover(row.ToObject<Deletion>());
                }
                MessageWindow.ShowMessage("Records recovered", "Records recovered");
                return true;
            }

            return false;
        }

        private void DoViewItems(CoreRow[] selectedRows)
        {
            // This reads SelectedRows, not the parameter, and only proceeds when exactly one row
            // is selected.
            var rows = SelectedRows.ToList();
            if (!rows.Any()) return;
            if (rows.Count > 1)
            {
                MessageWindow.ShowMessage("Please select only one row", "Error");
                return;
            }

            // The window is modal, so the grid waits until it closes.
            var window = new ViewDeletionWindow(rows[0].ToObject<Deletion>());
            window.ShowDialog();
        }

        private bool ViewItems(Button button, CoreRow[] selectedRows)
        {
            DoViewItems(selectedRows);
            // Returning false, unlike RecoverItems, tells the button handler that nothing changed.
            return false;
        }

        
        /// <summary>
        /// Rows are purged one at a time, each through a newly created provider.
        /// </summary>
        public override void DeleteItems(params CoreRow[] rows)
        {
            foreach (var row in rows)
            {
                DbFactory.NewProvider(Logger.Main).Purge(row.ToObject<Deletion>());
            }
        }

        /// <summary>
        /// Unlike the base delete, this asks for confirmation of a permanent removal and then
        /// resets the selection.
        /// </summary>
        protected override void DoDelete()
        {
            var rows = SelectedRows.ToArray();
            if (!rows.Any()) return;
            if (MessageWindow.ShowYesNo("Are you sure you wish to permanently delete these records?\n(This cannot be undone.)",
                    "Confirm Permanent Delete"))
            {
                DeleteItems(rows);
                SelectedRows = [];
                // DoChanged runs before the data refresh, and the selection is cleared afterwards
                // with SelectItems(null).
                DoChanged();
                ((BaseDynamicGrid)this).Refresh(false, true);
                SelectItems(null);
            }
        }

        public override Deletion? LoadItem(CoreRow row)
        {
            // The row only needs its ID, so the full record is queried again, and the result is
            // null when no match exists.
            var id = row.Get<Deletion, Guid>(x => x.ID, true);
            return DbFactory.NewProvider(Logger.Main)
                .Query<Deletion>(
                    Filter<Deletion>.Where(x => x.ID).IsEqualTo(id)
                )
                .Rows.FirstOrDefault()
                ?.ToObject<Deletion>();
        }

        protected override void Reload(Filters<Deletion> criteria, Columns<Deletion> columns, ref SortOrder<Deletion>? sort, System.Threading.CancellationToken token, Action<CoreTable, Exception?> action)
        {
            // When the caller supplies no sort, the most recent deletions appear first.
            sort ??= new SortOrder<Deletion>(x => x.DeletionDate, SortDirection.Descending);
            
            // The query runs synchronously, and the result is passed to the callback with no
            // exception.
            var table = DbFactory.NewProvider(Logger.Main).Query<Deletion>(criteria.Combine(), columns, sort);
            
            action(table, null);
        }

        public override void SaveItem(Deletion item)
        {
        }
    }
}
