/*
 * Lists the kanban tasks linked to one document-set milestone and lets the user add, edit, unlink,
 * re-status or email them. Reload limits rows to link records whose Entity is MileStoneID, and the
 * hidden columns keep each task's Kanban ID and Summary on every row for the menu and button
 * handlers. Adding saves a new Kanban through a generic editor, then saves link records in that
 * editor's after-save handler. Unlinking deletes only the link records. The host must set
 * MileStoneID, JobID and Settings first, because the buttons return false while MileStoneID is
 * empty.
 */
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using PRS.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor
{
    public class JobDocumentSetMilestoneTasks : DynamicDataGrid<JobDocumentSetMileStoneKanban>
    {
        /// <summary>
        /// Milestone whose task links are shown and created; Guid.Empty makes every button handler
        /// return false without doing anything.
        /// </summary>
        public Guid MileStoneID { get; set; }

        /// <summary>
        /// Copied onto each new Kanban created by AddTask.
        /// </summary>
        public Guid JobID { get; set; }

        /// <summary>
        /// May be null: new tasks then get Guid.Empty as their type, and their title starts with ":
        /// " because the type code interpolates as empty.
        /// </summary>
        public JobDocumentSetSettings Settings { get; set; }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            // Clears the base options so only the record count stays; add, edit and delete come
            // from the custom buttons added in Init.
            options.Clear();
            options.RecordCount = true;
        }

        protected override void Init()
        {
            base.Init();

            // Loaded with every row but not displayed: SetTaskStatus and EditTask read Kanban.ID,
            // and EmailTask reads Kanban.Summary.
            HiddenColumns.Add(x => x.Kanban.ID);
            HiddenColumns.Add(x => x.Kanban.Summary);
            HiddenColumns.Add(x => x.Entity.DocumentSet.Code);
            HiddenColumns.Add(x => x.Entity.Type.Code);
            HiddenColumns.Add(x => x.Entity.Revision);

            // Builds the row's menu each time it opens, with status choices under a "Set Status"
            // submenu.
            ActionColumns.Add(new DynamicMenuColumn(TaskMenuOpening));

            AddButton("", Lucide.circle_plus, AddTask);
            AddButton("", Lucide.pencil, EditTask);
            AddButton("", Lucide.circle_x, DeleteTask, DynamicGridButtonPosition.Right);            
        }

        private void TaskMenuOpening(DynamicMenuColumn column, CoreRow row)
        {
            var setStatusMenu = column.AddItem("Set Status", Lucide.clipboard_list);
            column.AddItem("To Do", null, 
                (r) => SetTaskStatus(r, KanbanStatus.ToDo, false), setStatusMenu);
            column.AddItem("In Progress", null, 
                (r) => SetTaskStatus(r, KanbanStatus.InProgress, false), setStatusMenu);
            column.AddItem("Waiting", null, 
                (r) => SetTaskStatus(r, KanbanStatus.Waiting, false), setStatusMenu);
            column.AddItem("Complete", null, 
                (r) => SetTaskStatus(r, KanbanStatus.Complete, true), setStatusMenu);
            column.AddSeparator();
            
            column.AddItem("Email Task", Lucide.mail_open, EmailTask);
        }

        /// <summary>
        /// Reloads the Kanban from the server by ID instead of trusting the row, and saves only
        /// when the status actually changes; choosing "To Do" on a task already To Do saves nothing
        /// and does not refresh.
        /// </summary>
        private void SetTaskStatus(CoreRow row, KanbanStatus category, bool complete)
        {
            // The using declaration keeps the wait cursor until the method returns, including the
            // error path.
            using var waiter = new WaitCursor();
            var taskID = row.Get<JobDocumentSetMileStoneKanban, Guid>(c => c.Kanban.ID);
            var task = new Client<Kanban>().Load(
                Filter<Kanban>.Where(x => x.ID).IsEqualTo(taskID)
            ).FirstOrDefault();
            if ( task == null)
            {
                MessageWindow.ShowError("Cannot Load Kanban", $"No Kanban with ID {taskID}");
                return;
            }
            if ( category != task.Status)
            {
                task.Status = category;
                Client.Save(task, "Updated from Job Document Milestone List");
                // Raises the grid's changed notification before reloading, so listeners see the
                // status change.
                DoChanged();
                this.Refresh(false, true);
            }
            return;
        }

        private void EmailTask(CoreRow row)
        {
            // Loads only FileName and Data for documents linked to this milestone through its file
            // links; ToDictionary throws if two documents share a file name.
            var files = new Client<Document>()
                .Query(
                    Filter<Document>.Where(x => x.ID).InQuery(Filter<JobDocumentSetMileStoneFile>.Where(x => x.Entity.ID).IsEqualTo(MileStoneID), x => x.Document.ID),
                    Columns.None<Document>().Add(x => x.FileName).Add(x => x.Data)
                )
                .ToObjects<Document>().ToDictionary(c => c.FileName, c => c.Data);
            StringBuilder subject = new StringBuilder();
            // Example: task number 42 titled "Check drawings" gives the subject "42: Check
            // drawings".
            subject.AppendFormat("{0}: ", row.Get<JobDocumentSetMileStoneKanban, int>(x => x.Kanban.Number));
            subject.AppendFormat("{0}", row.Get<JobDocumentSetMileStoneKanban, string>(x => x.Kanban.Title));
            StringBuilder body = new StringBuilder();
            body.AppendLine("Dear ,");
            body.AppendLine();
            body.AppendLine("Some information is required regarding the attached documents:");
            body.AppendLine();
            // The task's summary becomes the body's middle paragraph, between the fixed request
            // line and the sign-off with the current employee's name.
            body.AppendLine(row.Get<JobDocumentSetMileStoneKanban, string>(x => x.Kanban.Summary));
            body.AppendLine();
            body.AppendLine("Regards,");
            body.AppendLine(App.EmployeeName);
            // Writes a draft EML with every linked milestone file attached under its file name.
            EmailUtils.CreateEMLFile(files, "", subject.ToString(), body.ToString());
        }

        protected override DynamicGridColumns LoadColumns()
        {
            var columns = new DynamicGridColumns<JobDocumentSetMileStoneKanban>();
            columns.Add(x => x.Kanban.Number, width: 50, caption: "#", alignment: Alignment.MiddleCenter);
            // Status column is the only place the current status is shown; SetTaskStatus refreshes
            // the grid so it updates.
            columns.Add(x => x.Kanban.Title, width: 0, caption: "Title");
            columns.Add(x => x.Kanban.Status, width: 70, caption: "Status", alignment: Alignment.MiddleCenter);
            return columns;
        }

        private bool AddTask(Button arg1, CoreRow[] arg2)
        {
            if (MileStoneID == Guid.Empty) { return false; }
            var gridBuilder =
                DynamicGridUtils.CreateDynamicGrid(typeof(DynamicDataGrid<>), typeof(Kanban));

            // Attached before editing so it runs once the user saves; each saved Kanban then has
            // its ID and gets a link record tying it to MileStoneID.
            gridBuilder.OnAfterSave += (editor, items) =>
            {
                var milestoneTasks = new List<JobDocumentSetMileStoneKanban>();
                foreach (var kanban in items.Cast<Kanban>())
                {
                    var milestoneTask = new JobDocumentSetMileStoneKanban
                    {
                        Kanban = { ID = kanban.ID },
                        Entity = { ID = MileStoneID },
                    };
                    milestoneTasks.Add(milestoneTask);
                }
                new Client<JobDocumentSetMileStoneKanban>().Save(milestoneTasks, "");
            };

            // New tasks default to To Do, with the current employee as both employee and manager,
            // on this grid's job.
            var task = new Kanban
            {
                Employee = { ID = App.EmployeeID },
                Manager = { ID = App.EmployeeID },
                Status = KanbanStatus.ToDo,
                Job = { ID = JobID },
                Type = { ID = Settings?.DocumentMilestoneKanbanType.ID ?? Guid.Empty }
            };

            // Reads the milestone's set code, type code and revision as a string tuple;
            // FirstOrDefault yields null if the milestone is not found, leaving the title unset.
            var milestone = new Client<JobDocumentSetMileStone>().Query(
                Filter<JobDocumentSetMileStone>.Where(x => x.ID).IsEqualTo(MileStoneID),
                Columns.None<JobDocumentSetMileStone>().Add(x => x.DocumentSet.Code).Add(x => x.Type.Code).Add(x => x.Revision)
            ).ToTuples<JobDocumentSetMileStone, string, string, string>(x => x.DocumentSet.Code, x => x.Type.Code, x => x.Revision).FirstOrDefault();
            if (milestone != null)
            {
                // Example: kanban type code "REV", set "DS01", type "IFC", revision "B" give "REV:
                // DS01 (IFC Rev B)"; a blank revision gives "REV: DS01 (IFC)".
                task.Title = $"{Settings?.DocumentMilestoneKanbanType.Code}: {milestone.Item1} ({milestone.Item2}{(!string.IsNullOrWhiteSpace(milestone.Item3) ? " Rev " + milestone.Item3 : "")})";
            }
            // True only when the user saves in the editor; cancelling returns false and no link
            // records are written.
            if (gridBuilder.EditItems(new[] { task }))
            {
                DoChanged();
                return true;
            }
            else
            {
                return false;
            }
        }

        private bool EditTask(Button arg1, CoreRow[] arg2)
        {
            if (MileStoneID == Guid.Empty) { return false; }
            if ( SelectedRows.Any() == false) { return false; };
            // Loads the full Kanban records for every selected row, matched by each row's hidden
            // Kanban.ID, so the editor changes the tasks themselves while their milestone links
            // stay as they are.
            var items = new Client<Kanban>().Load(
                    Filter<Kanban>.Where(x => x.ID).InList(
                        SelectedRows.ToArray()
                            .Select(r => r.Get<JobDocumentSetMileStoneKanban, Guid>(x => x.Kanban.ID)).ToArray()
                    )
                ).ToArray();
            var gridBuilder =
                DynamicGridUtils.CreateDynamicGrid(typeof(DynamicDataGrid<>), typeof(Kanban));

            if (gridBuilder.EditItems(items))
            {
                DoChanged();
                return true;
            }
            return false;
        }

        private bool DeleteTask(Button arg1, CoreRow[] arg2)
        {
            if ( MileStoneID == Guid.Empty ) { return false; }
            if (SelectedRows.Any() == false) { return false; };
            // Needs an explicit Yes; any other answer returns false and nothing is deleted.
            if (MessageBox.Show("This will unlink the selected task from this milestone, but leave the task active.\n\nDo You wish to continue?","Unlink Task", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return false;
            }
            // Uses each row's own link ID rather than Kanban.ID, and builds stubs holding only
            // that ID, so only the link records are deleted and the kanbans survive.
            var items = SelectedRows.ToArray()
                            .Select(r => r.Get<JobDocumentSetMileStoneKanban, Guid>(x => x.ID)).ToArray().Select(x => new JobDocumentSetMileStoneKanban { ID = x }).ToArray();
            new Client<JobDocumentSetMileStoneKanban>().Delete(items, "Removed from Meeting");
            DoChanged();
            return true;
        }

        protected override void Reload(Filters<JobDocumentSetMileStoneKanban> criteria, Columns<JobDocumentSetMileStoneKanban> columns, ref SortOrder<JobDocumentSetMileStoneKanban> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            // Adds the milestone restriction on top of any existing criteria before the base load
            // runs.
            criteria.Add(MileStoneID == Guid.Empty ? Filter.None<JobDocumentSetMileStoneKanban>() : Filter<JobDocumentSetMileStoneKanban>.Where(x => x.Entity.ID).IsEqualTo(MileStoneID));
            base.Reload(criteria, columns, ref sort, token, action);
        }
    }

    /// <summary>
    /// Global configuration holding the kanban type that AddTask gives new milestone tasks, along
    /// with that type's code used as their title prefix.
    /// </summary>
    public class JobDocumentSetSettings : BaseObject, IGlobalConfigurationSettings
    {
        private KanbanTypeLink _documentMilestoneKanbanType;
        [Caption("Milestone Task", IncludePath = false)]
        public KanbanTypeLink DocumentMilestoneKanbanType
        {
            // InitializeField creates the link on first access, so the getter does not return null
            // and callers can read ID and Code directly.
            get => InitializeField(ref _documentMilestoneKanbanType, nameof(DocumentMilestoneKanbanType));
        }
    }
}
