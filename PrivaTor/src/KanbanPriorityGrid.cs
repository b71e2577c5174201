/*
 * Lists Kanban priorities with a tick column for the default one. Clicking the tick marks that
 * priority as default and saves it at once, and deleting is refused while any selected priority is
 * the default. Rows can be added, deleted and multi-selected.
 */
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using System.Linq;

namespace PrivaTor
{
    public class KanbanPriorityGrid : DynamicDataGrid<KanbanPriority>, IDefaultGrid
    {
        public KanbanPriorityGrid()
        {
            HiddenColumns.Add(x => x.IsDefault);
            // The raw IsDefault column is hidden and replaced by this clickable tick column.
            ActionColumns.Add(new DynamicTickColumn<KanbanPriority, bool>(x => x.IsDefault, null, Lucide.check_circle, null, IsDefaultClicked)
            {
                HeaderText = "Default",
                ToolTip = (column, row) => column.TextToolTip("If true a new task will have this priority")
            }) ;
            HeaderHeight = 80;

        }

        protected override void DoDelete()
        {
            // If any selected row is the default, the whole delete is cancelled, including the
            // other rows.
            if (base.SelectedRows.ToArray<KanbanPriority>().Any(x => x.IsDefault))
            {
                MessageWindow.ShowMessage("You cannot delete the default priority! Please make a different priority default before deleting this",
                    "Cannot Delete Default priority");
                return;
            }
            base.DoDelete();
        }

        private bool IsDefaultClicked(CoreRow row)
        {
            KanbanPriority priority = row.ToObject<KanbanPriority>();
            // Only this priority's flag is set here; no other priority is changed by this method.
            priority.IsDefault = true;
            SaveItem(priority);
            return true;
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.AddRows = true;
            options.DeleteRows = true;
            options.MultiSelect = true;
        }
    }
}
