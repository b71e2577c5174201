/*
 * Shows the tasks (Kanban records) linked to one meeting item through MeetingItemKanban rows, and
 * manages those links with its own toolbar buttons rather than the grid's built-in add, edit and
 * delete. New tasks are created in a Kanban editor and linked after saving, open tasks are linked
 * from a picker, tasks from another meeting are copied as new links, and delete removes only the
 * links. MeetingItemID must be set before any button acts, and MeetingID only keeps the current
 * meeting out of the copy picker. Every change path calls DoChanged after saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using PRS.Shared;

using SW = System.Windows;
using SWC = System.Windows.Controls;
using SWML = System.Windows.Media;
using SWF = System.Windows.Forms;

using Syncfusion.Data;
using Syncfusion.UI.Xaml.Grid;
using Selnoto.Classes;
using System.Windows;
using System.Threading.Tasks;
using System.Threading;
using Syncfusion.Windows.Controls.Input;
using ObmeLor.Clients;
using ObmeLor.Wpf.Reports;
using ObmeLor.Configuration;
using Lucide = PRS.Shared.Lucide;


namespace PrivaTor
{
    public class MeetingItemTaskGrid: DynamicDataGrid<MeetingItemKanban>
    {
        /// <summary>
        /// One icon instance shared by every completed row and by the null-row case in StatusImage.
        /// </summary>
        private readonly SWML.ImageSource _status = Lucide.check_circle;

        public Guid MeetingID { get; set; }

        public Guid MeetingItemID { get; set; }

        protected override void Init()
        {
            base.Init(); 
            // Completed is kept as a hidden column; StatusImage reads it from each row.
            HiddenColumns.Add(x => x.Kanban.Completed);
            ActionColumns.Add(new DynamicImageColumn(StatusImage, null));
            AddButton("", Lucide.circle_plus, AddTask, DynamicGridButtonPosition.Left);
            AddButton("", Lucide.link, LinkTask, DynamicGridButtonPosition.Left);
            AddButton("", Lucide.pencil, EditTask, DynamicGridButtonPosition.Left);
            AddButton("Copy From", null, CopyTasks, DynamicGridButtonPosition.Left);

            AddButton("", Lucide.circle_x, DeleteTask, DynamicGridButtonPosition.Right);
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            // Only RecordCount survives the clear, so adding, editing and deleting go through the
            // buttons added in Init.
            options.Clear();
            options.RecordCount = true;
        }

        private bool CopyTasks(SWC.Button btn, ObmeLor.Core.CoreRow[] rows)
        {
            if (MeetingItemID == Guid.Empty)
                return false;

            var meetingSelect = new MultiSelectDialog<Selnoto.Classes.Meeting>(
                Filter<Selnoto.Classes.Meeting>.Where(x => x.ID).IsNotEqualTo(MeetingID),
                Columns.None<Selnoto.Classes.Meeting>().Add(x => x.ID).Add(x=>x.Number).Add(x=>x.Date).Add(x=>x.Time.Finish),
                false
            );

            if(!meetingSelect.ShowDialog())
                return false;

            // Only the first picked meeting is used.
            var meeting = meetingSelect.Items().FirstOrDefault();

            if (meeting is null) return false;

            using var wait = new WaitCursor();

            var filter = Filter<MeetingItemKanban>.Where(x => x.Entity.Meeting.ID).IsEqualTo(meeting.ID);
            // Keeps tasks still open (Completed at DateTime.MinValue) or finished at or after the
            // meeting's end, its date plus Time.Finish; for a meeting ending at 17:00, a task
            // completed at 16:59 that day is left out and one completed at 17:00 is copied.
            filter = filter.And(
                Filter<MeetingItemKanban>.Where(x=>x.Kanban.Completed).IsEqualTo(DateTime.MinValue).Or(x=> x.Kanban.Completed ).IsGreaterThanOrEqualTo(meeting.Date.Add(meeting.Time.Finish))
            );

            // Only the task ID and link owner are fetched; each row becomes one new link, so a
            // task linked to two items of the source meeting yields two links here.
            var dt = new Client<MeetingItemKanban>().Query(filter, Columns.None<MeetingItemKanban>().Add(x => x.Kanban.ID).Add(x => x.Entity.ID), null).Rows.Select(
                r => r.ToObject<MeetingItemKanban>()
            );

            var newLinks = new List<MeetingItemKanban>();
            foreach (var item in dt)
            {
                var link = new MeetingItemKanban();
                link.Kanban.ID = item.Kanban.ID;
                link.Entity.ID = MeetingItemID;
                newLinks.Add(link);
            }
            if (newLinks.Any())
            {
                // Saves with a note naming the source meeting's number; when the query returned no
                // rows nothing is saved and the grid is not refreshed.
                new Client<MeetingItemKanban>().Save(newLinks, $"Copied from Meeting #{meeting.Number}");
                DoChanged();
                return true;
            }
            else
                return false;
            
        }

        protected override ObmeLor.DynamicGrid.DynamicGridColumns LoadColumns()
        {
            var result = new DynamicGridColumns<MeetingItemKanban>();

            result.Add(x => x.Kanban.Number, 50);
            result.Add(x => x.Kanban.Title, 0);
            result.Add(x => x.Kanban.Employee.Code, 100);

            return result;
        }

        private SWML.ImageSource StatusImage(CoreRow arg)
        {
            if (arg is not null)
            {

                // A non-empty Completed date shows the tick; open tasks show no icon.
                if (!arg.Get<MeetingItemKanban, DateTime>(c => c.Kanban.Completed).IsEmpty())
                    return _status;
                else
                    return null;
            }
            // A null row gets the icon as well.
            return _status;
        }

        private bool AddTask(SWC.Button arg1, ObmeLor.Core.CoreRow[] arg2)
        {
            if (MeetingItemID == Guid.Empty)
                return false;

            // Editing happens in a generic Kanban grid, so the task is saved first and the link
            // only after that save.
            var grid = DynamicGridUtils.CreateDynamicGrid(typeof(DynamicDataGrid<>), typeof(Kanban));

            // Builds one link per saved Kanban, reading each item's ID after the save, pointing at
            // the current meeting item.
            grid.OnAfterSave += (IDynamicEditorForm editor, BaseObject[] items) =>
            {
                var newLinks = new List<MeetingItemKanban>();
                foreach (var item in items.Cast<Kanban>())
                {
                    var link = new MeetingItemKanban();
                    link.Kanban.ID = item.ID;
                    link.Entity.ID = MeetingItemID;
                    newLinks.Add(link);
                }
                new Client<MeetingItemKanban>().Save(newLinks, "");
            };

            var newItem = new Kanban();
            var items = new Kanban[] { newItem };
            // DoChanged runs only when the editor reports success.
            if (grid.EditItems(items, null))
            {
                DoChanged();
                return true;
            }
            return false;

        }

        private bool LinkTask(SWC.Button arg1, ObmeLor.Core.CoreRow[] arg2)
        {

            if (MeetingItemID == Guid.Empty)
                return false;

            // Offers only open tasks, those whose Completed is still DateTime.MinValue.
            var grid = new MultiSelectDialog<Kanban>(
                Filter<Kanban>.Where(x => x.Completed).IsEqualTo(DateTime.MinValue),
                Columns.None<Kanban>().Add(x => x.ID), true
            );

            if (!grid.ShowDialog())
                return false;


            // Confirming the dialog with nothing selected returns without saving.
            if (!grid.IDs().Any())
                return false;

            var newLinks = new List<MeetingItemKanban>();

            foreach (var ID in grid.IDs())
            {
                var link = new MeetingItemKanban();
                link.Entity.ID = MeetingItemID;
                link.Kanban.ID = ID;
                newLinks.Add(link);
            }

            new Client<MeetingItemKanban>().Save(newLinks, "Added To Meeting");
            DoChanged();

            return true;
        }

        private bool EditTask(SWC.Button arg1, ObmeLor.Core.CoreRow[] arg2)
        {

            if (MeetingItemID == Guid.Empty)
                return false;

            if (!SelectedRows.Any())
                return false;

            // Reads the task IDs from the selected link rows, then loads the full Kanban records
            // so the tasks themselves are edited rather than the links.
            var kanbanIDs = SelectedRows.ToArray().Select(r => r.Get<MeetingItemKanban, Guid>(x => x.Kanban.ID)).ToArray();

            var kanbans = new Client<Kanban>()
                .Load(Filter<Kanban>.Where(x => x.ID).InList(kanbanIDs), null);

            var grid = DynamicGridUtils.CreateDynamicGrid(typeof(DynamicDataGrid<>), typeof(Kanban));

            var items = kanbans;

            if (grid.EditItems(items, null))
            {
                DoChanged();
                return true;
            }
            return false;

        }

        private bool DeleteTask(SWC.Button arg1, ObmeLor.Core.CoreRow[] arg2)
        {

            if (MeetingItemID == Guid.Empty)
                return false;

            if (!SelectedRows.Any())
                return false;

            if (SW.MessageBox.Show("This will unlink the selected task from this meeting, but leave the task active.\n\nDo You wish to continue?", "Unlink Task", SW.MessageBoxButton.YesNo) != SW.MessageBoxResult.Yes)
                return false;

            // Each link is rebuilt with only its own row ID, so the delete removes
            // MeetingItemKanban rows and leaves the tasks in place, as the prompt says.
            var links = SelectedRows.ToArray().Select(r => r.Get<MeetingItemKanban, Guid>(x => x.ID)).ToArray().Select(x => new MeetingItemKanban() { ID = x }).ToArray();

            new Client<MeetingItemKanban>().Delete(links, "Removed from Meeting");
            DoChanged();
            return true;
        }

        protected override void Reload(Filters<MeetingItemKanban> criteria, Columns<MeetingItemKanban> columns, ref SortOrder<MeetingItemKanban> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            // Filters on Entity.ID, the meeting item side of the link.
            criteria.Add(MeetingItemID == Guid.Empty ? Filter.None<MeetingItemKanban>() : Filter<MeetingItemKanban>.Where(x => x.Entity.ID).IsEqualTo(MeetingItemID));
            base.Reload(criteria, columns, ref sort, token, action);
        }


    }
}
