/*
 * Shows a job's open kanban tasks as a Syncfusion Gantt chart and writes the user's chart edits
 * back to the kanbans. Refresh drives the display: LoadData runs one MultiQuery that fills the
 * kanban, stage and relationship tables, then the tasks are rebuilt with LoadTask between two
 * milestones, saved relationships become predecessor links, and job stages become strip lines. The
 * cached _kanbans table is shared state: date drags, edits and additions find their row by kanban
 * ID, update it and save the entity. The bLoading flag keeps Task_PropertyChanged from saving
 * while Refresh assigns dates, and Host must be set before Setup or Refresh run.
 */
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using Syncfusion.Windows.Controls.Gantt;
using Syncfusion.Windows.Controls.Gantt.Editing;
using Syncfusion.Windows.Shared;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syncfusion.UI.Xaml.Grid;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for TaskPlannerControl.xaml
    /// </summary>
    public partial class TaskPlannerControl : UserControl, ITaskControl
    {
        /// <summary>
        /// One GanttResource per distinct employee, created on demand in LoadTask; each gets the
        /// collection's count as its ID (0, 1, 2…). Refresh does not clear it, so resources carry
        /// over between refreshes.
        /// </summary>
        private readonly ObservableCollection<Resource> _resources = new ObservableCollection<Resource>();
        /// <summary>
        /// Kanban rows from the last LoadData; AddTask_Click appends to it and edits update rows in
        /// place, so it is the lookup used to map a GanttTask back to its Kanban by ID.
        /// </summary>
        private CoreTable _kanbans;
        /// <summary>
        /// Relationship rows from the last load; new links are added after a save and unlinked rows
        /// are removed, keeping the cache in step with the chart.
        /// </summary>
        private CoreTable _relationships;
        /// <summary>
        /// Job stages from the last load, used only to build strip lines.
        /// </summary>
        private CoreTable _stages;

        /// <summary>
        /// Items source of the Gantt; after Refresh it holds the start milestone, the filtered
        /// kanban tasks, then the end milestone.
        /// </summary>
        private readonly ObservableCollection<GanttTask> _tasks = new ObservableCollection<GanttTask>();

        /// <summary>
        /// True while Refresh rebuilds the tasks, so the date assignments made there are not
        /// treated as user edits and saved back.
        /// </summary>
        private bool bLoading = false;
        
        /// <summary>
        /// Key for EventSuppressor; while a suppressor built with Suppress.This is alive,
        /// SelectedType_SelectionChanged does nothing.
        /// </summary>
        enum Suppress
        {
            This
        }
        public TaskPlannerControl()
        {
            // Suppressed so selection events raised while the XAML loads do not reach
            // SelectedType_SelectionChanged, which needs Host and Host is not set during
            // construction.
            using (new EventSuppressor(Suppress.This))
            {
                InitializeComponent();
                
                Gantt.ItemsSource = _tasks;
                Gantt.ResourceCollection = _resources;
            }
        }

        /// <summary>
        /// Only fills the task type list; the chart itself is filled by Refresh.
        /// </summary>
        public void Setup()
        {
            LoadKanbanTypes();
        }

        public KanbanViewType KanbanViewType => KanbanViewType.Planner;
        public ITaskHost Host { get; set; }

        public bool IsReady { get; set; }
        public string SectionName => "Task Planner";
        /// <summary>
        /// The selection argument is not used; the model is always a Kanban model filtered on ID
        /// equal to Guid.Empty.
        /// </summary>
        public DataModel DataModel(Selection selection)
        {
            return new AutoDataModel<Kanban>(FilterBuilder.IsEqualTo<Kanban, Guid>(
                Filter<Kanban>.Where(x => x.ID), Guid.Empty));
        }

        public IEnumerable<TaskModel> SelectedModels(TaskModel sender = null)
        {
            MessageBox.Show("TaskPlannerControl.SelectedModels() is not Implemented!");
            return new TaskModel[0];
        }

        /// <summary>
        /// Builds the type choices: two fixed entries keyed by CoreUtils.FullGuid (Refresh skips
        /// type filtering for it) and Guid.Empty (matches kanbans with no type), then every
        /// non-hidden KanbanType keyed by its ID. Suppression stops replacing ItemsSource from
        /// saving settings and refreshing.
        /// </summary>
        private void LoadKanbanTypes()
        {
            using (new EventSuppressor(Suppress.This))
            {
                Dictionary<Guid, string> Types = new()
                {
                    { CoreUtils.FullGuid, "All Task Types" },
                    { Guid.Empty, "Uncategorized Tasks" }
                };
                new Client<KanbanType>()
                    .Query(FilterBuilder.IsEqualTo<KanbanType, bool>(Filter<KanbanType>.Where(x => x.Hidden), false))
                    .IntoDictionary<KanbanType, Guid>(Types, x => x.ID, x => x.Description);
                SelectedType.ItemsSource = Types;
            }
        }


        private void TaskTypeButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The master list is modal, so the type list is reloaded only after it closes, picking
            // up any added, renamed or hidden types.
            MasterList manager = new MasterList(typeof(KanbanType));
            manager.ShowDialog();
            LoadKanbanTypes();
        }


        private void SelectedType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!EventSuppressor.IsSet(Suppress.This))
            {
                // A null selection is stored as Guid.Empty, which Refresh treats as
                // "uncategorized" and shows only kanbans whose type ID is empty.
                Host.KanbanSettings.PlannerSettings.SelectedType = SelectedType.SelectedValue == null ? Guid.Empty : (Guid)SelectedType.SelectedValue;
                Host.SaveSettings();
                Refresh();
            }
        }

        /// <summary>
        /// The resetselection argument is ignored; this just rebuilds the chart.
        /// </summary>
        public void Refresh(bool resetselection)
        {
            Refresh();
        }

        public void Shutdown()
        {
        }

        
        /// <summary>
        /// GanttGrid only exists once the control template is applied, so the row header and
        /// columns are configured here rather than in the constructor.
        /// </summary>
        private void Gantt_TemplateApplied(object sender, TemplateAppliedEventArgs args)
        {
            if (Gantt.GanttGrid != null)
            {
                Gantt.GanttGrid.RowHeaderWidth = 0;
                Gantt.GanttGrid.ShowRowHeader = false;
                CreateGanttColumns();
            }
        }

        /// <summary>
        /// Columns are cleared first so a repeated template application replaces the columns rather
        /// than adding duplicates. Each MappingName is a GanttTask property filled by LoadTask.
        /// </summary>
        private void CreateGanttColumns()
        {
            if (Gantt.GanttGrid == null)
                return;
            Gantt.GanttGrid.Columns.Clear();
            
            Gantt.GanttGrid.Columns.Add(new Syncfusion.UI.Xaml.TreeGrid.TreeGridTextColumn()
            {
                MappingName = "TaskName",
                Width = 220,
                HeaderText = "Description",
                VerticalAlignment = VerticalAlignment.Center,
            });
            
            Gantt.GanttGrid.Columns.Add(new Syncfusion.UI.Xaml.TreeGrid.TreeGridDateTimeColumn()
            {
                MappingName = "StartDate",
                Width = 70,
                HeaderText = "Start",
                VerticalAlignment = VerticalAlignment.Center,
            });
            
            // Manpower holds the estimated time TimeSpan set in LoadTask, shown under "Hrs".
            Gantt.GanttGrid.Columns.Add(new Syncfusion.UI.Xaml.TreeGrid.TreeGridNumericColumn()
            {
                MappingName = "Manpower",
                Width = 60,
                HeaderText = "Hrs",
                VerticalAlignment = VerticalAlignment.Center,
            });
            
            // Percentage is actual time over estimated time as set in LoadTask, so it can exceed
            // 100.
            Gantt.GanttGrid.Columns.Add(new Syncfusion.UI.Xaml.TreeGrid.TreeGridNumericColumn()
            {
                MappingName = "Percentage",
                Width = 40,
                HeaderText = "%",
                VerticalAlignment = VerticalAlignment.Center,
            });
            
            Gantt.GanttGrid.Columns.Add(new Syncfusion.UI.Xaml.TreeGrid.TreeGridDateTimeColumn()
            {
                MappingName = "FinishDate",
                Width = 70,
                HeaderText = "Due",
                VerticalAlignment = VerticalAlignment.Center,
            });



        }

        /// <summary>
        /// Fetches all three tables in one MultiQuery round trip. Kanbans are limited to those
        /// whose Closed date is unset (DateTime.MinValue) and, when Host.Master is set, to that
        /// job; they are sorted by due date then start date.
        /// </summary>
        private void LoadData()
        {
            MultiQuery query = new MultiQuery();

            var kanbanfilter = FilterBuilder.IsEqualTo<Kanban, DateTime>(Filter<Kanban>.Where(x => x.Closed), DateTime.MinValue);
            // Without a master job, open kanbans from all jobs are loaded.
            if (Host.Master != null)
                kanbanfilter = FilterBuilder.IsEqualTo<Kanban, Guid>(kanbanfilter.And(x => x.Job.ID), Host.Master.ID);

            query.Add(
                new QueryDef<Kanban>(
                    kanbanfilter,
                    Columns.None<Kanban>().Add(
                        x => x.ID,
                        x => x.Created,
                        x => x.DueDate,
                        x => x.Completed,
                        x => x.Description,
                        x => x.Summary,
                        x => x.Status,
                        x => x.Employee.ID,
                        x => x.Employee.Name,
                        x => x.Manager.ID,
                        x => x.Title,
                        x => x.Notes,
                        x => x.Number,
                        x => x.Attachments,
                        x => x.Type.Code,
                        x => x.StartDate,
                        x => x.EstimatedTime,
                        x => x.ActualTime,
                        x => x.Type.ID),
                    new SortOrder<Kanban>(x => x.DueDate, SortDirection.Ascending).ThenBy(x => x.StartDate, SortDirection.Ascending)),
                typeof(Kanban));

            // Without a master job, every stage is loaded, so strip lines span all jobs.
            var stagefilter = Host.Master != null
                ? FilterBuilder.IsEqualTo<JobStage, Guid>(Filter<JobStage>.Where(x => x.Job.ID), Host.Master.ID)
                : Filter.All<JobStage>();
            // Null columns and sort are passed, so stages come back in whatever order the query
            // returns them.
            query.Add(new QueryDef<JobStage>(stagefilter, null, null), typeof(JobStage));

            // Relationships are matched on Parent.ID, the job they were saved against in
            // Gantt_RelationshipEstablished.
            var relationshipfilter = Host.Master != null
                ? FilterBuilder.IsEqualTo<KanbanRelationship, Guid>(Filter<KanbanRelationship>.Where(x => x.Parent.ID), Host.Master.ID)
                : Filter.All<KanbanRelationship>();
            query.Add(
                new QueryDef<KanbanRelationship>(
                    relationshipfilter,
                    Columns.None<KanbanRelationship>().Add(
                        x => x.ID,
                        x => x.Predecessor.ID,
                        x => x.Successor.ID,
                        x => x.Type,
                        x => x.Parent.ID),
                    null),
                typeof(KanbanRelationship));

            // Results are read back by entity type only after the single Query call.
            query.Query();

            _kanbans = query.Get(typeof(Kanban));
            _stages = query.Get(typeof(JobStage));
            _relationships = query.Get(typeof(KanbanRelationship));
        }
        
        
        /// <summary>
        /// Rebuilds everything: load, milestones, filtered tasks, predecessor links, stage strip
        /// lines, milestone dates, then event subscriptions. Links must come after all tasks exist,
        /// and milestones are dated last because they depend on the range found while adding tasks
        /// and stages.
        /// </summary>
        public void Refresh()
        {
            // Set before any task is touched so Task_PropertyChanged ignores the date assignments
            // below.
            bLoading = true;
            
            using (new WaitCursor())
            {
                try
                {
                    LoadData();
                    
                    _tasks.Clear();

                    // Placeholder milestones dated today; they are moved to the real range once it
                    // is known, and stay on today when no task or stage is found.
                    GanttTask startTask = new GanttTask
                    {
                        StartDate = DateTime.Today,
                        FinishDate = DateTime.Today,
                        TaskName = "Start of Job",
                        IsMileStone = true
                    };
                    
                    
                    GanttTask finishTask = new GanttTask
                    {
                        StartDate = DateTime.Today,
                        FinishDate = DateTime.Today,
                        TaskName = "End of Job",
                        IsMileStone = true
                    };
                    
                    // Sentinels for the earliest start and latest finish; if nothing updates them
                    // the milestone dates are left alone.
                    DateTime minDue = DateTime.MaxValue;
                    DateTime maxDue = DateTime.MinValue;

                    _tasks.Add(startTask);
                    
                    
                    foreach(var row in _kanbans.Rows)
                    {
                        if (!Host.KanbanSettings.PlannerSettings.IncludeCompleted)
                        {
                            // A kanban with any Completed date is skipped unless completed tasks
                            // are requested.
                            if (!row.Get((Kanban c) => c.Completed).IsEmpty()) continue;
                        }

                        // FullGuid means all types; any other value needs an exact type match, so
                        // Guid.Empty keeps only kanbans without a type.
                        if (Host.KanbanSettings.PlannerSettings.SelectedType != CoreUtils.FullGuid)
                        {
                            if (row.Get((Kanban c) => c.Type.ID) !=
                                Host.KanbanSettings.PlannerSettings.SelectedType) continue;
                        }

                        GanttTask @gantt = new GanttTask();
                        LoadTask(row, gantt);
                        if (gantt.StartDate < minDue)
                            minDue = gantt.StartDate;
                        if (gantt.FinishDate > maxDue)
                            maxDue = gantt.FinishDate;
                        _tasks.Add(gantt);
                    }

                    _tasks.Add(finishTask);
                    

                    // Both ends are looked up among the shown tasks by kanban ID, so a
                    // relationship whose predecessor or successor was filtered out is skipped.
                    foreach (var row in _relationships.Rows)
                    {
                        var pred = _tasks.FirstOrDefault(x => x.ID == row.Get((KanbanRelationship c) => c.Predecessor.ID));
                        var succ = _tasks.FirstOrDefault(x => x.ID == row.Get((KanbanRelationship c) => c.Successor.ID));

                        if (pred != null && succ != null)
                        {
                            var typ = row.Get((KanbanRelationship x) => x.Type);

                            // Any stored type other than the three named ones becomes
                            // FinishFinish.
                            GanttTaskRelationship type = typ is GanttRelationshipType.StartStart ? GanttTaskRelationship.StartStart :
                                typ is GanttRelationshipType.StartFinish ? GanttTaskRelationship.StartFinish :
                                typ is GanttRelationshipType.FinishStart ? GanttTaskRelationship.FinishStart : GanttTaskRelationship.FinishFinish;
                            
                            // The link points at the predecessor's TaskId, which LoadTask sets to
                            // the kanban Number, so links resolve by number rather than by ID.
                            succ.Predecessor.Add(new Predecessor
                            {
                                GanttTaskIndex = pred.TaskId,
                                GanttTaskRelationship = type
                            });
                        }
                    }

                    List<StripLineInfo> lines = new List<StripLineInfo>();
                    
                    // Stage strip lines are zero-width markers. The first stage row also adds a
                    // "Start of Job" line at its StartDate; every stage adds a line named after it
                    // at its EndDate.
                    foreach (var row in _stages.Rows)
                    {
                        /*
                         * Insert an initial stripline for the start of the job
                         */
                        if (!lines.Any())
                        {
                            StripLineInfo start = new StripLineInfo();
                            start.Content = "Start of Job";
                            start.StartDate = row.Get((JobStage c) => c.StartDate);
                            start.EndDate = start.StartDate;
                            start.HorizontalContentAlignment = HorizontalAlignment.Center;
                            start.VerticalContentAlignment = VerticalAlignment.Center;
                            start.Background = Brushes.Gold;
                            start.RepeatBehavior = Repeat.None;
                            lines.Add(start);

                        }

                        StripLineInfo stripLine = new StripLineInfo();
                        stripLine.Content = row.Get((JobStage c) => c.Name);
                        stripLine.StartDate = row.Get((JobStage c) => c.EndDate);
                        stripLine.EndDate = stripLine.StartDate;
                        stripLine.HorizontalContentAlignment = HorizontalAlignment.Center;
                        stripLine.VerticalContentAlignment = VerticalAlignment.Center;
                        stripLine.Background = Brushes.Gold;
                        stripLine.RepeatBehavior = Repeat.None;

                        lines.Add(stripLine);

                        // Stage end dates widen the range, so the end milestone lands after the
                        // last stage even if no task reaches it.
                        if (stripLine.StartDate < minDue)
                            minDue = stripLine.StartDate;
                        if (stripLine.EndDate > maxDue)
                            maxDue = stripLine.EndDate;
                    }
                    
                    Gantt.StripLines = lines;
                    Gantt.ShowStripLines = true;

                    /*
                     * We want to use on-demand scheduling because it makes the experience faster logging and saving the gantt tasks afterwards
                     */
                    Gantt.UseOnDemandSchedule = true;

                    // Start milestone goes to the earliest task start or stage date, stripped to
                    // midnight.
                    if (minDue != DateTime.MaxValue)
                    {
                        startTask.StartDate = minDue.Date;
                        startTask.FinishDate = minDue.Date;
                    }

                    // Example: a task due on day D has FinishDate D 23:59:59.999 from LoadTask, so
                    // maxDue is that instant and the end milestone starts on day D+1.
                    if (maxDue != DateTime.MinValue)
                    {
                        finishTask.StartDate = maxDue.Date.AddDays(1);
                        finishTask.FinishDate = maxDue.AddDays(1);
                    }
                }
                finally
                {
                    // Cleared in finally so a failed load does not leave date edits permanently
                    // ignored.
                    bLoading = false;    
                }

                // Subscribed only after bLoading is cleared; if the load throws, this loop is not
                // reached and the new tasks stay unsubscribed.
                foreach (var gantt in _tasks)
                {
                    gantt.PropertyChanged += Task_PropertyChanged;
                }
            }
        }

        /// <summary>
        /// Copies one kanban row onto a GanttTask; used for new tasks in Refresh and AddTask_Click
        /// and to refresh an existing task after an edit.
        /// </summary>
        private void LoadTask(CoreRow row, GanttTask task)
        {
            // A kanban without a StartDate starts on its Created date.
            DateTime start = row.Get((Kanban x) => x.StartDate);
            if (start.IsEmpty())
                start = row.Get((Kanban x) => x.Created);
            
            // A zero estimate is treated as one hour so the task has a duration and percent has a
            // non-zero divisor.
            TimeSpan estimated = row.Get((Kanban x) => x.EstimatedTime);
            if (estimated.TotalMilliseconds == 0)
                estimated = TimeSpan.FromHours(1);
            
            TimeSpan actual = row.Get((Kanban x) => x.ActualTime);

            // Example: 30 minutes actual against a 2 hour estimate gives 1800000 * 100 / 7200000 =
            // 25.
            double percent = estimated.TotalMilliseconds != 0 ?
                actual.TotalMilliseconds * 100.0 / estimated.TotalMilliseconds :
                0;

            // TaskId holds the kanban Number, the key predecessor links use; ID holds the Guid
            // used to find the row in _kanbans.
            task.TaskId = row.Get((Kanban c) => c.Number);
            
            task.ID = row.Get((Kanban x) => x.ID);
            task.TaskName = $"{row.Get((Kanban c) => c.Number)} - {row.Get((Kanban x) => x.Title)}";
            task.StartDate = start.Date;
            // Example: due on day D gives D 23:59:59.999, so the bar covers the whole due day;
            // Task_PropertyChanged takes .Date to reverse this.
            task.FinishDate = row.Get((Kanban x) => x.DueDate).Date.AddDays(1).AddMilliseconds(-1);
            task.Manpower = estimated;
            task.Percentage = percent;
            task.IsMileStone = false;

            // Without an employee link, Resources is not assigned.
            Guid empid = row.EntityLinkID((Kanban x) => x.Employee) ?? Guid.Empty;
            if (empid != Guid.Empty)
            {
                // Resources are reused by employee Guid so every task for the same person shares
                // one GanttResource.
                GanttResource? resource = _resources.FirstOrDefault(x => ((GanttResource)x).Guid == empid) as GanttResource;

                if (resource == null)
                {
                    resource = new GanttResource()
                    {
                        ID = _resources.Count,
                        Guid = empid,
                        Name = row.Get((Kanban c) => c.Employee.Name)
                    };
                    _resources.Add(resource);
                }

                task.Resources = new ObservableCollection<Resource>
                {
                    resource
                };
            }
        }

        /// <summary>
        /// Writes user date changes back to the kanban. Only StartDate and FinishDate changes are
        /// handled, and nothing happens while bLoading is set or when the sender has no matching
        /// row.
        /// </summary>
        private void Task_PropertyChanged(object? sender, PropertyChangedEventArgs args)
        {
            if (bLoading) return;

            
            if (!(string.Equals(args.PropertyName, "StartDate") || string.Equals(args.PropertyName, "FinishDate")))
                return;
            
            // The row is found by kanban ID, and the Kanban object is built from the cached row,
            // not re-read from the server.
            var row = _kanbans.Rows.FirstOrDefault(r => r.Get((Kanban x) => x.ID) == ((GanttTask)sender).ID);
            var kanban = row?.ToObject<Kanban>();
            var task = sender as GanttTask;

            bool changed = false;
            if (task != null && kanban != null)
            {
                if (string.Equals(args.PropertyName, "FinishDate"))
                {
                    // Taking .Date turns the end-of-day FinishDate back into the due day.
                    kanban.DueDate = task.FinishDate.Date;
                    changed = true;
                }
                else if (string.Equals(args.PropertyName, "StartDate"))
                {
                    kanban.StartDate = task.StartDate.Date;
                    changed = true;
                }
            }

            if (changed)
            {
                // The cached row is updated too, so later edits and refreshes built from it see
                // the new dates.
                row.Set((Kanban x) => x.DueDate, kanban.DueDate.Date);
                row.Set((Kanban x) => x.StartDate, kanban.StartDate.Date);
                // The save callback ignores its result, so the chart does not react to a failed
                // save.
                new Client<Kanban>().Save(kanban, "Updated by Planner", (o, e) => { });
            }

        }
        
        

        /// <summary>
        /// Saves a link the user draws on the chart as a KanbanRelationship.
        /// </summary>
        private void Gantt_RelationshipEstablished(object sender, GanttRelationshipEstablishedEventArgs args)
        {
            GanttTask? predecessorTask = args.StartTask as GanttTask;
            GanttTask? successorTask = args.EndTask as GanttTask;

            // Milestones and non-task items cannot be linked; returning here stops the link from
            // being saved.
            if(predecessorTask is null || predecessorTask.IsMileStone)
                return;
            
            if(successorTask is null || successorTask.IsMileStone)
                return;
            
            // Parent is the master job, or Guid.Empty when there is none, which LoadData's Parent
            // filter uses to find it again.
            KanbanRelationship relationship = new KanbanRelationship()
            {
                Parent =
                {
                    ID = Host.Master?.ID ?? Guid.Empty
                }
            };
            relationship.Parent.Synchronise(Host.Master ?? new Job());
            relationship.Predecessor.ID = predecessorTask.ID;
            relationship.Successor.ID = successorTask.ID;
            // Reverse of the mapping in Refresh; any other relationship becomes FinishFinish.
            relationship.Type = args.Relationship switch
            {
                GanttTaskRelationship.StartStart => GanttRelationshipType.StartStart,
                GanttTaskRelationship.FinishStart => GanttRelationshipType.FinishStart,
                GanttTaskRelationship.StartFinish => GanttRelationshipType.StartFinish,
                _ => GanttRelationshipType.FinishFinish
            };

            // The row is added to the cache only once the save returns, so an immediate unlink may
            // not find it yet.
            new Client<KanbanRelationship>().Save(relationship, "", (o, e) =>
            {
                _relationships.LoadRow(relationship);
            });
        }
        
        /// <summary>
        /// Unlink is offered only when the first selected task has predecessors; the task is passed
        /// to the click handler through the menu item's Tag.
        /// </summary>
        private void GanttContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            GanttTask? selectedTask = Gantt.SelectedItems.FirstOrDefault() as GanttTask;
            UnlinkTaskMenu.IsEnabled = selectedTask != null && selectedTask.Predecessor.Any();
            UnlinkTaskMenu.Tag = selectedTask;
        }
        
        /// <summary>
        /// Removes every predecessor link of the tagged task: matching relationship rows are
        /// dropped from the cache and deleted in one call, then all links are cleared from the
        /// chart even if no saved row matched.
        /// </summary>
        private void UnlinkTaskMenu_Click(object? sender, RoutedEventArgs args)
        {
            var successor = (sender as MenuItem)?.Tag as GanttTask;
            if( successor == null)
                return;
            
            List<KanbanRelationship> deleted = new List<KanbanRelationship>();
            
            foreach (var link in successor.Predecessor)
            {
                // Links hold the predecessor's TaskId (kanban Number), so the predecessor is found
                // by number and then matched to rows by kanban ID.
                GanttTask? predecessor = _tasks.FirstOrDefault(x => x.TaskId == link.GanttTaskIndex);
                if (predecessor != null)
                {
                    foreach (var realrow in _relationships.Rows.Where(r =>
                                 r.Get((KanbanRelationship c) => c.Successor.ID).Equals(successor.ID) &&
                                 r.Get((KanbanRelationship c) => c.Predecessor.ID).Equals(predecessor.ID)).ToArray())
                    {
                        deleted.Add(realrow.ToObject<KanbanRelationship>());
                        _relationships.Rows.Remove(realrow);
                    }
                }
            }

            if (deleted.Any())
            {
                new Client<KanbanRelationship>().Delete(deleted, "",
                    (o, e) => { });
            }
            
            successor.Predecessor.Clear();            
        }
        
        private void EditTask_Click(object sender, RoutedEventArgs e)
        {
            DoEditTask();
        }

        /// <summary>
        /// Edits the first selected task's kanban in a dialog; on OK the cached row is refilled and
        /// the same GanttTask is updated in place by LoadTask.
        /// </summary>
        private void DoEditTask()
        {
            if(Gantt.SelectedItems.FirstOrDefault() is not GanttTask task)
                return;

            var row = _kanbans.Rows.FirstOrDefault(r => r.Get((Kanban x) => x.ID) == task.ID);
            if (row == null)
                return;
            var kanban = row.ToObject<Kanban>();
            if (DynamicGridUtils.EditEntity(kanban))
            {
                _kanbans.FillRow(row, kanban);
                LoadTask(row, task);
            }
            
        }
        /// <summary>
        /// Creates a kanban tied to the master job (or Guid.Empty), and adds it only if the edit
        /// dialog is confirmed.
        /// </summary>
        private void AddTask_Click(object sender, RoutedEventArgs e)
        {
            Kanban kanban = new Kanban
            {
                Job =
                {
                    ID = Host.Master?.ID ?? Guid.Empty
                }
            };
            kanban.Job.Synchronise(Host.Master ?? new Job());

            if (DynamicGridUtils.EditEntity(kanban))
            {
                var row = _kanbans.NewRow();
                _kanbans.FillRow(row, kanban);
                GanttTask task = new GanttTask();
                LoadTask(row, task);
                // The new task is appended after the end milestone, and the type and completion
                // filters are not applied until the next Refresh.
                _tasks.Add(task);
                // Subscribed by hand because Refresh's subscription loop only covers tasks it
                // built.
                task.PropertyChanged += Task_PropertyChanged;
            }
        }

        private void IncludeCompleted_Checked(object sender, RoutedEventArgs e)
        {
            // A null IsChecked is stored as false; the setting is saved and the chart rebuilt with
            // the new filter.
            Host.KanbanSettings.PlannerSettings.IncludeCompleted = IncludeCompleted.IsChecked.GetValueOrDefault();
            Host.SaveSettings();
            Refresh();
        }
    }
}
