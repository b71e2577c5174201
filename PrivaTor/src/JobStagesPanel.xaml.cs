/*
 * Shows one job's stages as a hierarchical Gantt chart and lets the user add, edit, delete, link,
 * import and export them. Refresh runs one query for the stages and stage relationships of Master
 * and caches both tables. It then clears and rebuilds the task tree: LoadStages nests tasks by
 * parent ID, and LoadRelationships attaches predecessor links. Most edits save through Client and
 * then call Refresh to rebuild from the server, while date drags, new links and unlinks save in
 * place and patch the cached tables instead. The cached tables are set only by Refresh, so
 * handlers that read them need Refresh to have run first.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using ObmeLor.Wpf;
using Microsoft.Win32;
using PRS.Shared;
using Syncfusion.Windows.Controls.Gantt;
using Syncfusion.XlsIO;
using Lucide = PRS.Shared.Lucide;
using IWorkbook = Syncfusion.XlsIO.IWorkbook;
using IWorksheet = Syncfusion.XlsIO.IWorksheet;
using net.sf.mpxj;
using net.sf.mpxj.reader;
using net.sf.mpxj.MpxjUtilities;

namespace PrivaTor;

public partial class JobStagesPanel:UserControl, IPanel<JobStage>, IMasterDetailControl<Job>
{
    /// <summary>
    /// Job whose stages are shown; when null, the queries and new records use Guid.Empty as the job
    /// ID.
    /// </summary>
    public Job? Master { get; set; }
    
    /// <summary>
    /// Gates Task_PropertyChanged, so date changes in the chart are written back only while this is
    /// true.
    /// </summary>
    public bool IsReady { get; set; }
    
    /// <summary>
    /// Relationship rows cached by the last Refresh; null until the first Refresh.
    /// </summary>
    private CoreTable _relationships;
    /// <summary>
    /// Stage rows cached by the last Refresh, sorted by StartDate; the lookups in the handlers
    /// search this table, not the server.
    /// </summary>
    private CoreTable _stages;
    
    /// <summary>
    /// Editor grid, created on the first DoEdit and then reused; while it is null, DataModel yields
    /// an empty ID list.
    /// </summary>
    private JobStagesGrid grid;

    private readonly ObservableCollection<Syncfusion.Windows.Controls.Gantt.Resource> _resources = new();

    /// <summary>
    /// Holds only the top-level tasks; child stages hang off GanttTask.Child, so lookups by ID must
    /// walk the tree with FindTask.
    /// </summary>
    private readonly ObservableCollection<GanttTask> _tasks = new();
    public JobStagesPanel()
    {
        InitializeComponent();

        // Bound once here; Refresh clears and refills the same collection rather than replacing
        // it, so this binding stays live.
        Gantt.ItemsSource = _tasks;
        Gantt.ResourceCollection = _resources;
        
        AddStage.Content = new Image() {Source = Lucide.circle_plus};
        EditStage.Content = new Image(){Source = Lucide.pencil};
        ImportFileImage.Source = Lucide.download;
        ExportFileImage.Source = Lucide.upload;
        DeleteStage.Content = new Image(){Source = Lucide.circle_x};
    }

    public Dictionary<string, object[]> Selected()
    {
        return new Dictionary<string, object[]>();
    }

    public string SectionName => "Job Stages";

    public DataModel DataModel(Selection selection)
    {
        // When no grid exists yet, ids is empty and the model filters on an empty list.
        var ids = grid?.ExtractValues(x => x.ID, selection).ToArray() ?? [];
        
        return new AutoDataModel<JobStage>(
            FilterBuilder.InList(Filter<JobStage>.Where(x => x.ID), ids));
    }
    
    public void Setup()
    {
        // All five stage buttons share the same edit permission on JobStage.
        AddStage.Visibility = Security.CanEdit<JobStage>() ? Visibility.Visible : Visibility.Collapsed;
        EditStage.Visibility = Security.CanEdit<JobStage>() ? Visibility.Visible : Visibility.Collapsed;
        ImportFile.Visibility = Security.CanEdit<JobStage>() ? Visibility.Visible : Visibility.Collapsed;
        ExportFile.Visibility = Security.CanEdit<JobStage>() ? Visibility.Visible : Visibility.Collapsed;
        DeleteStage.Visibility = Security.CanEdit<JobStage>() ? Visibility.Visible : Visibility.Collapsed;
    }
    
    public void CreateToolbarButtons(IPanelHost host)
    {
    }

    public void Shutdown(CancelEventArgs cancel)
    {
    }

    public void Refresh()
    {

        // Both queries go in one MultiQuery round trip; stages come back ordered by StartDate, so
        // siblings are added to the tree in start order.
        var mq = new MultiQuery();
        mq.Add(
            new QueryDef<JobStage>(FilterBuilder.IsEqualTo(Filter<JobStage>.Where(x => x.Job.ID), Master?.ID ?? Guid.Empty),
                null, new SortOrder<JobStage>(x => x.StartDate), null),
            typeof(JobStage));
        // Relationships are selected by their Parent link, which holds the job ID, as the creation
        // paths below set it.
        mq.Add(
            new QueryDef<JobStageRelationship>(FilterBuilder.IsEqualTo(Filter<JobStageRelationship>.Where(x => x.Parent.ID), Master?.ID ?? Guid.Empty), 
                null, null, null),
            typeof(JobStageRelationship));
        
        mq.Query();
        
        _stages = mq.Get(typeof(JobStage));
        _relationships = mq.Get(typeof(JobStageRelationship));

        // Guid.Empty selects the top-level stages, whose Parent link is empty; LoadRelationships
        // must run after this because it finds link ends in the built tree.
        _tasks.Clear();
        LoadStages(Guid.Empty);
        LoadRelationships();
    }

    public event DataModelUpdateEvent? OnUpdateDataModel;
    public void Heartbeat(TimeSpan time)
    {
    }

    /// <summary>
    /// Replaces the chart grid's default columns with five columns bound by MappingName to
    /// GanttTask properties; Manpower holds a TimeSpan built from the stage hours.
    /// </summary>
    private void Gantt_TemplateApplied(object sender, TemplateAppliedEventArgs args)
    {
        if (Gantt.GanttGrid != null)
        {
            Gantt.GanttGrid.RowHeaderWidth = 0;
            Gantt.GanttGrid.ShowRowHeader = false;
            Gantt.GanttGrid.Columns.Clear();

            Gantt.GanttGrid.Columns.Add(new Syncfusion.UI.Xaml.TreeGrid.TreeGridTextColumn()
            {
                MappingName = "TaskName",
                Width = 220,
                HeaderText = "Description"
            });
            
            Gantt.GanttGrid.Columns.Add(new Syncfusion.UI.Xaml.TreeGrid.TreeGridDateTimeColumn()
            {
                MappingName = "StartDate",
                Width = 70,
                HeaderText = "Start",

            });
            
            Gantt.GanttGrid.Columns.Add(new Syncfusion.UI.Xaml.TreeGrid.TreeGridNumericColumn()
            {
                MappingName = "Manpower",
                Width = 60,
                HeaderText = "Hrs",
            });
            
            Gantt.GanttGrid.Columns.Add(new Syncfusion.UI.Xaml.TreeGrid.TreeGridNumericColumn()
            {
                MappingName = "Percentage",
                Width = 40,
                HeaderText = "%",
            });
            
            Gantt.GanttGrid.Columns.Add(new Syncfusion.UI.Xaml.TreeGrid.TreeGridDateTimeColumn()
            {
                MappingName = "FinishDate",
                Width = 70,
                HeaderText = "Due",
            });
        }
    }
    
    /// <summary>
    /// Recursive depth-first build: every cached row whose Parent.ID equals parentid becomes a
    /// task, added under its parent or at top level, and then its own children load. For example,
    /// stage A with child B: LoadStages(Empty) adds A to _tasks, then LoadStages(A.ID) finds A with
    /// FindTask and adds B to A.Child.
    /// </summary>
    public void LoadStages(Guid parentid)
    {
        var stages = _stages.Rows.Where(r => r.Get((JobStage c) => c.Parent.ID).Equals(parentid));

        foreach (var stage in stages)
        {
            // For top-level rows no task matches Guid.Empty, so parent is null and the task goes
            // into _tasks.
            var parent = FindTask(_tasks, x => x.ID.Equals(parentid));

            
            GanttTask task = new GanttTask
            {
                TaskName = stage.Get((JobStage c) => c.Name),
                StartDate = stage.Get((JobStage c) => c.StartDate),
                FinishDate = stage.Get((JobStage c) => c.EndDate),
                Manpower = TimeSpan.FromHours(stage.Get((JobStage c) => c.TotalHours)),
                ID = stage.Get((JobStage c) => c.ID),
                TaskId = (int)stage.Get((JobStage c) => c.Sequence)
            };

            
            if (parent != null)
            {
                parent.Child.Add(task);
            }
            else
            {
                _tasks.Add(task);
            }
            
            LoadStages(task.ID);
        }
        
    }

    /// <summary>
    /// Pre-order depth-first search of the tasks and their Child trees; returns the first match, or
    /// null.
    /// </summary>
    private GanttTask? FindTask(IEnumerable<GanttTask> tasks, Func<GanttTask, bool> match)
    {
        foreach (var task in tasks)
        {
            if (match(task))
                return task;
            var found = FindTask(task.Child.OfType<GanttTask>(), match);
            if (found != null)
                return found;
        }
        return null;
    }

    /// <summary>
    /// Each relationship row is linked only when both its stages are present in the tree; rows with
    /// a missing end are skipped.
    /// </summary>
    private void LoadRelationships()
    {
        foreach (var row in _relationships.Rows)
        {
            var predecessor = FindTask(_tasks, x => x.ID == row.Get((JobStageRelationship c) => c.Predecessor.ID));
            var successor = FindTask(_tasks, x => x.ID == row.Get((JobStageRelationship c) => c.Successor.ID));

            if(predecessor is not null && successor is not null)
            {
                var relationshiptype = row.Get((JobStageRelationship x) => x.Type);

                // Any type other than the three finish-based ones maps to StartToStart.
                var type = relationshiptype switch
                {
                    GanttRelationshipType.FinishFinish => GanttTaskRelationship.FinishToFinish,
                    GanttRelationshipType.FinishStart => GanttTaskRelationship.FinishToStart,
                    GanttRelationshipType.StartFinish => GanttTaskRelationship.StartToFinish,
                    _ => GanttTaskRelationship.StartToStart,
                };
                
                
                // The link is stored on the successor and points at the predecessor by its TaskId
                // (the stage Sequence), not by its ID.
                successor.Predecessor.Add(new Predecessor()
                {
                    GanttTaskIndex = predecessor.TaskId,
                    GanttTaskRelationship = type
                });
            }
        }
    }

    /// <summary>
    /// Deletes the selected stage, all of its descendants, and every relationship touching any of
    /// them, then reloads.
    /// </summary>
    private void DeleteStage_Click(object sender, RoutedEventArgs e)
    {
        if(Gantt.SelectedItems.FirstOrDefault() is not GanttTask task)
        {
            MessageBox.Show("Selected Item is Null!");
            return;
        }
        
        var StagesToRemove = new List<Guid> { task.ID, };
        // Covers only the selected stage's own links; GetChildren adds the links of its
        // descendants.
        var RelationshipsToRemove = _relationships.Rows
            .Where(r => r.Get((JobStageRelationship c) => c.Predecessor.ID).Equals(task.ID) || r.Get((JobStageRelationship c) => c.Successor.ID).Equals(task.ID))
            .Select(r => r.Get((JobStageRelationship c) => c.ID))
            .ToList();
        
        GetChildren(task.ID, StagesToRemove, RelationshipsToRemove);

        var removestages = StagesToRemove.Select(x => new JobStage() { ID = x }).ToArray();
        var removeRelationships = RelationshipsToRemove.Select(x => new JobStageRelationship() { ID = x }).ToArray();
        
        new Client<JobStage>().Delete(removestages, "");
        new Client<JobStageRelationship>().Delete(removeRelationships, "");
        Refresh();
    }

    /// <summary>
    /// Recursively gathers the descendant stage IDs under taskid and their relationship IDs. The
    /// Contains checks keep both lists free of duplicates and skip children already gathered. For
    /// example, for root R with child C: R's links are already present, C is added, and then C's
    /// links join.
    /// </summary>
    private void GetChildren(Guid taskid, List<Guid> stages, List<Guid> relationships)
    {
        var children = _stages.Rows.Where(r => r.Get((JobStage c) => c.Parent.ID).Equals(taskid)).Select(r => r.Get((JobStage c) => c.ID));
        var relations = _relationships.Rows.Where(r => r.Get((JobStageRelationship c) => c.Predecessor.ID).Equals(taskid) || r.Get((JobStageRelationship c) => c.Successor.ID).Equals(taskid)).Select(r => r.Get((JobStageRelationship c) => c.ID));
        relationships.AddRange(relations.Where(x => !relationships.Contains(x)));
        foreach (var child in children.Where(x => !stages.Contains(x)).ToArray())
        {
            stages.Add(child);
            GetChildren(child, stages, relationships);
        }
    }
    
    private void AddStage_Click(object sender, RoutedEventArgs e)
    {
        // A new menu is built on each click; "Add Task to Stage" appears only when a task is
        // selected, because NewTaskClick needs a parent.
        ContextMenu menu = new ContextMenu();

        MenuItem AddStage = new MenuItem{ Header = "Add Stage to Job"};
        AddStage.Click += NewStage_Click;
        menu.Items.Add(AddStage);
        
        if (Gantt.SelectedItems.Any())
        {
            MenuItem AddTask = new MenuItem { Header = "Add Task to Stage" };
            AddTask.Click += NewTaskClick;
            menu.Items.Add(AddTask);
        }

        menu.IsOpen = true;
    }

    /// <summary>
    /// Opens the shared editor on one stage and reloads only when EditItems reports a change.
    /// </summary>
    private void DoEdit(JobStage stage)
    {
        if (grid == null)
        {
            using (new WaitCursor())
            {
                grid = new JobStagesGrid();
                // For a stage that has child rows in the cached table, StartDate, EndDate and
                // WorkDays are read-only; unsaved stages (empty ID) stay editable.
                grid.OnCustomiseEditor += (_, items, c, e) =>
                {
                    if (c.ColumnName.Equals("StartDate") || c.ColumnName.Equals("EndDate") || c.ColumnName.Equals("WorkDays"))
                    {
                        var item = items?.FirstOrDefault();
                        bool IsParent = item != null && item.ID != Guid.Empty && _stages.Rows.Any(r => r.Get((JobStage x) => x.Parent.ID) == item.ID);
                        
                        e.Editable = IsParent ? Editable.ReadOnly : Editable.Auto;
                    }
                };
            }
        }
        if (grid.EditItems([stage]))
        {
            Refresh();
        };
    }
    
    /// <summary>
    /// Creates a top-level stage with an empty Parent and today's dates, and hands it to the
    /// editor.
    /// </summary>
    private void NewStage_Click(object sender, RoutedEventArgs e)
    {
        var stage = new JobStage
        {
            Name = "New Stage",
            Job = { ID = Master?.ID??Guid.Empty }
        };
        
        // When there is no Master, a blank Job is used for the synchronise.
        stage.Job.Synchronise(Master ?? new Job());

        stage.StartDate = DateTime.Today;
        stage.EndDate = DateTime.Today;
        
        DoEdit(stage);
    }

    /// <summary>
    /// Creates a child stage under the selected task and opens it in the editor.
    /// </summary>
    private void NewTaskClick(object sender, RoutedEventArgs e)
    {
        if(Gantt.SelectedItems.FirstOrDefault() is not GanttTask parent)
        {
            MessageBox.Show("Selected Item is Null!");
            return;
        }
        
        // Makes sure the selected task still has a row in the cached table before it is used as a
        // parent.
        var Row = _stages.Rows.FirstOrDefault(r => r.Get((JobStage c) => c.ID).Equals(parent.ID));
        if (Row is null)
        {
            MessageBox.Show("Cannot find Parent!");
            return;
        }
        
        
        var stage = new JobStage
        {
            Name = "New Task",
            Job = { ID = Master?.ID ?? Guid.Empty },
            Parent = { ID = parent.ID },
            
        };
        
        stage.Job.Synchronise(Master);
        
        // A parent that already has children makes the new task start at the parent's finish;
        // otherwise it starts at the parent's start. For example, parent 1st–10th with no children
        // gives 1st–10th; with children it gives 10th–10th.
        stage.StartDate = _stages.Rows.Any(r => r.Get((JobStage c) => c.Parent.ID).Equals(parent.ID)) ? parent.FinishDate : parent.StartDate;
        stage.EndDate = parent.FinishDate;

        DoEdit(stage);
    }

    private void EditStage_Click(object sender, RoutedEventArgs e)
    {
        if(Gantt.SelectedItems.FirstOrDefault() is not GanttTask parent)
        {
            MessageBox.Show("Selected Item is Null!");
            return;
        }
        
        
        var Row = _stages.Rows.FirstOrDefault(r => r.Get((JobStage c) => c.ID).Equals(parent.ID));
        if (Row is null)
        {
            MessageBox.Show("Cannot find Stage!");
            return;
        }

        // The editor gets the full JobStage built from the cached row, not the chart task.
        DoEdit(Row.ToObject<JobStage>()!);
    }


    /// <summary>
    /// Replaces all of the job's stages and links with the tasks of a chosen .mpp file.
    /// </summary>
    private void ImportFile_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "Microsoft Project Files (*.mpp)|*.mpp" };

        if (dlg.ShowDialog() == true)
        {
            using (new WaitCursor())
            {
                // The project file is read and its stages built first; every existing stage and
                // relationship for the job is deleted, and the cached tables are emptied, only
                // once that succeeds.
                Progress.Show("Loading Project File (20%)");

                var StageArray = new List<JobStage>();
                var RelationshipArray = new List<JobStageRelationship>();

                ProjectFile file;
                try
                {
                    var reader = new UniversalProjectReader();

                    file = reader.read(dlg.FileName);

                    Progress.SetMessage("Loading Stages (50%)");
                    foreach (net.sf.mpxj.Task task in file.getTasks())
                    {
                        // Sequence holds the file's task ID and is the key that later matches
                        // parents and relationship ends within StageArray.
                        var stage = new JobStage
                        {
                            Name = task.getName(),
                            StartDate = task.getStart().ToDateTime().Date,
                            EndDate = task.getFinish().ToDateTime().Date,
                            Sequence = task.getID().longValue()
                        };

                        stage.Job.ID = Master?.ID ?? Guid.Empty;
                        stage.Job.Synchronise(Master);

                        StageArray.Add(stage);
                    }
                }
                catch (Exception ex)
                {
                    Progress.Close();
                    MessageBox.Show("Error reading project file!\n\n" + ex.Message);
                    return;
                }

                Progress.SetMessage("Clearing Old Stages");
                // Deletes whatever the last Refresh cached, so the cache must be current for the
                // old stages to be cleared fully.
                var stages = _stages.Rows.Select(x => x.ToObject<JobStage>()).ToArray();
                new Client<JobStage>().Delete(stages, "Deleting Due to Import");
                _stages.Rows.Clear();
                var relationships = _relationships.Rows.Select(x => x.ToObject<JobStageRelationship>()).ToArray();
                new Client<JobStageRelationship>().Delete(relationships, "Deleting Due to Import");
                _relationships.Rows.Clear();

                if (StageArray.Any())
                {
                    // The stages are saved before the link pass, which copies stage IDs into
                    // Parent and relationship links.
                    new Client<JobStage>().Save(StageArray, "Imported From File");
                }
                

                Progress.SetMessage("Building Links (80%)");

                foreach (net.sf.mpxj.Task task in file.getTasks())
                {
                    // The stage is matched by Sequence, so the file's task IDs must be unique for
                    // each stage to get the right links.
                    var stage = StageArray.FirstOrDefault(x => x.Sequence.Equals(task.getID().longValue()));

                    if (task.getParentTask() != null)
                    {
                        var parent = StageArray.FirstOrDefault(x => x.Sequence.Equals(task.getParentTask().getID().longValue()));
                        if (parent is not null)
                        {
                            stage.Parent.ID = parent.ID;
                        }
                    }

                    // Header status comes from whether the file task has children.
                    stage.IsHeader = task.hasChildTasks();

                    // Work duration is copied as a raw number, in whatever unit the file records
                    // it.
                    stage.TradesHours = task.getWork().getDuration();

                    if (task.getPredecessors() is not null && !task.getPredecessors().isEmpty())
                    {
                        foreach (var rel in task.getPredecessors().ToIEnumerable<Relation>().ToArray())
                        {
                            // The relation's target becomes the predecessor and its source the
                            // successor; links whose ends are not in StageArray are dropped.
                            var predecessor = StageArray.FirstOrDefault(x => x.Sequence.Equals(rel.getTargetTask().getID().longValue()));
                            var successor = StageArray.FirstOrDefault(x => x.Sequence.Equals(rel.getSourceTask().getID().longValue()));

                            if (successor is not null && predecessor is not null)
                            {
                                var relationship = new JobStageRelationship();

                                relationship.Parent.ID = Master?.ID ?? Guid.Empty;
                                relationship.Parent.Synchronise(Master ?? new());

                                relationship.Predecessor.ID = predecessor.ID;
                                relationship.Successor.ID = successor.ID;

                              
                                // Any relation type other than the three finish-based ones maps to
                                // StartStart.
                                relationship.Type = rel.getType() == RelationType.FINISH_FINISH ? GanttRelationshipType.FinishFinish :
                                    rel.getType() == RelationType.FINISH_START ? GanttRelationshipType.FinishStart :
                                    rel.getType() == RelationType.START_FINISH ? GanttRelationshipType.StartFinish :
                                    GanttRelationshipType.StartStart;
                                
                                // The lag is cast to int, dropping any fractional part.
                                relationship.Offset = (int)rel.getLag().getDuration();
                                
                                RelationshipArray.Add(relationship);
                            }
                        }
                    }
                }

                // This second save writes only the stages the link pass changed.
                if (StageArray.Any(x => x.IsChanged()))
                {
                    new Client<JobStage>().Save(StageArray.Where(x => x.IsChanged()), "");
                }
                if (RelationshipArray.Any())
                {
                    new Client<JobStageRelationship>().Save(RelationshipArray, "Imported from Project File");
                }
                Progress.Close();
            }
            // Reached after the progress window closes; Refresh rebuilds the chart from the newly
            // saved rows.
            MessageBox.Show("Project File Imported Successfully!");
            Refresh();
        }
    }
    
    private void ExportFile_Click(object sender, RoutedEventArgs e)
    {
        SaveFileDialog dlg = new SaveFileDialog { Filter = "Excel Files (*.xlsx)|*.xlsx", FileName = "Project Plan" };

        if (dlg.ShowDialog() == true)
        {
            // FilterIndex is one-based; index 1 is the spreadsheet filter set above.
            switch (dlg.FilterIndex)
            {
                case 1:
                    ExportToExcel(dlg.FileName);
                    break;
                case 2:
                    ExportToProject(dlg.FileName);
                    break;
                default:
                    MessageBox.Show($"Unknown Filter Index: {dlg.FilterIndex}");
                    break;
            }
        }
    }
    

    

    private void ExportToProject(string filename)
    {
        MessageBox.Show("Not Yet Implemented");
    }
    
    /// <summary>
    /// Adds one to level for each valid Parent link while it walks up the cached rows. Starting
    /// from 1, a top-level stage stays at 1, a child reaches 2 and a grandchild reaches 3. The walk
    /// stops at an invalid link or when the parent row is not found.
    /// </summary>
    private void GetLevel(CoreRow row, ref int level)
    {
        if(row is null || !Entity.IsEntityLinkValid<JobStage, JobStageLink>(x => x.Parent, row)) return;
        
        level++;

        var parentrow = _stages.Rows.FirstOrDefault(r => r.Get((JobStage c) => c.ID).Equals(row.Get((JobStage c) => c.Parent.ID)));
        
        GetLevel(parentrow, ref level);
    }
    /// <summary>
    /// Writes a sheet with headers in row 1 and each stage in row Index+2. The name sits in the
    /// column equal to the stage's depth, so indentation is shown by column. The dates follow in
    /// the two columns after the deepest level. For example, with maxlevel 3, names go in columns
    /// 1–3, start in 4 and finish in 5.
    /// </summary>
    private void ExportToExcel(string filename)
    {
        ExcelEngine excelEngine = new ExcelEngine();
        IApplication application = excelEngine.Excel;
        IWorkbook sheets = excelEngine.Excel.Workbooks.Add();
        sheets.Version = ExcelVersion.Excel2007;
        IWorksheet worksheet = sheets.Worksheets[0];

        worksheet.Name = "Project Planning";

        int maxlevel = 1;

        foreach (var row in _stages.Rows)
        {
            int level = 1;
            GetLevel(row, ref level);
            if (level > maxlevel)
            {
                maxlevel = level;
            }
            // Each name is written now; the date columns depend on maxlevel, which is known only
            // after this pass ends.
            worksheet.Range[row.Index + 2, level].Value2 = row.Get((JobStage c) => c.Name);
        }

        foreach (var row in _stages.Rows)
        {
            worksheet.Range[row.Index + 2, maxlevel + 1].Value2 = $"{row.Get((JobStage c) => c.StartDate):dd/MM/yyyy}";
            worksheet.Range[row.Index + 2, maxlevel + 2].Value2 = $"{row.Get((JobStage c) => c.EndDate):dd/MM/yyyy}";
        }


        // Columns before the deepest level are narrowed to 2, so they act as indents; the deepest
        // name column gets 30.
        for (int i = 1; i < maxlevel; i++)
        {
            worksheet.SetColumnWidth(i, 2);
        }

        worksheet.SetColumnWidth(maxlevel, 30);
        worksheet.SetColumnWidth(maxlevel + 1, 12);
        worksheet.SetColumnWidth(maxlevel + 2, 12);
        worksheet.Range[1, 1].Text = "Stage Description";
        worksheet.Range[1, maxlevel + 1].Text = "Start Date";
        worksheet.Range[1, maxlevel + 2].Text = "Finish Date";
      

        // Each used row is 5 taller than its current height and centred vertically.
        foreach (var Row in worksheet.UsedRange.Rows)
        {
            Row.RowHeight = Row.RowHeight + 5;
            Row.VerticalAlignment = ExcelVAlign.VAlignCenter;
        }

        try
        {
            sheets.SaveAs(filename, ExcelSaveType.SaveAsXLS);

            // Opens the saved file with the shell's default handler.
            Process.Start(new ProcessStartInfo(filename) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error saving spreadsheet!\n\n" + ex.Message);
        }
    }


    /// <summary>
    /// Writes a start or finish date dragged in the chart back to its stage, without a reload.
    /// </summary>
    private void Task_PropertyChanged(object sender, PropertyChangedEventArgs args)
    {
        if (!IsReady)
        {
            return;
        }

        if (!string.Equals(args.PropertyName, "StartDate") && !string.Equals(args.PropertyName, "FinishDate"))
        {
            return;
        }

        if (sender is not GanttTask task)
        {
            return;
        }

        CoreRow? Row = _stages.Rows.FirstOrDefault(r => r.Get((JobStage x) => x.ID) == task.ID);
        if (Row is null)
        {
            return;
        }

        // Only one date changes per event, but both cached columns are written so the row matches
        // the saved stage; times are stripped with Date.
        var stage = Row?.ToObject<JobStage>();

        bool updated = false;
        
        if (string.Equals(args.PropertyName, "FinishDate"))
        {
            stage.EndDate = task.FinishDate.Date;
            updated = true;
        }
        else if (string.Equals(args.PropertyName, "StartDate"))
        {
            stage.StartDate = task.StartDate.Date;
            updated = true;
        }

        if (updated)
        {
            Row.Set((JobStage x) => x.EndDate, stage.EndDate.Date);
            Row.Set((JobStage x) => x.StartDate, stage.StartDate.Date);
            // The save runs with an empty callback, and the chart is not rebuilt afterwards.
            new Client<JobStage>().Save(stage, "Updated by Planner", (o, e) =>{});
        }
    }

    /// <summary>
    /// Saves a link drawn in the chart as a JobStageRelationship owned by the job.
    /// </summary>
    private void Gantt_RelationshipEstablished(object sender, GanttRelationshipEstablishedEventArgs args)
    {
        // Links to or from milestones, or between non-GanttTask items, are refused.
        if (args.StartTask is not GanttTask start || start.IsMileStone)
        {
            return;
        }

        if (args.EndTask is not GanttTask end || end.IsMileStone)
        {
            return;
        }

        var relationship = new JobStageRelationship();
        relationship.Parent.ID = Master?.ID ?? Guid.Empty;
        relationship.Parent.Synchronise(Master ?? new());
        relationship.Predecessor.ID = start.ID;
        relationship.Successor.ID = end.ID;


        // Any relationship other than the three finish-based ones is stored as StartStart.
        relationship.Type = args.Relationship == GanttTaskRelationship.FinishToFinish ? GanttRelationshipType.FinishFinish :
            args.Relationship == GanttTaskRelationship.FinishToStart ? GanttRelationshipType.FinishStart :
            args.Relationship == GanttTaskRelationship.StartToFinish ? GanttRelationshipType.StartFinish :
            GanttRelationshipType.StartStart;

        new Client<JobStageRelationship>().Save(relationship, "", (o, e) =>
        {
            // The saved row is added to the cached table so that UnlinkTaskMenu_Click can find and
            // delete it without a Refresh.
            _relationships.LoadRow(relationship);
        });
    }

    /// <summary>
    /// Enables Unlink only for a selected task that has predecessors, and passes that task to the
    /// click handler through Tag.
    /// </summary>
    private void GanttContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        var selected = Gantt.SelectedItems.FirstOrDefault() as GanttTask;
        UnlinkTaskMenu.IsEnabled = selected is not null && selected.Predecessor.Any();
        UnlinkTaskMenu.Tag = selected;
    }

    /// <summary>
    /// Removes every predecessor link of the tagged task. Each link's GanttTaskIndex is resolved
    /// back to a task by TaskId, and the matching cached rows are collected and removed. Those rows
    /// are deleted on the server with an empty callback, and the chart links are cleared whether or
    /// not any rows matched.
    /// </summary>
    private void UnlinkTaskMenu_Click(object sender, RoutedEventArgs e)
    {
        var successor = (sender as MenuItem)?.Tag as GanttTask;

        if (successor is null)
        {
            return;
        }
        var links = new List<JobStageRelationship>();
        foreach (var link in successor.Predecessor)
        {
            var predecessor = FindTask(_tasks, x => x.TaskId == link.GanttTaskIndex);

            if (predecessor != null)
            {
                foreach (var r in _relationships.Rows.Where(
                             r => r.Get((KanbanRelationship c) => c.Successor.ID).Equals(successor.ID) &&
                                  r.Get((KanbanRelationship c) => c.Predecessor.ID).Equals(predecessor.ID)).ToArray())
                {
                    links.Add(r.ToObject<JobStageRelationship>());
                    _relationships.Rows.Remove(r);
                }
            }
        }

        if (links.Any())
        {
            new Client<JobStageRelationship>().Delete(links, "", (o, e) =>
            {
                
            });
        }

        successor.Predecessor.Clear();
    }

    /// <summary>
    /// Double-click opens the editor for the selected stage; it does nothing when nothing is
    /// selected or no cached row matches.
    /// </summary>
    private void GanttGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if(Gantt.SelectedItems.FirstOrDefault() is not GanttTask parent)
        {
            return;
        }
        
        var row = _stages.Rows.FirstOrDefault(r => r.Get((Kanban c) => c.ID) == parent.ID);
        var page = row?.ToObject<JobStage>();
        if (page is not null)
        {
            DoEdit(page);
        }
    }

    /// <summary>
    /// Same lookup and edit as a double-click, reached from a menu item.
    /// </summary>
    private void EditTask_Click(object sender, RoutedEventArgs e)
    {
        if(Gantt.SelectedItems.FirstOrDefault() is not GanttTask parent)
        {
            return;
        }
        
        var row = _stages.Rows.FirstOrDefault(r => r.Get((Kanban c) => c.ID) == parent.ID);
        var page = row?.ToObject<JobStage>();
        if (page is not null)
        {
            DoEdit(page);
        }
    }
}
