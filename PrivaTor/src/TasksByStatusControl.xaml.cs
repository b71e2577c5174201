/*
 * Shows the user's open tasks as a kanban board, with one column per status, and lets the user
 * filter, select, drag between statuses, create, edit and export them. Setup loads employees and
 * task types on worker threads, builds the toolbar and columns meanwhile, then waits for both
 * loads before filling the employee list and type lookup. Refresh queries kanbans for the selected
 * employee and turns them into the unfiltered AllTasks list. FilterKanbans then applies the
 * in-memory filters (job, managed, observed, completed, type, search) and sorts the survivors into
 * the columns. Host supplies the persisted settings, the dialogs and the menu population.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Selnoto.Classes;
using PRS.Shared;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor
{
    public partial class TasksByStatusControl : ITaskControl, INotifyPropertyChanged
    {

        /// <summary>
        /// Bound board columns; rebuilt by SetupColumns and refilled on each FilterKanbans pass.
        /// </summary>
        public SuspendableObservableCollection<TasksByStatusColumn> Columns { get; private set; } = new();

        /// <summary>
        /// Employee whose tasks are shown; CoreUtils.FullGuid as its ID means all staff and
        /// Guid.Empty means unallocated tasks. Most query, filter and colour logic branches on
        /// which of these three cases applies.
        /// </summary>
        private EmployeeModel SelectedEmployee;
        /// <summary>
        /// Choices for the employee list, in display order. Filled by LoadEmployees on a worker
        /// thread and read on the UI thread only after that load has been waited on.
        /// </summary>
        private List<EmployeeModel> Employees = new();

        /// <summary>
        /// Every task model from the last Refresh, before the in-memory filters; the columns hold
        /// only the filtered subset.
        /// </summary>
        private List<TaskModel> AllTasks { get; set; } = new();
        /// <summary>
        /// Checked tasks among those currently shown. FilterKanbans rebuilds it from the Checked
        /// flags, so it never keeps tasks hidden by a filter.
        /// </summary>
        private readonly List<TaskModel> SelectedTasks = new ();

        /// <summary>
        /// Set while ProcessThumbnails rebinds the employee list, so the resulting selection change
        /// does not save settings or refresh.
        /// </summary>
        private bool _updatingEmployees;
        /// <summary>
        /// Job to restrict tasks to; Guid.Empty means no job filter.
        /// </summary>
        private Guid JobFilterID = Guid.Empty;

        /// <summary>
        /// Whitespace-separated search terms; applied only when FilterKanbans runs.
        /// </summary>
        private string SearchText = "";

        /// <summary>
        /// Task type filter; CoreUtils.FullGuid means all types and Guid.Empty matches tasks with
        /// no type.
        /// </summary>
        private Guid SelectedType = CoreUtils.FullGuid;

        private KanbanViewMode _mode;

        /// <summary>
        /// The board stays empty until the host calls Setup and then Refresh.
        /// </summary>
        public TasksByStatusControl()
        {
            InitializeComponent();
        }
        
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for the caller's member name, which lets the Mode binding update
        /// the view template.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        
        /// <summary>
        /// The two queries run in parallel with the UI-thread toolbar and column setup.
        /// SetupEmployeeList must not run before LoadEmployees has finished, because it reads
        /// Employees and calls First on it. Nothing is refreshed here.
        /// </summary>
        public void Setup()
        {
            var loadEmployees = Task.Run(() => { LoadEmployees(); });
            var loadKanbanTypes = Task.Run(LoadKanbanTypes);
            
            SetupToolbar();
            SetupColumns();
            
            // Wait rethrows a load failure as an AggregateException, which stops Setup at this
            // point.
            loadEmployees.Wait();
            SetupEmployeeList();
            
            loadKanbanTypes.Wait();
            SetupKanbanTypesLookup(loadKanbanTypes.Result);

            PopulateViewTypes();
            
            FilterButton.SetSettings(Host.KanbanSettings.Filters, false);
        }

        #region Toolbar

        /// <summary>
        /// Setting IsChecked fires the Checked handlers; they return early while IsReady is false,
        /// so nothing is saved during setup.
        /// </summary>
        private void SetupToolbar()
        {
            IncludeCompleted.Visibility = Security.IsAllowed<CanHideTaskCompletedColumn>() ? Visibility.Visible : Visibility.Collapsed;
            // A user who cannot hide the completed column gets a hidden checkbox that is forced to
            // checked.
            IncludeCompleted.IsChecked = IncludeCompleted.Visibility == Visibility.Visible? Host.KanbanSettings.StatusSettings.IncludeCompleted : true;
            IncludeObserved.IsChecked = Host.KanbanSettings.StatusSettings.IncludeObserved;
            IncludeManaged.IsChecked = Host.KanbanSettings.StatusSettings.IncludeManaged;
        }

        #endregion

        #region Columns
        
        /// <summary>
        /// Notifications are suspended while the collection is rebuilt, so bound views see one
        /// change instead of one per column. The Completed column exists only when the setting
        /// includes completed tasks. FilterKanbans must run afterwards to refill the new columns.
        /// </summary>
        private void SetupColumns()
        {
            Columns.SupressNotification = true;
            
            Columns.Clear();
            
            Columns.Add(new TasksByStatusColumn(KanbanStatus.ToDo, "To Do"));
            Columns.Add(new TasksByStatusColumn(KanbanStatus.InProgress, "In Progress"));
            Columns.Add(new TasksByStatusColumn(KanbanStatus.WaitingForOthers, "Waiting for Others"));
            if(Host.KanbanSettings.StatusSettings.IncludeCompleted)
                Columns.Add(new TasksByStatusColumn(KanbanStatus.Completed, "Completed"));

            Columns.SupressNotification = false;
        }
        
        /// <summary>
        /// Returns null for a status that has no column, such as Completed while it is excluded;
        /// FilterKanbans then drops tasks with that status.
        /// </summary>
        private TasksByStatusColumn? GetColumn(KanbanStatus category) => Columns.FirstOrDefault(x => x.Status.Equals(category));

        #endregion
        
        #region Commands

        /// <summary>
        /// The menu is rebuilt each time it opens, so its Select item names the column that raised
        /// the event.
        /// </summary>
        private void Column_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if(sender is not FrameworkElement element || element.Tag is not TasksByStatusColumn column)
                return;
            var menu = element.ContextMenu!;
            menu.Items.Clear();

            menu.AddItem("New Task", null, CreateTask);
            menu.AddItem<TasksByStatusColumn>($"Select all {column.Title} tasks", null, column, SelectAll);
            menu.AddItem<TasksByStatusColumn>("Deselect all tasks", null, column, DeselectAll);
        }

        /// <summary>
        /// Only the Checked flags decide the outcome, because FilterKanbans clears SelectedTasks
        /// and rebuilds it from those flags. With selected true, every task in this column ends up
        /// checked and every other task unchecked. With selected false, every task on the board is
        /// unchecked, not just those in this column.
        /// </summary>
        private void SelectColumn(TasksByStatusColumn column, bool selected)
        {
            SelectedTasks.Clear();
            SelectedTasks.AddRange(column.Tasks);
            foreach (var task in Tasks)
            {
                task.Checked = task.Status == column.Status && selected;
            }
            FilterKanbans();
        }

        private void DeselectAll(TasksByStatusColumn column)
        {
            SelectColumn(column, false);
        }

        private void SelectAll(TasksByStatusColumn column)
        {
            SelectColumn(column, true);
        }

        /// <summary>
        /// Fetches the task types that are not hidden, with only ID and Description, sorted by
        /// description. It runs on a worker thread during Setup and synchronously after the type
        /// editor closes.
        /// </summary>
        private IEnumerable<KanbanType> LoadKanbanTypes()
        {
            return Client.Query(
                    Filter<KanbanType>.Where(x => x.Hidden).IsEqualTo(false),
                    ObmeLor.Core.Columns.None<KanbanType>().Add(x => x.ID, x => x.Description),
                    new SortOrder<KanbanType>(x => x.Description))
                .ToObjects<KanbanType>();
        }
        
        /// <summary>
        /// Builds the type dropdown with two leading entries: FullGuid for all types and Guid.Empty
        /// for tasks without a type. Dictionary.Add throws if a loaded type ID repeats a key that
        /// is already present. A saved type that no longer exists in the dictionary, for example
        /// because it is now hidden, falls back to All Types.
        /// </summary>
        private void SetupKanbanTypesLookup(IEnumerable<KanbanType> kanbanTypes)
        {
            var dict = new Dictionary<Guid, string>
            {
                { CoreUtils.FullGuid, "All Types" },
                { Guid.Empty, "Unallocated Types" }
            };
            
            foreach (var type in kanbanTypes)
            {
                dict.Add(type.ID, type.Description);
            }
            
            TaskTypes.ItemsSource = dict;

            if (dict.ContainsKey(Host.KanbanSettings.StatusSettings.SelectedType))
            {
                TaskTypes.SelectedValue = Host.KanbanSettings.StatusSettings.SelectedType;
                SelectedType = Host.KanbanSettings.StatusSettings.SelectedType;
            }
            else
            {
                TaskTypes.SelectedValue = CoreUtils.FullGuid;
                SelectedType = CoreUtils.FullGuid;
            }

            TaskTypesLabel.Visibility = Visibility.Visible;
            TaskTypes.Visibility = Visibility.Visible;
        }

        #endregion
        
        #region Employees
        
        /// <summary>
        /// Without CanViewOthersTasks the query returns only the current employee. With it, the
        /// query returns employees who can be allocated tasks and have no finish date or one after
        /// today. It runs off the UI thread, so the images are frozen before being handed to the
        /// UI-thread list.
        /// </summary>
        private void LoadEmployees()
        {
            Employees.Clear();
            
            var employees = Client.Query<Employee>(
                    Security.IsAllowed<CanViewOthersTasks>()
                        ? Filter<Employee>.Where(x => x.CanAllocateTasks)
                            .IsEqualTo(true)
                            .And(Filter<Employee>.Where(x => x.FinishDate)
                                .IsEqualTo(DateTime.MinValue)
                                .Or(x => x.FinishDate)
                                .IsGreaterThan(DateTime.Today))
                        : Filter<Employee>.Where(x => x.ID).IsEqualTo(App.EmployeeID),
                    ObmeLor.Core.Columns.None<Employee>()
                        .Add(x => x.ID)
                        .Add(x => x.Thumbnail.ID)
                        .Add(x => x.Name))
                .ToObjects<Employee>();

            var userImage = Lucide.user;
            userImage.Freeze();
            
            // The All Staff and Unallocated entries are added before the employees, with FullGuid
            // and Guid.Empty as their IDs; filters elsewhere test for these two IDs.
            if (Security.IsAllowed<CanViewOthersTasks>())
            {
                var allStaffImage = Lucide.users.Clone();
                allStaffImage.Freeze();

                Employees.Add(new EmployeeModel(CoreUtils.FullGuid, "All Staff", Guid.Empty, allStaffImage));
                Employees.Add(new EmployeeModel(Guid.Empty, "Unallocated", Guid.Empty, null));
            }
            
            foreach (var employee in employees)
            {
                // The current employee is labelled My Tasks and inserted at index 0, so it comes
                // before the All Staff and Unallocated entries and is the default choice.
                string employeeName = employee.ID == App.EmployeeID ? "My Tasks" : employee.Name;
                var employeeModel = new EmployeeModel(employee.ID, employeeName, employee.Thumbnail.ID, userImage);

                if (employee.ID == App.EmployeeID)
                {
                    Employees.Insert(0, employeeModel);
                }
                else
                {
                    Employees.Add(employeeModel);
                }
            }
        }

        /// <summary>
        /// Both branches restore the saved employee, or fall back to the first entry, which is My
        /// Tasks when the current employee was returned. Without the permission, the list column is
        /// collapsed to zero width, and Employees holds at most the current employee. If the query
        /// returned nothing in that case, First throws.
        /// </summary>
        private void SetupEmployeeList()
        {
            if (Security.IsAllowed<CanViewOthersTasks>())
            {
                EmployeeListColumn.Width = new GridLength(1, GridUnitType.Star);
                var thumbnailIDs = Employees.Select(e => e.ThumbnailID).Where(x => x != Guid.Empty).ToArray();

                EmployeeList.ItemsSource = Employees;
                
                SelectedEmployee = 
                    Employees.FirstOrDefault(x => x.ID == Host.KanbanSettings.StatusSettings.SelectedEmployee) ?? 
                    Employees.First();
                
                EmployeeList.SelectedItem = SelectedEmployee;
        
                // The thumbnail query is asynchronous; its callback runs ProcessThumbnails. A
                // failed query is ignored and the employees keep their default icons.
                if (thumbnailIDs.Any())
                {
                    new Client<Document>().Query(
                        Filter<Document>.Where(x => x.ID).InList(thumbnailIDs), 
                        ObmeLor.Core.Columns.None<Document>().Add(x => x.ID, x => x.Data),
                        null,
                        CoreRange.All,
                        (data, error) =>
                        {
                            if (data != null)
                            {
                                ProcessThumbnails(data);
                            }
                        });
                }
            }
            else
            {
                EmployeeListColumn.Width = new GridLength(0, GridUnitType.Pixel);

                EmployeeList.ItemsSource = Employees;
                
                SelectedEmployee = Employees.FirstOrDefault(x => x.ID == Host.KanbanSettings.StatusSettings.SelectedEmployee) ?? Employees.First();
                EmployeeList.SelectedItem = SelectedEmployee;
            }
        }

        /// <summary>
        /// Runs from the thumbnail query callback and marshals onto the UI thread before touching
        /// models or controls. Each document row is matched to the employee whose ThumbnailID
        /// equals the document ID. ItemsSource is then cleared and reassigned so the list re-reads
        /// every item, and the saved selection is set again under the _updatingEmployees guard.
        /// </summary>
        private void ProcessThumbnails(CoreTable data)
        {
            Dispatcher.Invoke(() =>
            {
                foreach (var row in data.Rows)
                {
                    var id = row.Get<Document, Guid>(x => x.ID, true);
                    var model = Employees.FirstOrDefault(x => x.ThumbnailID.Equals(id));

                    if (model != null)
                    {
                        model.Image = ImageUtils.LoadImage(row.Get<Document, byte[]>(x => x.Data, true));
                    }
                }
                _updatingEmployees = true;
                EmployeeList.ItemsSource = null;
                EmployeeList.ItemsSource = Employees;
                SelectedEmployee = Employees.FirstOrDefault(x => x.ID == Host.KanbanSettings.StatusSettings.SelectedEmployee) ?? Employees.First();
                EmployeeList.SelectedItem = SelectedEmployee;
                _updatingEmployees = false;
            });
        }

        /// <summary>
        /// Saves the chosen employee and clears the selection, since checked tasks belong to the
        /// previous employee's board; it refreshes only once the host has marked the control ready.
        /// </summary>
        private void Employees_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_updatingEmployees || EventSuppressor.IsSet(Suppress.This))
                return;

            SelectedEmployee = EmployeeList.SelectedItem as EmployeeModel;
            Host.KanbanSettings.StatusSettings.SelectedEmployee =
                SelectedEmployee.ID;
            Host.SaveSettings();
            
            SelectedTasks.Clear();
            if (IsReady)
                Refresh();
        }

        #endregion
        
        #region Kanban Management
        
        /// <summary>
        /// Tasks currently shown in the columns, after filtering; AllTasks holds the unfiltered
        /// set.
        /// </summary>
        private IEnumerable<TaskModel> Tasks => Columns.SelectMany(x => x.Tasks);

        /// <summary>
        /// The initializer makes the current user the manager and applies the default priority.
        /// First throws if no priority is flagged as the default. A null result from CreateKanban
        /// means nothing was created, so no refresh is needed.
        /// </summary>
        private void CreateTask()
        {
            if (Host.CreateKanban(kanban =>
                {
                    kanban.Manager.ID = App.EmployeeID;
                    kanban.Manager.User.ID = ClientFactory.UserGuid;
                    kanban.Priority.ID = Client.Query<KanbanPriority>(
                        Filter<KanbanPriority>.Where(x => x.IsDefault).IsEqualTo(true),
                        null).Rows.First().ToObject<KanbanPriority>().ID;
                }) == null) return;
            Refresh();
        }
        
        private void DoEdit(TaskModel task)
        {
            if (Host.EditReferences([task]))
                Refresh();
        }

        private void EditTask_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Parameter is not TaskModel task)
                return;
            DoEdit(task);
        }
        
        /// <summary>
        /// Projects without a job are ignored. Setting ViewType switches to the full view, and
        /// through ViewType_SelectionChanged also saves that mode once the control is ready.
        /// </summary>
        private void SelectProject_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if(e.Parameter is not TaskProjectModel project) 
                return;
            if(project.JobID == Guid.Empty)
                return;
            JobFilterID = project.JobID;
            JobFilterBtn.Content = $"{project.JobNumber} (click to cancel)";

            ViewType.SelectedValue = KanbanViewMode.Full;
            
            FilterKanbans();
        }
        
        private void OpenTaskMenu_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if(e.Parameter is not KanbanResources.OpenTaskMenuCommandArgs args) 
                return;
            Host.PopulateMenu(this, args.Model, args.Menu);
        }
        
        /// <summary>
        /// Toggles the task's membership: Remove returns false when the task was absent, and then
        /// the task is added.
        /// </summary>
        private void SelectTask_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if(e.Parameter is not TaskModel task)
                return;
            if (!SelectedTasks.Remove(task))
                SelectedTasks.Add(task);
        }
        
        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }
        
        /// <summary>
        /// The drop is refused unless the dragged task would change status. Any locked task among
        /// the current selection also blocks the move, even though ChangeStatus itself would just
        /// skip the locked ones.
        /// </summary>
        private void ItemsControl_DragOver(object sender, DragEventArgs e)
        {
            if(sender is not FrameworkElement element || element.Tag is not TasksByStatusColumn column)
                return;
            e.Effects = DragDropEffects.None;

            if (e.Data.GetDataPresent(typeof(TaskModel)))
            {
                var model = e.Data.GetData(typeof(TaskModel)) as TaskModel;
                if(model != null && model.Status != column.Status)
                {
                    if(!SelectedTasks.Any(x => x.Locked))
                        e.Effects = DragDropEffects.Move;
                }
            }
        }

        /// <summary>
        /// Tasks already in the target status and locked tasks are dropped first, so moving a mix
        /// of them changes only the rest. Completing tasks needs confirmation and stamps the
        /// current time on both the records and the models. The save is asynchronous and its
        /// callback only logs errors. The local models are updated and refiled immediately without
        /// waiting for it, so a failed save leaves the board showing the new status until the next
        /// Refresh.
        /// </summary>
        private void ChangeStatus(IEnumerable<TaskModel> tasks, KanbanStatus status)
        {
            var models = tasks.Where(x => !x.Status.Equals(status)).Where(x => !x.Locked).ToList();

            if(!models.Any()) return;

            if (status == KanbanStatus.Completed)
            { 
                if(!MessageWindow.ShowYesNo("Are you sure you want to complete the selected tasks?", "Confirm Completion"))
                    return;
            }

            var now = DateTime.Now;
            // Fresh records are loaded through the host before saving, so only Status and
            // Completed are changed on up-to-date data rather than on the view models.
            var kanbans = Host.LoadKanbans(models, ObmeLor.Core.Columns.Required<Kanban>()
                .Add(x => x.ID)
                .Add(x => x.Status));
            foreach (var kanban in kanbans)
            {
                kanban.Status = status;
            }

            if (status == KanbanStatus.Completed)
            {
                foreach (var kanban in kanbans)
                {
                    kanban.Completed = now;
                }
            }

            Client.Save(kanbans, $"Task Status Updated to {status}", (result, error) =>
            {
                if(error != null)
                    CoreUtils.LogException("", error);
            });

            foreach (var task in models)
            {
                task.Checked = false;
                task.Status = status;
            }

            if (status == KanbanStatus.Completed)
            {
                foreach (var task in models)
                {
                    task.CompletedDate = now;
                }
            }
            
            FilterKanbans();
        }

        /// <summary>
        /// Moves the dragged task together with every selected task; SelectedModels adds the
        /// dragged one if it was not selected.
        /// </summary>
        private void ItemsControl_Drop(object sender, DragEventArgs e)
        {
            if(sender is not FrameworkElement element || element.Tag is not TasksByStatusColumn column)
                return;
            if(e.Data.GetDataPresent(typeof(TaskModel)))
            {
                ChangeStatus(SelectedModels(e.Data.GetData(typeof(TaskModel)) as TaskModel), column.Status);
            }
        }

        private void FilterButton_OnFilterRefresh()
        {
            Refresh();
        }

        private void FilterButton_OnFiltersSelected(DynamicGridSelectedFilterSettings filters)
        {
            Host.KanbanSettings.Filters = filters;
            Host.SaveSettings();
        }

        #endregion
        
        /// <summary>
        /// Used by Refresh for a single employee: subscriber rows for open tasks (Closed still
        /// MinValue) that belong to the selected employee, optionally limited to the host's master
        /// job. Private tasks are excluded unless the selected employee is the current user.
        /// </summary>
        private Filter<KanbanSubscriber> GetKanbanSubscriberFilter()
        {
            Filter<KanbanSubscriber> filter = Filter<KanbanSubscriber>.Where(x => x.Kanban.Closed).IsEqualTo(DateTime.MinValue);

            if (Host.Master != null)
            {
                filter = filter.And(x => x.Kanban.Job.ID).IsEqualTo(Host.Master.ID);
            }
            
            var employeeFilter = Filter<KanbanSubscriber>.Where(x => x.Employee.ID).IsEqualTo(SelectedEmployee.ID);
            
            // The employee condition is added straight to the Ands list of the same filter object,
            // not through And.
            filter.Ands.Add(employeeFilter);
            
            if(SelectedEmployee.ID != App.EmployeeID)
                filter = filter.And(x => x.Kanban.Private).IsEqualTo(false);
            
            return filter;
        }

        /// <summary>
        /// Used for All Staff, for Unallocated and for export. Open tasks pass the filter button's
        /// criteria and the optional master job. A real employee matches as assignee or manager.
        /// Unallocated matches tasks with no assignee. All Staff adds no employee condition.
        /// Private tasks are excluded unless the selected employee is the current user, so All
        /// Staff shows only non-private tasks.
        /// </summary>
        private Filter<Kanban> GetKanbanFilter()
        {
            var filters = new Filters<Kanban>();
            
            filters.Add(Filter<Kanban>.Where(x => x.Closed).IsEqualTo(DateTime.MinValue));
            filters.Add(FilterButton.GetFilter());

            if (Host.Master != null)
            {
                filters.Add(Filter<Kanban>.Where(x => x.Job.ID).IsEqualTo(Host.Master.ID));
            }
            
            if (SelectedEmployee.ID != CoreUtils.FullGuid)
            {
                if (SelectedEmployee.ID != Guid.Empty)
                {
                    var filter = Filter<Kanban>.Where(x => x.Employee.ID).IsEqualTo(SelectedEmployee.ID)
                        .Or(x => x.Manager.ID).IsEqualTo(SelectedEmployee.ID);
                    filters.Add(filter);
                }
                else
                {
                    filters.Add(Filter<Kanban>.Where(x => x.Employee.ID).IsEqualTo(SelectedEmployee.ID));
                }
            }

            if(SelectedEmployee.ID != App.EmployeeID)
                filters.Add(Filter<Kanban>.Where(x => x.Private).IsEqualTo(false));

            return filters.Combine();
        }

        /// <summary>
        /// The type editor is modal; the lookup is reloaded synchronously afterwards, and a type
        /// that disappeared is reset to All Types.
        /// </summary>
        private void TaskTypesLabel_OnClick(object sender, RoutedEventArgs e)
        {
            var dlg = new MasterList(typeof(KanbanType));
            dlg.ShowDialog();

            SetupKanbanTypesLookup(LoadKanbanTypes());
        }

        /// <summary>
        /// An empty AddedItems list, as when the selection is cleared, falls back to All Types.
        /// Changing the type refilters in memory without a new query.
        /// </summary>
        private void TaskTypes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if(!IsReady || EventSuppressor.IsSet(Suppress.This))
                return;
            
            if (e.AddedItems.Count > 0)
            {
                var kvp = (KeyValuePair<Guid, string>)e.AddedItems[0];
                SelectedType = kvp.Key;
            }
            else
            {
                SelectedType = CoreUtils.FullGuid;
            }

            Host.KanbanSettings.StatusSettings.SelectedType = SelectedType;
            Host.SaveSettings();
            
            FilterKanbans();
        }

        #region Jobs

        /// <summary>
        /// The button toggles the filter: when a job filter is active, a click clears it. Otherwise
        /// it opens a read-only, single-select project picker, and choosing a row applies that job
        /// and closes the picker. Closing the picker without choosing leaves the filter off.
        /// </summary>
        private void JobFilterBtn_OnClick(object sender, RoutedEventArgs e)
        {
            if (JobFilterID != Guid.Empty)
            {
                JobFilterBtn.Content = "Filter Job";
                JobFilterID = Guid.Empty;
                FilterKanbans();
                return;
            }
            var window = new ThemableWindow();

            var grid = new ProjectsGrid();
            
            grid.Reconfigure(options =>
            {
                options.EditRows = false;
                options.DeleteRows = false;
                options.AddRows = false;
                options.MultiSelect = false;
                options.ExportData = false;
                options.ImportData = false;
            });
            
            grid.OnSelectItem += (_, _) =>
            {
                if (grid.SelectedRows.Count() == 0)
                {
                    return;
                }

                var row = grid.SelectedRows[0];
                
                AddJobFilter(row);
                window.Close();
            };

            grid.Refresh(true, true);
            window.Content = grid;
            window.ShowDialog();
        }
        
        private void AddJobFilter(CoreRow item)
        {
            // The job ID comes from the picked row; FilterKanbans then keeps tasks whose JobSearch
            // matches it.
            JobFilterID = item.Get<Job, Guid>(x => x.ID, true);
            JobFilterBtn.Content = $"{item.Get<Job, string>(x => x.JobNumber, true)} (click to cancel)";

            FilterKanbans();
        }

        #endregion

        /// <summary>
        /// Rebuilding the columns adds or removes the Completed column before refiltering; without
        /// SetupColumns the completed tasks would have no column to land in.
        /// </summary>
        private void IncludeCompleted_Checked(object sender, RoutedEventArgs e)
        {
            if(!IsReady)
                return;
            
            Host.KanbanSettings.StatusSettings.IncludeCompleted = IncludeCompleted.IsChecked.GetValueOrDefault();
            Host.SaveSettings();

            SetupColumns();
            FilterKanbans();
        }
        
        /// <summary>
        /// Observed and managed changes only refilter AllTasks in memory; no new query is needed.
        /// </summary>
        private void IncludeObserved_Checked(object sender, RoutedEventArgs e)
        {
            if(!IsReady)
                return;
            
            Host.KanbanSettings.StatusSettings.IncludeObserved = IncludeObserved.IsChecked.GetValueOrDefault();
            Host.SaveSettings();

            FilterKanbans();
        }

        private void IncludeManaged_Checked(object sender, RoutedEventArgs e)
        {
            if(!IsReady)
                return;
            
            Host.KanbanSettings.StatusSettings.IncludeManaged = IncludeManaged.IsChecked.GetValueOrDefault();
            Host.SaveSettings();

            FilterKanbans();
        }

        /// <summary>
        /// The search runs on Enter, or as soon as the box is empty or whitespace, so clearing the
        /// text restores the full list without pressing Enter.
        /// </summary>
        private void Search_KeyUp(object sender, KeyEventArgs e)
        {
            if(string.IsNullOrWhiteSpace(Search.Text) || e.Key == Key.Enter)
            {
                SearchText = Search.Text;
                
                FilterKanbans();
            }
        }

        /// <summary>
        /// These are the fields that CreateModels reads from each kanban; they also become the
        /// field list offered in the export dialog.
        /// </summary>
        private static Columns<Kanban> GetKanbanColumns()
        {
            return ObmeLor.Core.Columns.None<Kanban>().Add(
                x => x.ID,
                x => x.DueDate,
                x => x.Completed,
                x => x.Summary,
                x => x.Status,
                x => x.Employee.ID,
                x => x.Manager.ID,
                x => x.Notes,
                x => x.Title,
                x => x.Job.ID,
                x => x.Job.JobNumber,
                x => x.Job.Name,
                x => x.Type.ID,
                x => x.Type.Code,
                x => x.Priority.Colour,
                x => x.Priority.Code,
                x => x.Number,
                x => x.Attachments,
                x => x.EstimatedTime,
                x => x.Locked
            );
        }
        
        /// <summary>
        /// A real employee is queried through subscriber rows, which brings in tasks they only
        /// observe as well as those assigned to or managed by them; FilterKanbans may later hide
        /// the observed ones. All Staff and Unallocated use GetKanbanFilter instead. Both paths
        /// sort by due date. Task models are rebuilt from scratch, and their Checked state carries
        /// over by ID through SelectedTasks.
        /// </summary>
        public void Refresh()
        {
            using (new WaitCursor())
            {
                IEnumerable<Kanban> kanbans;
                if (SelectedEmployee.ID != CoreUtils.FullGuid && SelectedEmployee.ID != Guid.Empty)
                {
                    var kanbanFilter = FilterBuilder.InQuery(
                        Filter<Kanban>.Where(x => x.ID),
                        GetKanbanSubscriberFilter(),
                        x => x.Kanban.ID);
                    kanbanFilter.And(FilterButton.GetFilter() ?? new Filter<Kanban>().All());
                    
                    kanbans = Client.Query(kanbanFilter,
                        GetKanbanColumns().Cast<Kanban>(),
                        new SortOrder<Kanban>(x => x.DueDate) { Direction = SortDirection.Ascending }).ToObjects<Kanban>();
                }
                else
                {
                    kanbans = new Client<Kanban>()
                        .Query(GetKanbanFilter(), GetKanbanColumns().Cast<Kanban>(),
                            new SortOrder<Kanban>(x => x.DueDate) { Direction = SortDirection.Ascending }).ToObjects<Kanban>();
                }

                AllTasks = CreateModels(kanbans).ToList();
                FilterKanbans();
            }
        }

        /// <summary>
        /// A lazy iterator. Each model is created at the start of its try block, so an exception
        /// while filling it is logged and the partly filled model is still yielded. A kanban is
        /// skipped only if the TaskModel constructor itself throws.
        /// </summary>
        private IEnumerable<TaskModel> CreateModels(IEnumerable<Kanban> kanbans)
        {
            foreach (var kanban in kanbans)
            {
                TaskModel? model = null;
                try
                {
                    model = new TaskModel();

                    var employee = Employees.FirstOrDefault(x => x.ID == kanban.Employee.ID);
                    var manager = Employees.FirstOrDefault(x => x.ID == kanban.Manager.ID);

                    model.Title = kanban.Title;
                    model.ID = kanban.ID;
                    model.Description = kanban.Summary ?? "";
                    model.Status = kanban.Status;
                    // With All Staff, with Unallocated, or when the task is assigned to the
                    // selected employee, the colour comes from the due and completed dates.
                    // Otherwise the task is silver if the selected employee manages it and plum if
                    // they only observe it. A locked task's colour is mixed half and half with
                    // white.
                    var color = SelectedEmployee.ID == Guid.Empty || SelectedEmployee.ID == CoreUtils.FullGuid ||
                                kanban.Employee.ID == SelectedEmployee.ID
                        ? TaskModel.KanbanColor(kanban.DueDate, kanban.Completed)
                        : (kanban.Manager.ID == SelectedEmployee.ID
                            ? System.Drawing.Color.Silver
                            : System.Drawing.Color.Plum);
                    if (kanban.Locked)
                    {
                        color = ImageUtils.MixColors(color, 0.5, System.Drawing.Color.White);
                    }
                    model.Color = System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
                    model.Image = employee?.Image;
                    model.Attachments = kanban.Attachments > 0;
                    model.DueDate = kanban.DueDate;
                    model.CompletedDate = kanban.Completed;
                    model.Locked = kanban.Locked;
                    model.EstimatedTime = kanban.EstimatedTime;

                    if (kanban.Notes != null)
                    {
                        // Notes are joined in reverse of their stored order, with a separator line
                        // between them.
                        model.Notes = string.Join("\n===================================\n",
                            kanban.Notes.Reverse());
                    }

                    model.EmployeeID = kanban.Employee.ID;
                    model.ManagerID = kanban.Manager.ID;

                    // The assignee is named only when it differs from the selected employee, and
                    // the manager only when it is set and differs too. Example: viewing employee
                    // A, a task for B managed by C reads Assigned to B by C. The same task managed
                    // by B reads Assigned to B. A task for A managed by C reads Allocated by C.
                    // Names not found in Employees become empty.
                    string assignedTo = "";
                    if (kanban.Employee.ID != SelectedEmployee.ID)
                    {
                        if(kanban.Employee.ID == Guid.Empty)
                            assignedTo = "Unallocated";
                        else
                            assignedTo = employee != null ? 
                                employee.ID == App.EmployeeID ? App.EmployeeName : employee.Name
                                : "";
                    }
                    string allocatedBy = "";
                    if (kanban.Manager.ID != SelectedEmployee.ID && kanban.Manager.ID != Guid.Empty)
                        allocatedBy = manager != null ? 
                            manager.ID == App.EmployeeID ? App.EmployeeName : manager.Name
                            : "";
                    model.Manager = allocatedBy;

                    if (!string.IsNullOrEmpty(assignedTo))
                    {
                        if (!CoreUtils.IsNullOrWhiteSpace(allocatedBy) && !allocatedBy.Equals(assignedTo))
                        {
                            model.AssignedTo = $"Assigned to {assignedTo} by {allocatedBy}";
                        }
                        else
                        {
                            model.AssignedTo = $"Assigned to {assignedTo}";
                        }
                    } else if (!CoreUtils.IsNullOrWhiteSpace(allocatedBy))
                    {
                        model.AssignedTo = $"Allocated by {allocatedBy}";
                    }
                    else
                    {
                        model.AssignedTo = "";
                    }

                    model.JobID = kanban.Job.ID;
                    model.JobNumber = CoreUtils.NotWhiteSpaceOr(kanban.Job.JobNumber, "");
                    model.JobName = kanban.Job.Name;
                    
                    // Keeps the check mark on tasks that were selected before this rebuild;
                    // SelectedTasks still holds the old models, so the match is by ID.
                    model.Checked = SelectedTasks.Any(x => x.ID == model.ID);

                    model.Type = new KanbanType() { ID = kanban.Type.ID, Code = kanban.Type.Code };
                    model.PriorityColour = kanban.Priority.Colour;
                    model.PriorityCode = kanban.Priority.Code;

                    model.Number = kanban.Number;
                }
                catch (Exception exception)
                {
                    CoreUtils.LogException("", exception);
                }
                
                if( model != null )
                    yield return model;
            }
        }

        /// <summary>
        /// The filters run in this order: job, managed, observed, completed, type, then search.
        /// With IncludeManaged off, tasks the selected employee manages but is not assigned to are
        /// hidden. With IncludeObserved off, except for All Staff, only tasks the employee is
        /// assigned to or manages remain, which removes subscriber-only tasks. The result lists the
        /// selected employee's own tasks first, each group by due date.
        /// </summary>
        private void FilterKanbans()
        {
            var tasks = JobFilterID == Guid.Empty ? AllTasks.Cast<TaskModel>() : AllTasks.Where(x => x.JobSearch(JobFilterID));

            if (!Host.KanbanSettings.StatusSettings.IncludeManaged)
            {
                tasks = tasks.Where(x => x.EmployeeID == SelectedEmployee.ID || x.ManagerID != SelectedEmployee.ID);
            }
            
            if (!Host.KanbanSettings.StatusSettings.IncludeObserved && 
                SelectedEmployee.ID != CoreUtils.FullGuid)
            {
                tasks = tasks.Where(x => x.EmployeeID == SelectedEmployee.ID || x.ManagerID == SelectedEmployee.ID);
            }

            if (!Host.KanbanSettings.StatusSettings.IncludeCompleted)
            {
                // With IncludeCompleted off, tasks keep only an empty CompletedDate.
                tasks = tasks.Where(x => x.CompletedDate.IsEmpty());
            }

            if (SelectedType != CoreUtils.FullGuid)
            {
                tasks = tasks.Where(x => x.Type.ID == SelectedType);
            }
            
            tasks = tasks.Where(x => x.Search(SearchText.Split())).OrderBy(x => x.EmployeeID == SelectedEmployee.ID ? 0 : 1)
                .ThenBy(x => x.DueDate);
            
            // The selection is rebuilt from the Checked flags of the tasks that survive filtering,
            // so checked tasks that are now hidden fall out of SelectedTasks.
            SelectedTasks.Clear();
            
            foreach(var column in Columns)
                column.Tasks.Clear();
            
            foreach (var task in tasks)
            {
                // Tasks whose status has no column are not shown and cannot be selected.
                GetColumn(task.Status)?.Tasks.Add(task);
                if (task.Checked)
                {
                    SelectedTasks.Add(task);
                }
            }

            // Each column regroups its new tasks into projects after it has been refilled.
            foreach(var column in Columns)
                column.RebuildProjects();
        }

        #region ITaskControl Implementation
        
        public ITaskHost Host { get; set; }
        public KanbanViewType KanbanViewType => KanbanViewType.Status;
        /// <summary>
        /// Not set within this class; the event handlers skip their work while it is false, which
        /// prevents settings saves and queries during setup.
        /// </summary>
        public bool IsReady { get; set; }
        public string SectionName => "Task List";

        public DataModel DataModel(Selection selection)
        {
            // None yields nothing for this view. Any other selection uses the checked
            // tasks.
            var ids = (selection switch
                {
                    Selection.All => Tasks,
                    Selection.None => Enumerable.Empty<TaskModel>(),
                    _ => SelectedModels()
                }).Select(x => x.ID).ToArray();
        
            // An empty ID list is replaced by a single Guid.Empty, so the InList filter is never
            // given an empty list.
            if (ids.Length == 0)
                ids = new [] { Guid.Empty };

            return new AutoDataModel<Kanban>(Filter<Kanban>.Where(x => x.ID).InList(ids));
        }

        /// <summary>
        /// Without a sender, this returns the live SelectedTasks list itself, so later filtering
        /// changes what the caller sees. With a sender, it returns a copy that has the sender
        /// appended if it was not already selected.
        /// </summary>
        public IEnumerable<TaskModel> SelectedModels(TaskModel sender = null)
        {
            if (sender == null)
                return SelectedTasks;
            
            var lst = SelectedTasks.ToList();
            if(!lst.Contains(sender)) lst.Add(sender);
            return lst;
        }
        
        #endregion

        /// <summary>
        /// The export runs its own query with GetKanbanFilter, even for a single employee. It
        /// therefore covers tasks assigned to or managed by that employee, rather than the
        /// subscriber-based set that Refresh shows. The in-memory job, type, search and include
        /// filters do not apply to it. The file header names the employee and the current date.
        /// </summary>
        private void Export_Click(object sender, RoutedEventArgs e)
        {
            var columns = GetKanbanColumns();
            var exportForm = new DynamicExportForm(typeof(Kanban), columns.ColumnNames());
            if (!exportForm.ShowDialog().GetValueOrDefault())
                return;
            var kanbans = new Client<Kanban>().Query(GetKanbanFilter(), ObmeLor.Core.Columns.None<Kanban>().Add(exportForm.Fields),
                LookupFactory.DefineSort<Kanban>());

            string exportFileHeader = "Tasks for All Staff";
            
            if (SelectedEmployee.ID != CoreUtils.FullGuid)
            {
                if (SelectedEmployee.ID == Guid.Empty)
                {
                    exportFileHeader = $"Unallocated Tasks";
                }
                else
                {
                    var employee = Employees.FirstOrDefault(x => x.ID == SelectedEmployee.ID);
                    exportFileHeader = employee == null
                        ? $"Tasks for (Unknown)"
                        : $"Tasks for {(employee.ID == App.EmployeeID ? App.EmployeeName : employee.Name)}";
                }
            }
            
            ExcelExporter.DoExport(kanbans, $"{exportFileHeader} ({DateTime.Today:dd-MMM-yy})");
        }

        /// <summary>
        /// Notifies so the bound board template switches between the view modes.
        /// </summary>
        public KanbanViewMode Mode
        {
            get => _mode;
            set
            {
                _mode = value;
                OnPropertyChanged();
            }
        }
        
        /// <summary>
        /// Saves both the mode and the CompactView flag derived from it. This is skipped while the
        /// control is not ready or while PopulateViewTypes suppresses the event.
        /// </summary>
        private void ViewType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if(!IsReady || EventSuppressor.IsSet(Suppress.This))
                return;
            
            if (ViewType.SelectedValue is KanbanViewMode mode)
            {
                Mode = mode;
                Host.KanbanSettings.StatusSettings.ViewMode = mode;
                Host.KanbanSettings.StatusSettings.CompactView = mode == KanbanViewMode.Compact;
                Host.SaveSettings();
            }
        }
        
        /// <summary>
        /// Offers every view mode with its caption and restores the saved one. The suppressor stops
        /// ViewType_SelectionChanged from saving the settings again while they are being applied.
        /// </summary>
        private void PopulateViewTypes()
        {
            using (new EventSuppressor(Suppress.This))
            {
                ViewType.ItemsSource = Enum.GetValues<KanbanViewMode>()
                    .Select(x => new KeyValuePair<KanbanViewMode, string>(x, KanbanViewTemplate.Caption(x)))
                    .ToList();
            
                var mode = Host.KanbanSettings.StatusSettings.ViewMode;
                ViewType.SelectedValue = mode;
                Mode = mode;
            }
        }
        
        /// <summary>
        /// Private key for EventSuppressor, checked by the selection handlers that populate code
        /// must not trigger.
        /// </summary>
        private enum Suppress
        {
            This
        }
    }
}
