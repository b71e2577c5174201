/*
 * Shows each equipment record with its attached schedules, sorted by due date, along with the
 * assigned employee's photo and contact details. Setup starts a background load of employee data
 * and builds the header, which has a checkbox for hiding equipment without schedules and a filter
 * button. Refresh queries the filtered equipment and its schedules, then rebuilds the view models
 * bound to EquipmentList. Employee data may arrive after Refresh has run, so the load's
 * continuation patches the existing rows in place. Properties must be assigned before Setup, and
 * Setup must run before Refresh, because FilterBtn is only created in SetupHeader.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using ObmeLor.Wpf;
using PRS.Shared;
using PrivaTor.Forms;
using PrivaTor.WidgetGroups;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor.Dashboards;

public partial class EquipmentSchedulesDashboard : UserControl, IDashboardWidget<EquipmentDashboardGroup, EquipmentSchedulesDashboardProperties>, IHeaderDashboard, IBasePanel
{
    public EquipmentSchedulesDashboardProperties Properties { get; set; }
    public event LoadSettings<EquipmentSchedulesDashboardProperties> LoadSettings;
    public event SaveSettings<EquipmentSchedulesDashboardProperties> SaveSettings;
    public event DataModelUpdateEvent OnUpdateDataModel;

    public DashboardHeader Header { get; set; } = new DashboardHeader();

    /// <summary>
    /// Equipment from the latest Refresh, keyed by ID. EquipmentLocation_Click reads the tracker
    /// coordinates from it.
    /// </summary>
    private Dictionary<Guid, Equipment> Equipment = new();
    /// <summary>
    /// Thumbnails keyed by employee ID and filled asynchronously by LoadEmployeeImages. The
    /// dictionary is empty until that load finishes, and an entry is null when no thumbnail
    /// document was found.
    /// </summary>
    private Dictionary<Guid, ImageSource> EmployeeImages = new();
    /// <summary>
    /// Employee contact details keyed by ID, also filled by LoadEmployeeImages.
    /// </summary>
    private Dictionary<Guid, Employee> Employees = new();
    /// <summary>
    /// Rows bound to EquipmentList. Each Refresh replaces this list, and the rows are patched in
    /// place once employee data arrives.
    /// </summary>
    private List<EquipmentScheduleViewModel> Models = new();

    private CheckBox ShowSchedulesBox = null!;
    /// <summary>
    /// Assigned in SetupHeader. Calling Refresh before that would dereference this field while it
    /// is still null.
    /// </summary>
    private FilterButton<Equipment> FilterBtn = null!;

    public EquipmentSchedulesDashboard()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Properties must already be assigned, because SetupHeader reads OnlyShowSchedules and Filters
    /// from it.
    /// </summary>
    public void Setup()
    {
        LoadEmployeeImages();
        SetupHeader();
    }

    public string SectionName => "EquipmentSchedules";
    /// <summary>
    /// Ignores the selection and models every equipment record.
    /// </summary>
    public DataModel DataModel(Selection selection) => new AutoDataModel<Selnoto.Classes.Equipment>(new Filter<Selnoto.Classes.Equipment>().All());
    public bool IsReady { get; set; }
    public void CreateToolbarButtons(IPanelHost host) { }
    public Dictionary<string, object[]> Selected() => new();
    public void Heartbeat(TimeSpan time) { }

    public void SetupHeader()
    {
        ShowSchedulesBox = new CheckBox()
        {
            Content = "Only show schedules?",
            IsChecked = Properties.OnlyShowSchedules,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // Both events share one handler, so toggling either way stores the new state and reloads.
        ShowSchedulesBox.Checked += ShowSchedulesBox_Checked;
        ShowSchedulesBox.Unchecked += ShowSchedulesBox_Checked;

        FilterBtn = new FilterButton<Equipment>(
            new GlobalConfiguration<CoreFilterDefinitions>("EquipmentSchedulesDashboard"),
            new UserConfiguration<CoreFilterDefinitions>("EquipmentSchedulesDashboard")
        )
        {
            Width = 25,
            Height = 25,
            Padding = new Thickness(0)
        };
        // This built-in filter keeps only equipment whose Disposed date is null.
        FilterBtn.BuiltInFilters.Add(new DynamicGridFilterComponentBuiltInFilter<Equipment> { Name = "Exclude Disposed",
            GetFilter = () => Filter<Equipment>.Where(x => x.Disposed).IsEqualTo((DateTime?)null)
        });
        FilterBtn.SetSettings(Properties.Filters, false);

        // Selecting filters only stores them in Properties; the reload comes through
        // OnFilterRefresh.
        FilterBtn.OnFiltersSelected += FilterBtn_OnFiltersSelected;
        FilterBtn.OnFilterRefresh += FilterBtn_OnFilterRefresh;

        Header.BeginUpdate()
                .Clear()
                .Add(ShowSchedulesBox)
                .AddRight(FilterBtn)
                .EndUpdate();
    }

    private void ShowSchedulesBox_Checked(object sender, RoutedEventArgs e)
    {
        // A null IsChecked counts as unchecked.
        Properties.OnlyShowSchedules = ShowSchedulesBox.IsChecked ?? false;
        Refresh();
    }

    private void FilterBtn_OnFilterRefresh()
    {
        Refresh();
    }

    private void FilterBtn_OnFiltersSelected(DynamicGridSelectedFilterSettings filters)
    {
        Properties.Filters = filters;
    }


    private void LoadEmployeeImages()
    {
        // Both queries run off the calling thread. FromCurrentSynchronizationContext below
        // captures the caller's context, so the continuation that builds images and touches the
        // view models runs back on that thread.
        Task.Run<(List<Employee> Employees, Dictionary<Guid, byte[]> Documents)>(() =>
            {
                var employees = new Client<Employee>().Query(LookupFactory.DefineFilter<Employee>(), Columns.None<Employee>()
                                    .Add(x => x.ID)
                                    .Add(x => x.Thumbnail.ID)
                                    .Add(x => x.Name)
                                    .Add(x => x.Mobile)
                                    .Add(x => x.Email))
                                .ToObjects<Employee>().ToList();
                
                // Fetches only the documents referenced by the employees' thumbnail IDs, mapped
                // from ID to raw bytes.
                var documents = new Client<ObmeLor.Core.Document>()
                                .Query(
                                    FilterBuilder.InList(Filter<ObmeLor.Core.Document>.Where(x => x.ID), employees.Select(x => x.Thumbnail.ID).ToArray()),
                                    Columns.None<ObmeLor.Core.Document>().Add(x => x.ID).Add(x => x.Data)
                                )
                                .ToDictionary<ObmeLor.Core.Document, Guid, byte[]>(x => x.ID, x => x.Data);

                return (employees, documents);
            })
            .ContinueWith(task =>
            {
                // Employees without a matching document map to null here, and readers fall back to
                // the Lucide.user icon.
                EmployeeImages = task.Result.Employees.ToDictionary<Employee, Guid, ImageSource>(x => x.ID, x =>
                {
                    byte[]? data = task.Result.Documents.GetValueOrDefault(x.Thumbnail.ID);
                    if(data is null) return null;
                    return ObmeLor.WPF.ImageUtils.BitmapImageFromBytes(data);
                })!;
                Employees = task.Result.Employees.ToDictionary(x => x.ID, x => x);
                
                // Refresh may already have built rows showing the anonymous icon and null contact
                // details. This pass rewrites every schedule row with the loaded employee data.
                lock (Models)
                {
                    var anonymous = Lucide.user;
                    foreach (var schedule in Models)
                    {
                        foreach (var scheduleItem in schedule.Schedules)
                        {
                            var employee = Employees?.GetValueOrDefault(scheduleItem.EmployeeID);
                            var vm = scheduleItem;
                            vm.EmployeeImage = (EmployeeImages?.GetValueOrDefault(scheduleItem.EmployeeID) ?? anonymous);
                            scheduleItem.EmployeeMobile = employee?.Mobile;
                            scheduleItem.EmployeeName = employee?.Name;
                            scheduleItem.EmployeeEmail = employee?.Email;
                        }
                    }
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    public void Refresh()
    {
        var equipmentFilter = FilterBtn.GetFilter();

        // Loads the filtered equipment, plus every Schedule attached to an equipment record and
        // flagged IncludeInAggregate, in one QueryMultiple call.
        var results = Client.QueryMultiple(
            new KeyedQueryDef<Equipment>(
                equipmentFilter,
                Columns.None<Equipment>()
                       .Add(x => x.ID)
                       .Add(x => x.Code)
                       .Add(x => x.Description)
                       .Add(x => x.Tracker.ID)
                       .Add(x => x.Tracker.Location.Latitude)
                       .Add(x => x.Tracker.Location.Longitude)
                       .Add(x => x.Tracker.Location.Timestamp)
            ),
            new KeyedQueryDef<Schedule>(Filter<Schedule>.Where(x => x.DocumentClass).IsEqualTo(CoreUtils.EntityName(typeof(Equipment))).And(x => x.IncludeInAggregate).IsEqualTo(true), 
                Columns.None<Schedule>()
                       .Add(x => x.ID)
                       .Add(x => x.Title)
                       .Add(x => x.DueDate)
                       .Add(x => x.DocumentID)
                       .Add(x => x.Employee.ID)
            )
        );
        var equipment = results.Get<Equipment>().Rows.Select(x => x.ToObject<Equipment>());
        // ToDictionary throws if two rows share an ID.
        Equipment = equipment.ToDictionary(x => x.ID, x => x);

        // Groups schedules by the equipment they belong to and sorts each group by ascending
        // DueDate. For example, if one item has schedules due in March and January, January is
        // listed first.
        var schedules = results.Get<Schedule>().Rows.Select(x => x.ToObject<Schedule>())
           .GroupBy(x => x.DocumentID)
           .ToDictionary(x => x.Key, x => x.OrderBy(a => a.DueDate).ToList());

        var anonymous = Lucide.user;
        
        lock (Models)
        {
            Models = new List<EquipmentScheduleViewModel>();
            foreach (var sched in equipment)
            {
                var items = schedules.GetValueOrDefault(sched.ID);
                // Equipment with no schedules is skipped only when OnlyShowSchedules is set;
                // otherwise it gets an empty schedule list.
                if (items is null && Properties.OnlyShowSchedules)
                    continue;
                
                // HasLocation is true when Tracker.ID is not empty, meaning a tracker is linked.
                var schedVM = new EquipmentScheduleViewModel
                {
                    Code = sched.Code,
                    Description = sched.Description,
                    ID = sched.ID,
                    Schedules = (items ?? Enumerable.Empty<Schedule>()).Select(x =>
                    {
                        // Uses whatever employee data has loaded so far. Until LoadEmployeeImages
                        // finishes, name, email and mobile are null and the image is the anonymous
                        // icon.
                        var employee = Employees.GetValueOrDefault(x.Employee.ID);
                        return new ScheduleViewModel
                        {
                            Title = x.Title,
                            DueDate = x.DueDate,
                            ID = x.ID,
                            EmployeeImage = EmployeeImages.GetValueOrDefault(x.Employee.ID) ?? anonymous,
                            EmployeeID = x.Employee.ID,
                            EmployeeEmail = employee?.Email,
                            EmployeeMobile = employee?.Mobile,
                            EmployeeName = employee?.Name
                        };
                    }).ToList() ?? [],
                    
                    HasLocation = sched.Tracker.ID != Guid.Empty
                };
                
                Models.Add(schedVM);
            }
        }

        // A List raises no change notifications, so assigning the new list instance is what makes
        // EquipmentList rebind.
        EquipmentList.ItemsSource = Models;
    }

    public void Shutdown(CancelEventArgs cancel)
    {
    }

    private void Border_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Only elements tagged with a Guid get this menu. Setting Handled stops the element's own
        // context menu from opening as well.
        if (sender is not FrameworkElement { Tag: Guid equipmentID }) return;
        var menu = new ContextMenu();
        menu.AddItem("View Equipment", null, equipmentID, ViewEquipment_Click);
        menu.AddItem("Add Schedule", null, equipmentID, CreateSchedule_Click);
        
        menu.IsOpen = true;
        e.Handled = true;
    }

    private void CreateSchedule_Click(Guid equipmentID)
    {
        // Prefills DocumentClass and DocumentID so the new schedule is linked to this equipment.
        // The list reloads only when the editor returns true.
        if(DynamicGridUtils.EditEntity(new Schedule{DocumentClass = CoreUtils.EntityName(typeof(Equipment)), DocumentID = equipmentID}))
            Refresh();
    }

    private void Grid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: Guid equipmentID }) return;
        var menu = new ContextMenu();
        menu.AddItem("Add Schedule", null, equipmentID, CreateSchedule_Click);
        
        menu.IsOpen = true;
        e.Handled = true;
    }
    
    private void Schedule_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: Guid scheduleID }) return;
        var menu = new ContextMenu();
        menu.AddItem("View Schedule", null, scheduleID, ViewSchedule_Click);
        
        menu.IsOpen = true;
        e.Handled = true;
    }
    
    private void Employee_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: Guid employeeID }) return;

        // An empty ID means the schedule has no employee linked, so no menu is offered.
        if (employeeID == Guid.Empty) return;

        var menu = new ContextMenu();
        menu.AddItem("View Employee", null, employeeID, ViewEmployee_Click);
        
        menu.IsOpen = true;
        e.Handled = true;
    }
    
    private void ViewEquipment_Click(Guid equipmentID)
    {
        // The editor helper returns whether to reload, and a true result triggers a full Refresh.
        // The schedule and employee handlers below work the same way.
        if (DynamicGridUtils.EditEntity<Equipment>(equipmentID))
            Refresh();
    }

    private void ViewSchedule_Click(Guid scheduleID)
    {
        if(DynamicGridUtils.EditEntity<Schedule>(scheduleID))
            Refresh();
    }
    
    private void ViewEmployee_Click(Guid employeeID)
    {
        if(DynamicGridUtils.EditEntity<Employee>(employeeID))
            Refresh();
    }

    private void EquipmentLocation_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must hold an equipment ID. An ID missing from the latest Refresh opens
        // nothing.
        var equipmentID = (Guid)(sender as Button)!.Tag;
        if (!Equipment.TryGetValue(equipmentID, out var equipment)) return;
        
        // Opens a modal map at the tracker's last reported latitude, longitude and timestamp.
        var map = new MapForm(
            equipment.Tracker.Location.Latitude, equipment.Tracker.Location.Longitude, null, equipment.Tracker.Location.Timestamp
        );
        map.ShowDialog();
    }
}
