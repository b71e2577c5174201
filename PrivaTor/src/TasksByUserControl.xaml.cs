/*
 * Shows tasks as a board with one column per selected employee and one band per task status,
 * filled from task-subscriber records. Setup loads employees, teams and team memberships, then
 * restores team, employee, toolbar and layout state from the host's user settings. Refresh queries
 * subscribers and their tasks, rebuilds the column headers and status bands, and caches the models
 * in AllTasks. FilterKanbans then narrows that cache by type and search text and places each task
 * into its employee/status bucket, rebuilding SelectedTasks from each model's Checked flag.
 * Dropping tasks on a bucket reassigns and restatuses them and reloads only those tasks; most
 * handlers do nothing until IsReady is set.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using PRS.Shared;
using Syncfusion.Windows.Tools.Controls;
using Lucide = PRS.Shared.Lucide;
using Color = System.Drawing.Color;

namespace PrivaTor;

public partial class TasksByUserControl : INotifyPropertyChanged, ITaskControl
{
    /// <summary>
    /// Backing field for Mode; the setter raises PropertyChanged so bound XAML follows changes made
    /// from the view type selector.
    /// </summary>
    private KanbanViewMode _mode;

    public KanbanViewMode Mode
    {
        get => _mode;
        set
        {
            _mode = value;
            OnPropertyChanged();
        }
    }

    public TasksByUserModel Model { get; set; } = new();

    /// <summary>
    /// Checked tasks used by drag/drop, menus and export. FilterKanbans rebuilds it from the
    /// Checked flag of tasks that stay visible, and SelectTask toggles entries in it.
    /// </summary>
    private readonly List<TaskModel> SelectedTasks = [];

    /// <summary>
    /// Every model from the last load, sorted by due date, so type and search filtering can run
    /// locally without a new query.
    /// </summary>
    private List<TaskModel> AllTasks { get; set; } = [];

    public TasksByUserControl() => InitializeComponent();

    #region INotifyPropertyChanged

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    #endregion

    #region Employees & Teams

    /// <summary>
    /// Fallback header image for employees that have no thumbnail.
    /// </summary>
    private static readonly ImageSource? anonymous = Lucide.user;

    /// <summary>
    /// Top-to-bottom order of the status bands; ReloadColumns drops Completed when completed tasks
    /// are excluded.
    /// </summary>
    private static readonly KanbanStatus[] _statusOrder =
    [
        KanbanStatus.Open,
        KanbanStatus.InProgress,
        KanbanStatus.Waiting,
        KanbanStatus.Completed
    ];

    /// <summary>
    /// Built from EmployeeTeam rows, so an employee in two teams appears under both team keys.
    /// </summary>
    private ILookup<Guid, Guid> TeamEmployees = null!;// all owned employees for a team
    private Dictionary<Guid, EmployeeModel> Employees = null!;

    /// <summary>
    /// Runs the employee, team and membership queries in a single QueryMultiple call. Must run
    /// before PopulateEmployees, GetKanbanSubscriberFilter and ReloadColumns, which all read
    /// Employees or TeamEmployees.
    /// </summary>
    private void LoadEmployees()
    {
        var ret = Client.QueryMultiple(
            new KeyedQueryDef<Employee>(
                LookupFactory.DefineFilter<Employee>(),
                Columns.None<Employee>().Add(x => x.ID).Add(x => x.Name).Add(x => x.Thumbnail.ID),
                new SortOrder<Employee>(x => x.Name)),
            new KeyedQueryDef<Team>(
                LookupFactory.DefineFilter<Team>(),
                Columns.None<Team>().Add(x => x.ID).Add(x => x.Name),
                new SortOrder<Team>(x => x.Name)),
            new KeyedQueryDef<EmployeeTeam>(
                LookupFactory.DefineFilter<EmployeeTeam>(),
                Columns.None<EmployeeTeam>().Add(x => x.Employee.ID).Add(x => x.Team.ID)));

        TeamEmployees = ret.GetObjects<EmployeeTeam>().ToLookup(x => x.Team.ID, x => x.Employee.ID);
        Employees = ret.GetObjects<Employee>().ToDictionary(x => x.ID,
            x => new EmployeeModel(x.ID, x.Name, x.Thumbnail.ID, null));
        var teams = ret.GetObjects<Team>().ToDictionary(x => x.ID, x => x.Name);

        // Teams are bound as Guid/name pairs, which is why PopulateEmployees and SaveSettings cast
        // SelectedItems back to KeyValuePair<Guid, string>.
        SelectedTeams.ItemsSource = teams;
        foreach (var team in Host.KanbanSettings.UserSettings.SelectedTeams)
        {
            var kvp = teams.FirstOrDefault(x => x.Key == team);
            SelectedTeams.SelectedItems.Add(kvp);
        }
    }

    /// <summary>
    /// True while PopulateEmployees changes the employee selection in code, so
    /// SelectedEmployees_ItemChecked does not save and refresh once per added item.
    /// </summary>
    private bool bPopulating = false;

    /// <summary>
    /// Lists only the members of the checked teams and re-checks saved employees that are still in
    /// that list. For example, teams {e1,e2} and {e2,e3} give [e1,e2,e3], and a saved e4 is not
    /// restored.
    /// </summary>
    private void PopulateEmployees()
    {
        bPopulating = true;

        try
        {
            var availableemployees = new List<Guid>();
            // Each member ID is added only once even when the employee belongs to several checked
            // teams.
            foreach (var kvp in SelectedTeams.SelectedItems.Cast<KeyValuePair<Guid, string>>())
            {
                availableemployees.AddRange(TeamEmployees[kvp.Key].Where(x => !availableemployees.Contains(x)));
            }

            // The Where is lazy and reads availableemployees, which is fully built by this point.
            SelectedEmployees.ItemsSource = Employees.Where(x => availableemployees.Contains(x.Key));

            // Cleared first so checks on employees who are no longer listed do not remain.
            SelectedEmployees.SelectedItems.Clear();
            foreach (var employee in Host.KanbanSettings.UserSettings.SelectedEmployees
                                     .Where(availableemployees.Contains))
            {
                SelectedEmployees.SelectedItems.Add(Employees.FirstOrDefault(x => Equals(x.Key, employee)));
            }
        }
        catch (Exception _)
        {
            // Ignored
        }

        bPopulating = false;
    }

    #endregion

    #region Toolbar

    private void SetupToolbar()
    {
        // Without this permission the checkbox is hidden and forced on, so completed tasks are
        // always shown.
        IncludeCompleted.Visibility = Security.IsAllowed<CanHideTaskCompletedColumn>() ? Visibility.Visible : Visibility.Collapsed;
        IncludeCompleted.IsChecked = IncludeCompleted.Visibility == Visibility.Visible ? Host.KanbanSettings.UserSettings.IncludeCompleted : true;

        IncludeObserved.IsChecked = Host.KanbanSettings.UserSettings.IncludeObserved;
        IncludeManaged.IsChecked = Host.KanbanSettings.UserSettings.IncludeManaged;
    }

    private void PopulateKanbanTypes()
    {
        // The empty first entry means no type filter, because FilterKanbans filters only when
        // SelectedItem is a KanbanType.
        TaskType.Items.Add("");
        foreach(var kanbanType in Host.KanbanTypes)
            TaskType.Items.Add(kanbanType);
    }

    #endregion

    #region Control

    /// <summary>
    /// Order matters: LoadEmployees fills the lookups and team selection that PopulateEmployees
    /// reads. Handlers ignore the events these steps raise until IsReady is set.
    /// </summary>
    public void Setup()
    {
        SetupToolbar();
        SplitPanel.AnchorWidth = Host.KanbanSettings.UserSettings.AnchorWidth;
        TeamsRow.Height = new GridLength(Host.KanbanSettings.UserSettings.TeamsHeight);
        LoadEmployees();
        PopulateEmployees();
        PopulateViewTypes();
        PopulateKanbanTypes();

        FilterButton.SetSettings(Host.KanbanSettings.Filters, false);
    }

    private void TaskPanelFilterButton_OnFilterRefresh()
    {
        Refresh();
    }

    private void FilterButton_OnFiltersSelected(DynamicGridSelectedFilterSettings filters)
    {
        Host.KanbanSettings.Filters = filters;
        Host.SaveSettings();
    }

    /// <summary>
    /// These flags change the server-side subscriber filter, so the settings are saved before
    /// Refresh reads them back from UserSettings.
    /// </summary>
    private void IncludeCompleted_Checked(object sender, RoutedEventArgs e)
    {
        if (!IsReady) return;
        SaveSettings();
        Refresh();
    }

    private void IncludeObserved_Checked(object sender, RoutedEventArgs e)
    {
        if (!IsReady) return;
        SaveSettings();
        Refresh();
    }

    private void IncludeManaged_Checked(object sender, RoutedEventArgs e)
    {
        if (!IsReady) return;
        SaveSettings();
        Refresh();
    }

    /// <summary>
    /// Type and search filtering only re-bucket the cached AllTasks and do not query again.
    /// </summary>
    private void TaskType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsReady) return;
        FilterKanbans();
    }

    /// <summary>
    /// Re-filters on every key release, with no IsReady check.
    /// </summary>
    private void Search_KeyUp(object sender, KeyEventArgs e)
    {
        FilterKanbans();
    }

    #endregion

    #region Layout

    /// <summary>
    /// Keeps subscriptions whose task is not closed (Closed equals DateTime.MinValue) and that are
    /// either non-private or belong to the current employee. Limits them to the host's master job
    /// when there is one and to the saved selected employees, then applies the three Include flags.
    /// Any additional filter is combined in front of the result.
    /// </summary>
    private Filter<KanbanSubscriber> GetKanbanSubscriberFilter(Filter<KanbanSubscriber>? additional = null)
    {
        var base_filter = FilterBuilder.IsEqualTo(Filter<KanbanSubscriber>.Where(c => c.Kanban.Closed), DateTime.MinValue);
        var other_filter = FilterBuilder.IsEqualTo(Filter<KanbanSubscriber>.Where(x => x.Kanban.Private), false);
        // With no current employee, only the non-private condition applies.
        if (App.EmployeeID != Guid.Empty)
        {
            other_filter = FilterBuilder.IsEqualTo(other_filter.Or(x => x.Employee.ID), App.EmployeeID);
        }

        base_filter.And(other_filter);

        if (Host.Master is not null)
        {
            base_filter = FilterBuilder.IsEqualTo(base_filter.And(c => c.Kanban.Job.ID), Host.Master.ID);
        }

        // Only saved IDs that exist in Employees reach the InList filter.
        var filtered_employees = Employees.Where(x =>
            Host.KanbanSettings.UserSettings.SelectedEmployees.Contains(x.Key));
        
        base_filter = FilterBuilder.InList(base_filter.And(c => c.Employee.ID), 
            filtered_employees.Select(x => x.Key).ToArray());

        if (!Host.KanbanSettings.UserSettings.IncludeCompleted)
        {
            base_filter = base_filter.And(FilterBuilder.IsEqualTo(Filter<KanbanSubscriber>.Where(x => x.Kanban.Completed), DateTime.MinValue));
        }

        if (!Host.KanbanSettings.UserSettings.IncludeObserved)
        {
            // Observed off: keeps a subscription only if the subscriber is its manager or
            // assignee, which drops observer-only rows.
            base_filter = base_filter.And(FilterBuilder.IsEqualTo(FilterBuilder.IsEqualTo(Filter<KanbanSubscriber>.Where(x => x.Manager), true)
                .Or(x => x.Assignee), true));
        }

        if (!Host.KanbanSettings.UserSettings.IncludeManaged)
        {
            // Managed off: keeps rows where the subscriber is not the manager or is the assignee.
            // For example, Manager=true with Assignee=false is dropped, but Manager=true with
            // Assignee=true stays.
            base_filter = base_filter.And(FilterBuilder.IsEqualTo(FilterBuilder.IsEqualTo(Filter<KanbanSubscriber>.Where(x => x.Manager), false)
                .Or(x => x.Assignee), true));
        }
        
        // The caller's filter, such as the task-ID list used after a drop, narrows the standard
        // filter and does not replace it.
        return additional is not null ? additional.And(base_filter) : base_filter;
    }

    /// <summary>
    /// Rebuilds the employee headers and the status bands, with one bucket per employee in each
    /// band. Notifications are suppressed during the bulk Clear and Add, and each band's Collapsed
    /// state is carried over by status.
    /// </summary>
    private void ReloadColumns()
    {
        Model.SectionHeaders.SupressNotification = true;
        Model.SectionHeaders.Clear();

        // The ContainsKey filter must come before OrderBy, because Employees[x] would throw for a
        // saved ID that no longer exists.
        var ids = Host.KanbanSettings.UserSettings.SelectedEmployees
            .Where(x => Employees.ContainsKey(x))
            .OrderBy(x => Employees[x].Name)
            .ToArray();

        // Recycle Category UI Collapsed state
        var current = Model.Categories.ToDictionary(x => x.Status, x => x);

        // The columns follow employee names alphabetically, not the order in which they were
        // saved.
        foreach (var employeeID in ids)
        {
            if(!Employees.TryGetValue(employeeID, out var employee))
                continue;
            
            Model.SectionHeaders.Add(new TasksByUserEmployeeHeader(employeeID, employee.Name, employee.Image ?? anonymous, Model));
        }

        Model.SectionHeaders.SupressNotification = false;


        Model.Categories.SupressNotification = true;
        Model.Categories.Clear();
        foreach (var status in _statusOrder)
        {
            if (status == KanbanStatus.Completed && !Host.KanbanSettings.UserSettings.IncludeCompleted)
                continue;

            // A band keeps the Collapsed state of the previous band with the same status; a new
            // band starts expanded.
            var category = new TasksByUserCategory(status, current.GetValueOrDefault(status)?.Collapsed ?? false);
            foreach (var employeeID in ids)
            {
                if(!Employees.TryGetValue(employeeID, out _))
                    continue;

                var employeeCategory = new TasksByUserEmployeeCategory(employeeID, status) ;
                
                category.EmployeeCategoryDictionary[employeeID] = employeeCategory;
                
                // The header always exists, because headers were added above from the same ids
                // list. Each bucket's CollectionChanged handler then updates that header whenever
                // tasks are added to or cleared from the bucket.
                var header = Model.SectionHeaders.First(x => x.EmployeeID == employeeID);
                
                //Update the Header's project list whenever the Colum's Project List changes
                employeeCategory.Tasks.CollectionChanged += (s, e) =>
                {
                    header.UpdateTasks();
                };
            }

            Model.Categories.Add(category);
        }

        Model.Categories.SupressNotification = false;
    }

    /// <summary>
    /// Shared by the task query and by the export form's field list.
    /// </summary>
    private static Columns<Kanban> GetKanbanColumns()
    {
        return Columns.None<Kanban>().Add(x => x.ID, x => x.DueDate, x => x.Completed, x => x.Description,
            x => x.Summary, x => x.Status, x => x.Employee.ID, x => x.Employee.Name, x => x.Manager.ID, x => x.Manager.Name,
            x => x.Notes, x => x.Title, x => x.Job.ID, x => x.Job.JobNumber, x => x.Job.Name, x => x.Type.ID, x => x.Type.Code,
            x => x.Number, x => x.Attachments, x => x.Locked, x => x.EstimatedTime);
    }

    /// <summary>
    /// Loads matching subscriptions sorted by due date, plus the full tasks whose IDs are in that
    /// subscriber query, in a single QueryMultiple call. Each subscriber's Kanban is filled from
    /// its loaded task, and subscribers whose task did not come back are dropped. A task with
    /// several selected subscribers yields one row per subscriber, so it can appear in several
    /// columns.
    /// </summary>
    private IEnumerable<KanbanSubscriber> LoadSubscribers(Filter<KanbanSubscriber>? filter = null)
    {
        filter = GetKanbanSubscriberFilter(filter);

        var subscriberquery = new KeyedQueryDef<KanbanSubscriber>(filter!,
            Columns.None<KanbanSubscriber>().Add(x => x.ID, x => x.Employee.ID, x => x.Kanban.ID),
            new SortOrder<KanbanSubscriber>(x => x.Kanban.DueDate));
        var kanbanfilter =
            FilterBuilder.InQuery<Kanban, Guid, KanbanSubscriber>(Filter<Kanban>.Where(x => x.ID), filter,
                x => x.Kanban.ID);
        var additionalfilter = FilterButton.GetFilter();
        if (additionalfilter is not null)
        {
            kanbanfilter.And(additionalfilter);
        }
        var kanbanquery = new KeyedQueryDef<Kanban>(kanbanfilter, GetKanbanColumns());

        // Tasks are matched to subscribers by ID, so the order of the task rows does not matter;
        // the result keeps the subscribers' due-date order.
        var ret = Client.QueryMultiple(subscriberquery, kanbanquery);
        var kanbans = ret.GetObjects<Kanban>().ToDictionary(x => x.ID);
        return ret.GetObjects<KanbanSubscriber>().Select(x =>
        {
            if (kanbans.TryGetValue(x.Kanban.ID, out var kanban))
            {
                x.Kanban.Synchronise(kanban);
                return x;
            }
            return null;
        }).NotNull();
    }

    public void Refresh()
    {
        using var cursor = new WaitCursor();
        // ToList forces CreateModels to run now, while SelectedTasks still holds the previous
        // selection, so Checked carries that selection over. FilterKanbans clears SelectedTasks
        // afterwards and rebuilds it.
        var models = CreateModels(LoadSubscribers()).ToList();
        ReloadColumns();
        AllTasks = [.. models.OrderBy(x => x.DueDate)];
        FilterKanbans();
    }

    /// <summary>
    /// Applies the type and search filters to AllTasks, empties every bucket, and then adds each
    /// remaining task to the bucket for its status and subscriber employee.
    /// </summary>
    private void FilterKanbans()
    {
        var tasks = AllTasks.AsEnumerable();

        if (TaskType.SelectedItem is KanbanType type)
        {
            tasks = tasks.Where(x => x.Type.ID == type.ID);
        }

        if (!string.IsNullOrWhiteSpace(Search.Text))
        {
            // Split() with no arguments splits on whitespace, so "abc def" becomes two terms
            // passed to TaskModel.Search.
            var searches = Search.Text.Split();
            tasks = tasks.Where(x => x.Search(searches));
        }

        // Keyed by status. A task with no band, such as a Completed task while Completed is
        // hidden, or one whose column employee has no bucket, is skipped below.
        var hash = Model.Categories.ToDictionary(
            x => x.Status, 
            x => x.EmployeeCategoryDictionary);
        
        foreach (var category in Model.Categories)
        foreach (var employeecategory in category.EmployeeCategories)
            employeecategory.Tasks.Clear();

        // Only checked tasks that are still visible go back into the selection.
        SelectedTasks.Clear();

        foreach (var task in tasks)
        {
            if (!hash.TryGetValue(task.Status, out var employeecategories))
                continue;
            
            if (!employeecategories.TryGetValue(task.EmployeeCategory, out var employeecategory))
                continue;
            
            employeecategory.Tasks.Add(task);

            if (task.Checked)
            {
                SelectedTasks.Add(task);
            }
        }

        //Rebuild Project Lists
        foreach (var category in Model.Categories)
        foreach (var employeecategory in category.EmployeeCategories)
            employeecategory.RebuildProjects();
    }
    
    /// <summary>
    /// Lazy: each subscriber becomes one model, whose Checked flag comes from SelectedTasks at the
    /// moment it is enumerated. EmployeeCategory is the subscriber, which chooses the column, while
    /// EmployeeID is the task's assignee.
    /// </summary>
    private IEnumerable<TaskModel> CreateModels(IEnumerable<KanbanSubscriber> subscribers)
    {
        foreach (var subscriber in subscribers)
        {
            var kanban = subscriber.Kanban;

            var model = new TaskModel
            {
                Title = kanban.Title,
                ID = kanban.ID,
                Description = kanban.Summary ?? "",
                EmployeeCategory = subscriber.Employee.ID,
                Status = kanban.Status,
                Attachments = kanban.Attachments > 0,
                DueDate = kanban.DueDate,
                CompletedDate = kanban.Completed,
                Locked = kanban.Locked,
                EstimatedTime = kanban.EstimatedTime,
                EmployeeID = kanban.Employee.ID,
                ManagerID = kanban.Manager.ID,
                JobID = kanban.Job.ID,
                JobNumber = kanban.Job.JobNumber?.Trim() ?? "",
                JobName = kanban.Job.Name,
                Type = new KanbanType
                {
                    ID = kanban.Type.ID,
                    Code = kanban.Type.Code,
                },
                Number = kanban.Number,
                Checked = SelectedTasks.Any(x => x.ID == kanban.ID)
            };

            // Colour shows the subscriber's role: the due-date colour when they are the assignee,
            // Silver when they are the manager, and Plum otherwise.
            var color = subscriber.Employee.ID == kanban.Employee.ID
                ? TaskModel.KanbanColor(kanban.DueDate, kanban.Completed)
                : subscriber.Employee.ID == kanban.Manager.ID
                    ? Color.Silver
                    : Color.Plum;        

            // Locked tasks are drawn halfway towards white.
            if (kanban.Locked)
            {
                color = ImageUtils.MixColors(color, 0.5, Color.White);
            }

            model.Color = System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);

            if (kanban.Notes != null)
            {
                // Notes are shown in reverse order, separated by a rule line.
                model.Notes = string.Join("\n===================================\n", kanban.Notes.Reverse());
            }
            
            SetTaskModelAssignedTo(model, kanban, subscriber.Employee.ID);

            yield return model;
        }
    }

    /// <summary>
    /// Example: a manager subscriber viewing a task assigned to Ann gives "Assigned to Ann". An
    /// observer viewing an unassigned task managed by Bob gives "Assigned to (Unallocated) by Bob".
    /// The assignee viewing a task with no manager gives an empty string.
    /// </summary>
    private static void SetTaskModelAssignedTo(TaskModel model, IKanban kanban, Guid subscriberID)
    {
        var employee = kanban.Employee.ID == subscriberID
            ? ""
            : kanban.Employee.ID == Guid.Empty
                ? " to (Unallocated)"
                : $" to {kanban.Employee.Name}";

        var manager = kanban.Manager.ID == Guid.Empty || kanban.Manager.ID == subscriberID
            ? ""
            : $" by {kanban.Manager.Name}";

        model.AssignedTo = (!string.IsNullOrEmpty(employee) || !CoreUtils.IsNullOrWhiteSpace(manager)) ? $"Assigned{employee}{manager}" : "";
    }

    /// <summary>
    /// Refreshes the whole board only when the host reports that an edit took place.
    /// </summary>
    private void DoEdit(TaskModel task)
    {
        if (Host.EditReferences([task]))
            Refresh();
    }

    private void EditTask_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (e.Parameter is not TaskModel task) return;
        DoEdit(task);
    }

    private void OpenTaskMenu_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (e.Parameter is not KanbanResources.OpenTaskMenuCommandArgs args) return;
        Host.PopulateMenu(this, args.Model, args.Menu);
    }

    /// <summary>
    /// Programmatic Text changes do not raise KeyUp, so FilterKanbans is called directly. Setting
    /// the view to Full goes through ViewType_SelectionChanged, which saves the mode.
    /// </summary>
    private void SelectProject_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (e.Parameter is not TaskProjectModel project) return;
        if(project.JobID == Guid.Empty) return;
        
        Search.Text = project.JobNumber;
        ViewType.SelectedValue = KanbanViewMode.Full;
        
        FilterKanbans();
    }

    /// <summary>
    /// Toggles by reference: Remove returns false when the task was not selected, so it is added
    /// instead.
    /// </summary>
    private void SelectTask_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (e.Parameter is not TaskModel task) return;
        if (!SelectedTasks.Remove(task))
            SelectedTasks.Add(task);
    }

    private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e) => e.CanExecute = true;

    #endregion

    #region Drag/Drop

    /// <summary>
    /// Allows a move only when the target is a different bucket, no selected task is locked, and at
    /// least one of the selected or dragged tasks has IsAssignee set.
    /// </summary>
    private void ItemsControl_DragOver(object sender, DragEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: TasksByUserEmployeeCategory dest }) return;

        // Set before the checks that follow, so each of them leaves the drop refused.
        e.Effects = DragDropEffects.None;

        if (!e.Data.GetDataPresent(typeof(TaskModel))) return;
        var task = e.Data.GetData(typeof(TaskModel)) as TaskModel;
        if (task is null) return;

        if (task.Status == dest.Status && task.EmployeeCategory == dest.EmployeeID) return;

        if (SelectedTasks.Any(x => x.Locked)) return;

        if (!SelectedTasks.Concat(task.One()).Any(x => x.IsAssignee)) return;

        e.Effects = DragDropEffects.Move;
    }

    /// <summary>
    /// Moves the selected tasks plus the dragged one to the bucket's employee and status. Tasks
    /// already at that status with that assignee, and tasks without IsAssignee, are skipped.
    /// </summary>
    private void ItemsControl_Drop(object sender, DragEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: TasksByUserEmployeeCategory category }) return;

        if (e.Data.GetDataPresent(typeof(TaskModel)))
        {
            var tasks = SelectedModels(e.Data.GetData(typeof(TaskModel)) as TaskModel)
                .Where(x => (!x.Status.Equals(category.Status) || x.EmployeeID != category.EmployeeID) && x.IsAssignee).ToList();
            
            if (!tasks.Any()) return;

            // Asks for confirmation only when at least one task is moving into Completed from
            // another status. All completed tasks share one timestamp.
            var updatestatus = tasks.Any(x => !x.Status.Equals(category.Status)) && category.Status == KanbanStatus.Completed;
            var completed = DateTime.Now;
            if (updatestatus && !MessageWindow.ShowYesNo("Are you sure you want to complete the selected tasks?", "Confirm Completion"))
                return;

            // Tasks are reloaded with minimal columns so that only the assignee, status and
            // completion fields change before saving.
            var kanbans = Host.LoadKanbans(tasks, Columns.Required<Kanban>().Add(x => x.ID, x => x.Employee.ID, x => x.Private, x => x.Number, x => x.Status));

            // Tracks the subscriptions of the moved tasks so that the new assignee is ensured as a
            // subscriber; it is saved after the tasks.
            var ownkanbans = new ClientKanbanSubscriberSet(kanbans.Select(x => x.ID));
            foreach(var kanban in kanbans)
            {
                // Private tasks are left unchanged and removed from tasks, so they are not
                // reloaded below.
                if (!kanban.Private)
                {
                    kanban.Employee.ID = category.EmployeeID;
                    ownkanbans.EnsureAssignee(kanban.ID, kanban.Employee.ID);

                    kanban.Status = category.Status;
                    if(updatestatus)
                    {
                        kanban.Completed = completed;
                    }
                }
                else
                {
                    MessageBox.Show($"Cannot change assignee for task {kanban.Number} because it is private.");
                    tasks.RemoveAll(x => x.ID == kanban.ID);
                    continue;
                }
            }

            // Only tasks that actually changed are sent to the server.
            Client.Save(kanbans.Where(x => x.IsChanged()), "Task Employee Updated");
            ownkanbans.Save();

            // Replaces only the moved tasks by reloading their subscriptions through the standard
            // filter, then sorts again by due date instead of running a full Refresh.
            var kanbanIDs = tasks.Select(x => x.ID).ToArray();
            AllTasks.RemoveAll(x => kanbanIDs.Contains(x.ID));
            AllTasks.AddRange(CreateModels(LoadSubscribers(FilterBuilder.InList(Filter<KanbanSubscriber>.Where(x => x.Kanban.ID), kanbanIDs))));

            AllTasks.Sort((x, y) => x.DueDate.CompareTo(y.DueDate));
            
            FilterKanbans();
        }
    }

    #endregion

    #region ITaskControl

    public ITaskHost Host { get; set; } = null!;

    public KanbanViewType KanbanViewType => KanbanViewType.User;

    public bool IsReady { get; set; }

    public string SectionName => "Task List";

    /// <summary>
    /// All exports the tasks currently shown in the buckets, None exports nothing, and any other
    /// value exports the selection.
    /// </summary>
    public DataModel DataModel(Selection selection)
    {
        var models = selection switch
        {
            Selection.All => VisibleTasks,
            Selection.None => [],
            _ => SelectedModels()
        };

        var ids = models.Select(x => x.ID).ToArray();
        // This allows an empty workbook to be exported
        if (ids.Length == 0)
        {
            ids = [Guid.Empty];
        }

        return new AutoDataModel<Kanban>(FilterBuilder.InList(Filter<Kanban>.Where(x => x.ID), ids));
    }

    /// <summary>
    /// The same task appears once for each column that shows it.
    /// </summary>
    private IEnumerable<TaskModel> VisibleTasks => Model.Categories.SelectMany(x => x.EmployeeCategories).SelectMany(x => x.Tasks);
    
    /// <summary>
    /// Without a sender this returns the live selection list. With a sender it returns a copy that
    /// also contains the sender, so a dragged unchecked task is included without being selected.
    /// </summary>
    public IEnumerable<TaskModel> SelectedModels(TaskModel? sender = null)
    {
        if (sender is null)
            return SelectedTasks;

        var list = SelectedTasks.ToList();
        if (!list.Contains(sender)) list.Add(sender);
        return list;
    }
    #endregion

    #region Settings

    /// <summary>
    /// Copies the layout, selections and Include flags from the controls into UserSettings and
    /// persists them through the host.
    /// </summary>
    private void SaveSettings()
    {
        Host.KanbanSettings.UserSettings.AnchorWidth = SplitPanel.AnchorWidth;
        Host.KanbanSettings.UserSettings.TeamsHeight = SelectedTeams.ActualHeight;

        var ids = SelectedTeams.SelectedItems.Cast<KeyValuePair<Guid, string>>().Select(x => x.Key);
        Host.KanbanSettings.UserSettings.SelectedTeams = ids.ToArray();

        var eids = SelectedEmployees.SelectedItems.Cast<KeyValuePair<Guid, EmployeeModel>>().Select(x => x.Key);
        // Keeps only employees who belong to at least one team, whether or not that team is
        // checked.
        eids = eids.Where(e => TeamEmployees.Any(t => t.Contains(e)));
        Host.KanbanSettings.UserSettings.SelectedEmployees = eids.ToArray();

        Host.KanbanSettings.UserSettings.IncludeCompleted = IncludeCompleted.IsChecked.GetValueOrDefault();
        Host.KanbanSettings.UserSettings.IncludeObserved = IncludeObserved.IsChecked.GetValueOrDefault();
        Host.KanbanSettings.UserSettings.IncludeManaged = IncludeManaged.IsChecked.GetValueOrDefault();

        Host.SaveSettings();
    }

    /// <summary>
    /// Skips saving when the width has not changed, for example when this event fires during setup.
    /// </summary>
    private void SplitPanel_OnChanged(object sender, DynamicSplitPanelSettings e)
    {
        if (!IsReady) return;

        if (Equals(Host.KanbanSettings.UserSettings.AnchorWidth, e.AnchorWidth)) return;

        SaveSettings();
    }

    /// <summary>
    /// Employees are repopulated before SaveSettings so the saved employee list matches the new
    /// team set, and then the board is requeried.
    /// </summary>
    private void SelectedTeams_ItemChecked(object sender, ItemCheckedEventArgs e)
    {
        if (!IsReady) return;

        PopulateEmployees();
        SaveSettings();
        Refresh();
    }

    private void SelectedTeams_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (!IsReady) return;

        if (Equals(Host.KanbanSettings.UserSettings.TeamsHeight, SelectedTeams.ActualHeight)) return;

        SaveSettings();
    }

    private void SelectedEmployees_ItemChecked(object sender, ItemCheckedEventArgs e)
    {
        // bPopulating stops the programmatic re-checks in PopulateEmployees from triggering a save
        // and refresh.
        if (!IsReady || bPopulating) return;
        if (sender != SelectedEmployees) return;

        SaveSettings();
        Refresh();
    }

    #endregion

    #region ViewMode

    /// <summary>
    /// True while PopulateViewTypes assigns ItemsSource and SelectedValue, so
    /// ViewType_SelectionChanged does not write the mode back and save.
    /// </summary>
    private bool _applyingViewTemplate;

    private void ViewType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsReady || _applyingViewTemplate) return;
        if (ViewType.SelectedValue is not KanbanViewMode mode) return;

        Mode = mode;
        Host.KanbanSettings.UserSettings.ViewMode = mode;
        Host.KanbanSettings.UserSettings.CompactView = mode == KanbanViewMode.Compact;
        Host.SaveSettings();
    }

    private void PopulateViewTypes()
    {
        _applyingViewTemplate = true;
        try
        {
            // Each view mode is paired with its caption from KanbanViewTemplate.
            ViewType.ItemsSource = Enum.GetValues<KanbanViewMode>()
                .Select(x => new KeyValuePair<KanbanViewMode, string>(x, KanbanViewTemplate.Caption(x))).ToList();

            var mode = Host.KanbanSettings.UserSettings.ViewMode;
            ViewType.SelectedValue = mode;
            Mode = mode;
        }
        finally
        {
            _applyingViewTemplate = false;
        }
    }
    #endregion

    /// <summary>
    /// Exports the fields picked in the form for every task that matches the subscriber filter. The
    /// filter button's extra filter and the local type and search filters do not apply here.
    /// </summary>
    private void Export_Click(object sender, RoutedEventArgs e)
    {
        var form = new DynamicExportForm(typeof(Kanban), GetKanbanColumns().ColumnNames());
        if (form.ShowDialog() != true) return;

        var table = Client.Query(
            FilterBuilder.InQuery(Filter<Kanban>.Where(x => x.ID), GetKanbanSubscriberFilter(),
                x => x.Kanban.ID), 
            Columns.None<Kanban>().Add(form.Fields),
            LookupFactory.DefineSort<Kanban>());
        
        // The title lists the selected employees' names separated by commas, and the file name
        // appends today's date in dd-MMM-yy format.
        var name = $"Tasks for {string.Join(',', Employees.Where(x => CoreUtils.Contains(Host.KanbanSettings.UserSettings.SelectedEmployees, x.Key)).Select(x => x.Value.Name))}";

        ExcelExporter.DoExport(table, $"{name} ({DateTime.Today:dd-MMM-yy})");
    }

    /// <summary>
    /// ReloadColumns carries this Collapsed state over to the rebuilt bands.
    /// </summary>
    private void FoldButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: TasksByUserCategory category }) return;
        category.Collapsed = !category.Collapsed;
    }
}
