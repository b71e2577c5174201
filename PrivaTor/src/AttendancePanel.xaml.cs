/*
 * Shows today's attendance as a kanban board of employee cards, one column per employee group.
 * Setup loads employees, roster items and activities, then builds the group columns and one card
 * per employee, and loads the avatar images in the background. Refresh reads today's timesheets,
 * standard leave and unrejected leave requests, then sets each card's times, colours and status
 * text. It tries a timesheet first, then standard leave, then a leave request, then the roster.
 * FilterKanbans turns the shared card list into the board's items using the search text, the
 * filter button, the issues checkbox and the chosen sort. Setup must run before Refresh, because
 * Refresh walks Employees and Kanbans.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.WPF;

using ObmeLor.Clients;
using ObmeLor.DynamicGrid;
using ObmeLor.Logging;

using PRS.Shared;

// ReSharper disable once RedundantNameQualifier
using Client = ObmeLor.Clients.Client;

using Selnoto.Classes;
using C=Selnoto.Classes;
using Activity = Selnoto.Classes.Activity;
using PrivaTor.Panels.Timesheets;
using Syncfusion.UI.Xaml.Kanban;

namespace PrivaTor;

/// <summary>
/// Interaction logic for AttendancePanel.xaml
/// </summary>
public partial class AttendancePanel : IPanel<TimeSheet>
{
    /// <summary>
    /// Search text from the search box, kept on every key press; FilterKanbans matches it without
    /// regard to case against card names and addresses.
    /// </summary>
    private string _search = "";
    
    /// <summary>
    /// Polls every 500 ms to stretch the kanban columns over the board width as it resizes or
    /// columns expand and collapse.
    /// </summary>
    private readonly DispatcherTimer columnsizer = new DispatcherTimer();

    public Filter<AttendanceKanban> KanbanFilter { get; set; }

    /// <summary>
    /// Every activity keyed by ID, filled in Setup; used for card colours and descriptions, and to
    /// find the default sick leave activity.
    /// </summary>
    public Dictionary<Guid, Activity> Activities;
    /// <summary>
    /// When true, cards and group columns are shown for employees whose ShowOnInOutBoard is false.
    /// </summary>
    private bool bIncludeInactive;
    /// <summary>
    /// Employee rows from Setup; Refresh, image loading and the context menu actions all look
    /// employees up in it.
    /// </summary>
    public CoreTable Employees;
    /// <summary>
    /// One card per employee row, built once in Setup and then changed in place; the board only
    /// ever shows filtered views of this list.
    /// </summary>
    private readonly List<AttendanceKanban> Kanbans = new List<AttendanceKanban>();
    /// <summary>
    /// Roster items grouped by employee ID, each group ordered by Day; employees with no roster
    /// items have no key.
    /// </summary>
    private Dictionary<Guid, EmployeeRosterItem[]> Rosters;

    public CoreTable LeaveRequests;
    public CoreTable TimeSheets;
    public CoreTable StandardLeaves;
    private AttendancePanelSettings _settings;

    /// <summary>
    /// Starts the resize timer and applies the saved card view before any data is loaded; Setup and
    /// Refresh fill the board later.
    /// </summary>
    public AttendancePanel()
    {
        InitializeComponent();
        
        columnsizer.Interval = new TimeSpan(0, 0, 0, 0, 500);
        columnsizer.Tick += Columnsizer_Tick;
        columnsizer.IsEnabled = true;

        LoadSettings();

        SelectedView.ItemsSource = new[]{ "Full", "Compact"};
        
    }

    /// <summary>
    /// FilterKanbans only runs from the issues checkbox and sort box handlers once this is true;
    /// nothing in this class sets it.
    /// </summary>
    public bool IsReady { get; set; }

    #region IPanel

    public event DataModelUpdateEvent? OnUpdateDataModel;

    /// <summary>
    /// Reports every loaded employee and today's timesheet rows, whatever the user has clicked on
    /// the board.
    /// </summary>
    public Dictionary<string, object[]> Selected()
    {
        return new Dictionary<string, object[]>
        {
            { CoreUtils.EntityName(typeof(Employee)), Employees.Rows.ToArray() },
            { CoreUtils.EntityName(typeof(C.TimeSheet)), TimeSheets.Rows.ToArray() }
        };
    }

    public void CreateToolbarButtons(IPanelHost host)
    {
    }

    public string SectionName => "Attendance";
    /// <summary>
    /// For any selection other than Selected, every loaded employee ID goes into the filter; for
    /// Selected the ID list is empty. Inactive employees are filtered out unless the board is
    /// showing them.
    /// </summary>
    public DataModel DataModel(Selection selection)
    {
        var ids = (selection != Selection.Selected ? Employees.ExtractValues<Employee, Guid>(x => x.ID).ToArray() : new Guid[] { });
        var filter = FilterBuilder.InList<Employee, Guid>(Filter<Employee>.Where(x => x.ID), ids);

        if (!bIncludeInactive)
            filter.And(x => x.ShowOnInOutBoard);

        return new AttendanceDataModel(filter);
    }

    /// <summary>
    /// Needs Setup to have filled Employees and Kanbans. Each card gets exactly one status from the
    /// first check that claims it. For example, an employee on approved leave who has also clocked
    /// on shows the timesheet times, because CheckTimeSheet wins.
    /// </summary>
    public void Refresh()
    {
        using (new WaitCursor())
        {
            var query = new MultiQuery();
            // Today's timesheets sorted by Start, so for each employee the first matching row is
            // the earliest clock-on and the last is the latest entry.
            query.Add<C.TimeSheet>(FilterBuilder.IsEqualTo(Filter<C.TimeSheet>.Where(x => x.Date), DateTime.Today),
                Columns.None<C.TimeSheet>()
                    .Add(x => x.Employee.ID)
                    .Add(x => x.Start)
                    .Add(x => x.Finish)
                    .Add(x => x.Address)
                    .Add(x => x.Activity.ID)
                    .Add(x => x.SoftwareVersion),
                new SortOrder<C.TimeSheet>(x => x.Start));
            // Standard leave that covers today: From on or before today and To on or after today.
            query.Add<C.StandardLeave>(
                FilterBuilder.IsGreaterThanOrEqualTo(
                    FilterBuilder.IsLessThanOrEqualTo(Filter<C.StandardLeave>.Where(x => x.From), DateTime.Today)
                        .And(x => x.To), DateTime.Today),
                Columns.None<C.StandardLeave>().Add(x => x.From).Add(x => x.FromTime).Add(x => x.To).Add(x => x.ToTime)
                    .Add(x => x.LeaveType.ID));
            // Leave requests that cover today in the same way and whose status is anything other
            // than Rejected, so pending requests count as leave.
            query.Add<C.LeaveRequest>(
                FilterBuilder.IsNotEqualTo(
                    FilterBuilder.IsGreaterThanOrEqualTo(
                            FilterBuilder.IsLessThanOrEqualTo(Filter<C.LeaveRequest>.Where(x => x.From), DateTime.Today)
                                .And(x => x.To), DateTime.Today).And(x => x.Status),
                    LeaveRequestStatus.Rejected),
                Columns.None<C.LeaveRequest>().Add(x => x.Employee.ID).Add(x => x.From).Add(x => x.FromTime).Add(x => x.To)
                    .Add(x => x.ToTime).Add(x => x.LeaveType.ID));
            // All three tables come back from this one call, and the per-employee checks below
            // only read these local tables.
            query.Query();

            TimeSheets = query.Get<C.TimeSheet>();
            StandardLeaves = query.Get<C.StandardLeave>();
            LeaveRequests = query.Get<C.LeaveRequest>();

            foreach (var row in Employees.Rows)
            {
                var empid = row.Get<Employee, Guid>(c => c.ID);
                var kanban = Kanbans.FirstOrDefault(x => string.Equals(x.ID, empid.ToString()));
                                    
                // Employees with no card are skipped; cards are made for every employee row in
                // Setup, so this only skips rows added later.
                if (kanban == null) continue;

                var tsCheck = CheckTimeSheet(empid, kanban);
                if (!tsCheck)
                    tsCheck = CheckStandardLeave(empid, kanban);
                if (!tsCheck)
                    tsCheck = CheckLeaveRequest(empid, kanban);
                if (!tsCheck)
                    tsCheck = CheckRoster(empid, kanban, row);
                if (!tsCheck)
                    UpdateKanban(kanban, TimeSpan.MinValue, TimeSpan.MinValue, "Not Rostered On", "White", "Gainsboro","", "");
            }

            // Re-applies the search, filter and sort so the board picks up the changed card
            // values.
            FilterKanbans();
        }
    }


    /// <summary>
    /// Loads everything that stays fixed for the session in one multi-query, then builds columns
    /// and cards, and only then queues the image load so the cards already exist when ProcessImages
    /// looks them up.
    /// </summary>
    public void Setup()
    {
        Kanban.Columns.Clear();
        
        var queries = Client.QueryMultiple(
            new KeyedQueryDef<Employee>(LookupFactory.DefineFilter<Employee>(),Columns.Required<Employee>().Add(x => x.ID,x => x.Name
                ,x => x.Thumbnail.ID,x => x.Group.ID, x => x.Group.Description,x => x.Type, x => x.ShowOnInOutBoard, x => x.RosterStart), new SortOrder<Employee>(x => x.Name)),
            
            new KeyedQueryDef<EmployeeRosterItem>(
                FilterBuilder.InQuery(Filter<EmployeeRosterItem>.Where(x => x.Employee.ID),
                    LookupFactory.DefineFilter<Employee>(),
                    x => x.ID) , 
                null,
                new SortOrder<EmployeeRosterItem>(x => x.Day)),
            new KeyedQueryDef<Activity>(null, 
                Columns.None<Activity>()
                    .Add(x => x.ID)
                    .Add(x => x.IsLeave)
                    .Add(x => x.IsDefault)
                    .Add(x => x.Description)
                    .Add(x => x.Color)
                )
            );

        Employees = queries.Get<Employee>();
        Activities = queries.Get<Activity>().ToObjects<Activity>().ToDictionary(x => x.ID);
        // Roster items keep their Day order inside each group, and RosterUtils.GetRoster works
        // from that array.
        Rosters = queries.GetObjects<EmployeeRosterItem>().GroupBy(x => x.Employee.ID).ToDictionary(x => x.Key, x=>x.ToArray());
        CreateColumns();
        CreateKanbans();
        
        // Employees without a thumbnail give Guid.Empty and are dropped, so only real document IDs
        // are requested.
        var images = Employees.Rows.Select(r =>
        {
            var guid = r.EntityLinkID<Employee, ImageDocumentLink>(x => x.Thumbnail);
            return guid ?? Guid.Empty;
        }).Where(x => x != Guid.Empty).ToArray();

        var client = new Client<Document>();
        // Asynchronous query: the callback hands the rows to ProcessImages and ignores the error
        // argument.
        client.Query(FilterBuilder.InList(Filter<Document>.Where(x => x.ID), images), Columns.None<Document>().Add(x => x.ID, x => x.Data), null, CoreRange.All, (data, error) =>
        {
            ProcessImages(data);
        });
        
        // Counts employees flagged ShowOnInOutBoard, whether or not they are shown on the board
        // right now.
        TotalStaff.Content = Employees.Rows.Count(x => x.Get<Employee, bool>(c => c.ShowOnInOutBoard, true)).ToString();
    }

    public void Shutdown(CancelEventArgs cancel)
    {

    }

    public void Heartbeat(TimeSpan time)
    {

    }

    #endregion
    
    /// <summary>
    /// The timer is stopped during the resize so another tick cannot run ResizeColumns while one is
    /// in progress, then restarted.
    /// </summary>
    private void Columnsizer_Tick(object sender, EventArgs e)
    {
        
        // Because we are resizing the columns, we need to disable the trigger, just to be safe.
        columnsizer.IsEnabled = false;
        
        // resize the columns
        ResizeColumns();
            
        // start the trigger again
        columnsizer.IsEnabled = true;
    }

    /// <summary>
    /// Collapsed columns each keep 50 pixels, and the expanded columns share what is left. For
    /// example, a width of 1000 with 4 columns, 1 of them collapsed, gives (1000 - 50) / 3 - 2 =
    /// 314.67 per column. The width is only set when it changes, so steady ticks do no layout work.
    /// </summary>
    private void ResizeColumns()
    {
        // Dispatcher processing stays off while the widths are computed and set.
        using (Dispatcher.DisableProcessing())
        {
            const int MIN_COLUMN_SIZE = 50;
            const int PADDING = 2;

            var CollapsedColumns = 0;
            Array.ForEach(Kanban.Columns.ToArray(), x => CollapsedColumns += x.IsExpanded ? 0 : 1);

            // Skips the case of no columns or all columns collapsed, which would divide by zero.
            if (Kanban.Columns.Count > 0 && CollapsedColumns != Kanban.Columns.Count)
            {
                var newColumnWidth = ((Kanban.ActualWidth -
                                       (CollapsedColumns * (MIN_COLUMN_SIZE /* expander image width*/))) /
                                      (Kanban.Columns.Count - CollapsedColumns)) - PADDING;

                if (newColumnWidth != Kanban.ColumnWidth) Kanban.ColumnWidth = newColumnWidth;
            }
        }
    }

    /// <summary>
    /// Every employee row gets a card, including inactive ones; Active carries ShowOnInOutBoard so
    /// FilterKanbans can hide them. Category is the group ID as text, matching the Categories
    /// string of that group's column.
    /// </summary>
    private void CreateKanbans()
    {
        foreach (var row in Employees.Rows)
        {
                            
            var ID = row.Get<Employee, Guid>(x => x.ID, true);
            var Name = row.Get<Employee, string>(x => x.Name, true);
            var GroupID = row.Get<Employee, Guid>(x => x.Group.ID, true);
            var ThumbnailID = row.Get<Employee, Guid>(x => x.Thumbnail.ID, true);
            // A stock icon is shown until ProcessImages swaps in the employee's thumbnail.
            var Image = PRS.Shared.Lucide.circle_user_round;

            var ShowOnBoard = row.Get<Employee, bool>(c => c.ShowOnInOutBoard, true);
            var kanban = new AttendanceKanban
            {
                ID = ID.ToString(),
                Name = Name,
                Category = GroupID.ToString(),
                Image = Image,
                Clockin = "",
                Clockout = "",
                Address = "",
                ColorKey = "White",
                TextColor = "Gainsboro",
                Type = "",
                Version = "",
                Active = ShowOnBoard
            };
            Kanbans.Add(kanban);
        }
    }

    /// <summary>
    /// One column per distinct group among the employees that can be shown, ordered by group
    /// description. Employees with no group share a Guid.Empty column titled "(No Group Assigned)".
    /// Drag and drop is off because the cards only show status.
    /// </summary>
    private void CreateColumns()
    {

        Kanban.Columns.Clear();

        var categories = new List<Tuple<Guid, string>>();
        
        foreach (var row in Employees.Rows)
        {
            var ShowOnBoard = row.Get<Employee, bool>(c => c.ShowOnInOutBoard, true);

            if (bIncludeInactive || ShowOnBoard)
            {
                var GroupID = row.Get<Employee, Guid>(c => c.Group.ID, true);
                var GroupName = row.Get<Employee, string>(c => c.Group.Description, true);

                if (!categories.Any(x => x.Item1.Equals(GroupID)))
                    categories.Add(new Tuple<Guid, string>(GroupID, GroupName));
            }
        }
        
        categories = categories.OrderBy(x => x.Item2).ToList();
        
        foreach (var category in categories)
        {
            var column = new KanbanColumn();
            column.Title = category.Item1 != Guid.Empty ? category.Item2 : "(No Group Assigned)";
            column.Categories = category.Item1.ToString();
            
            column.AllowDrag = false;
            column.AllowDrop = false;
            
            Kanban.Columns.Add(column);
        }
    }

    /// <summary>
    /// Times that are zero or negative, including TimeSpan.MinValue, become empty strings, and
    /// others are formatted hours:minutes; for example 7 h 5 m gives "07:05". FilterKanbans later
    /// parses these strings back with the same format to sort by time.
    /// </summary>
    private void UpdateKanban(AttendanceKanban kanban, TimeSpan start, TimeSpan finish, string address, string background, string foreground, string description, string version)
    {
        kanban.Clockin = start.TotalMilliseconds > 0 ? $"{start:hh\\:mm}" : "";
        kanban.Clockout = finish.TotalMilliseconds > 0 ? $"{finish:hh\\:mm}" : "";
        kanban.Address = address;
        kanban.ColorKey = background;
        kanban.TextColor = foreground;
        kanban.Type = description;
        kanban.Version = version;
    }
    
    /// <summary>
    /// Claims the card if the employee has any timesheet today. Start comes from the earliest
    /// entry; finish, address, activity and version come from the latest. An entry whose finish is
    /// set and already past shows grey as clocked off. Otherwise the card uses the activity colour,
    /// or LightGreen when none is set. For example, a last entry finishing at 12:30 viewed at 14:00
    /// is Gainsboro.
    /// </summary>
    private bool CheckTimeSheet(Guid empid, AttendanceKanban kanban)
    {
        var empstartrows = TimeSheets.Rows.FirstOrDefault(r =>
            r.Get<C.TimeSheet, Guid>(c => c.Employee.ID, true).Equals(empid));
        if (empstartrows == null) return false;
            
        // Get the last timesheet entry for an employee and update the panel with the one that matters.
        
        var empfinishrows = TimeSheets.Rows.LastOrDefault(r =>
            r.Get<C.TimeSheet, Guid>(c => c.Employee.ID, true).Equals(empid));
            
        // The latest row always exists here, because the earliest one was found with the same
        // test.
        var activityid = empfinishrows.Get<C.TimeSheet, Guid>(c => c.Activity.ID, true);
        var activity = activityid != Guid.Empty ? Activities.GetValueOrDefault(activityid) : null;

        var background = "White";
        var finish = empfinishrows.Get<C.TimeSheet, TimeSpan>(c => c.Finish, true);
        // A Finish of zero marks an open timesheet, so it never counts as finished.
        if (finish.Ticks > 0 && (finish < (DateTime.Now - DateTime.Today)))
        {
            background = "Gainsboro";
        }
        else
        {
            background = activity?.Color?? "";
            if (string.IsNullOrWhiteSpace(background))
                background = "LightGreen";
        }
        
        UpdateKanban(kanban, 
                empstartrows.Get<C.TimeSheet, TimeSpan>(c => c.Start, true), 
                empfinishrows.Get<C.TimeSheet, TimeSpan>(c => c.Finish, true),
                empfinishrows.Get<C.TimeSheet, string>(c => c.Address, true),
                background, "Black",
                activity?.Description ?? "",
                empfinishrows.Get<C.TimeSheet, string>(c => c.SoftwareVersion, true)
                );

        return true;
    }

    /// <summary>
    /// Uses the first standard leave row loaded for today; with none loaded it returns false so
    /// Refresh falls through to leave requests. A time is shown only on the leave's first or last
    /// day; a middle day shows no times.
    /// </summary>
    private bool CheckStandardLeave(Guid empid, AttendanceKanban kanban)
    {
        var leaverow = StandardLeaves.Rows.FirstOrDefault();
        if (leaverow == null) return false;

        var activityid = leaverow.Get<C.StandardLeave, Guid>(c => c.LeaveType.ID, true);
        var activity = activityid != Guid.Empty ? Activities.GetValueOrDefault(activityid) : null;
        var background = activity?.Color;
        // Grey and the word "Leave" stand in when the leave type has no activity, or its colour or
        // description is blank.
        if (string.IsNullOrWhiteSpace(background))
            background = "Gainsboro";
        var description = activity?.Description;
        if (string.IsNullOrWhiteSpace(description))
            description = "Leave";
        
        UpdateKanban(kanban, 
                (leaverow.Get<C.StandardLeave, DateTime>(c => c.From, true) == DateTime.Today)
                    ? leaverow.Get<C.StandardLeave, TimeSpan>(c => c.FromTime, true)
                    : TimeSpan.MinValue, 
                (leaverow.Get<C.StandardLeave, DateTime>(c => c.To, true) == DateTime.Today)
                    ? leaverow.Get<C.StandardLeave, TimeSpan>(c => c.ToTime, true)
                    : TimeSpan.MinValue,
                "", background, "Black",
                $"{description}",
                ""
                );
        
        return true;
    }

    /// <summary>
    /// Claims the card if the employee has a leave request covering today that is not rejected.
    /// Colour and description follow the leave type as in CheckStandardLeave. The start or end time
    /// is shown only when today is the request's first or last day.
    /// </summary>
    private bool CheckLeaveRequest(Guid empid, AttendanceKanban kanban)
    {
        var leaverow = LeaveRequests.Rows.FirstOrDefault(r =>
            r.Get<C.LeaveRequest, Guid>(c => c.Employee.ID, true) == empid);
        if (leaverow == null) return false;
        
        var activityid = leaverow.Get<C.LeaveRequest, Guid>(c => c.LeaveType.ID, true);
        var activity = activityid != Guid.Empty ? Activities.GetValueOrDefault(activityid) : null;
        var background = activity?.Color;
        if (string.IsNullOrWhiteSpace(background))
            background = "Gainsboro";
        var description = activity?.Description;
        if (string.IsNullOrWhiteSpace(description))
            description = "Leave";
        
        UpdateKanban(kanban, 
                (leaverow.Get<C.LeaveRequest, DateTime>(c => c.From, true) == DateTime.Today)
                    ? leaverow.Get<C.LeaveRequest, TimeSpan>(c => c.FromTime, true)
                    : TimeSpan.MinValue, 
                (leaverow.Get<C.LeaveRequest, DateTime>(c => c.To, true) == DateTime.Today)
                    ? leaverow.Get<C.LeaveRequest, TimeSpan>(c => c.ToTime, true)
                    : TimeSpan.MinValue,
                "",
                background, "Black",
                $"{description}",
                ""
                );
        
        return true;
    }
    
    /// <summary>
    /// Claims the card only when the employee's roster for today exists and is enabled. The status
    /// is picked by comparing the time now with both shifts in order. For example, with a shift
    /// from 08:00 to 16:00, 07:30 gives "Not Yet Started" in grey and 09:15 gives "Overdue" in
    /// LightSalmon. After both shifts end it gives "No time recorded" with blank times. This is
    /// reached only when no timesheet or leave claimed the card.
    /// </summary>
    private bool CheckRoster(Guid empid, AttendanceKanban kanban, CoreRow empdata)
    {
        var emprosteritem =
            RosterUtils.GetRoster(Rosters.GetValueOrDefault(empid), empdata.Get<Employee, DateTime>(c => c.RosterStart, true), DateTime.Today);
        if (emprosteritem is not { Enabled: true }) return false;
        
        var currenttime = DateTime.Now.TimeOfDay;

        var background = "Gainsboro";
        var foreground = "Black";
        var description = "";
        
        var start = TimeSpan.MinValue;
        var finish = TimeSpan.MinValue;

        if (currenttime < emprosteritem.Start)
        {
            start = emprosteritem.Start;
            finish = emprosteritem.Finish;
            description = "Not Yet Started";
        }
        else if (currenttime < emprosteritem.Finish)
        {
            start = emprosteritem.Start;
            finish = emprosteritem.Finish;
            description = "Overdue";
            background = "LightSalmon";
        }
        else if (currenttime < emprosteritem.Start2)
        {
            start = emprosteritem.Start2;
            finish = emprosteritem.Finish2;
            description = "Not Yet Started (2nd Shift)";
        }
        else if (currenttime < emprosteritem.Finish2)
        {
            start = emprosteritem.Start2;
            finish = emprosteritem.Finish2;
            description = "Overdue (2nd Shift)";
            background = "LightSalmon";
        }
        else 
        {
            description = "No time recorded";
            background = "LightSalmon";
        }

        UpdateKanban(kanban, start, finish, "",background, foreground, description,"");
        
        return true;
    }
    
    /// <summary>
    /// Builds the board's items from the shared card list. A card must match the search on name or
    /// address, be active unless inactive cards are shown, and pass the filter button's filter. The
    /// issues checkbox keeps only leave, overdue and no-time cards. Sort index 1 orders by status
    /// text, with cards that have no address keyed as "~". Indexes 2 and 3 order by clock-on or
    /// clock-off time with blanks last, index 4 by software version, and anything else by name.
    /// </summary>
    private void FilterKanbans()
    {
        var filter = FilterButton.GetFilter();
        
        // Filter and sort the kanbans
        var filteredkanbans = Kanbans.Where(x => (x.Name?.ToUpper().Contains(_search.ToUpper()) == true
                                                  || x.Address?.ToUpper().Contains(_search.ToUpper()) == true)
                                                 && (bIncludeInactive
                                                     || x.Active)
                                                 && filter.Match(x, Client.Factory));
        if (HasIssuesChecked.IsChecked == true)
        {
            filteredkanbans = filteredkanbans.Where(x => x.Type.Contains("Leave") ||
                                                         x.Type.Contains("Overdue") ||
                                                         x.Type.Contains("No time recorded"));
        }
        // Parsing with hh\:mm only handles strings produced by UpdateKanban, so card times must
        // keep that format.
        filteredkanbans = SelectedSort.SelectedIndex switch
        {
            1 => filteredkanbans.OrderBy(x => string.IsNullOrEmpty(x.Address) ? "~" : x.Type),
            2 => filteredkanbans.OrderBy(x =>string.IsNullOrEmpty(x.Clockin) ? TimeSpan.MaxValue : TimeSpan.ParseExact(x.Clockin, "hh\\:mm", null)),
            3 => filteredkanbans.OrderBy(x =>string.IsNullOrEmpty(x.Clockout) ? TimeSpan.MaxValue : TimeSpan.ParseExact(x.Clockout, "hh\\:mm", null)),
            4 => filteredkanbans.OrderBy(x => x.Version),
            _ => filteredkanbans.OrderBy(x => x.Name)
        };
        
        // The query is not run here; the board runs it when it reads its items.
        Kanban.ItemsSource = filteredkanbans;
    }
    #region Avatar Images
    /// <summary>
    /// Each thumbnail document is decoded at most once and the same image is given to every
    /// employee that uses it. Documents with no data leave the stock icon on those cards.
    /// </summary>
    private void ProcessImages(CoreTable data)
    {
        // Update any listed avatar images, exactly what we need to do should be done here. Completely dealing with image in here

        foreach (var row in data.Rows)
        {
            var imageid = row.Get<Document, Guid>(c => c.ID, true);
            var data2 = row.Get<Document, byte[]>(x => x.Data, true);
            if (data2 != null && data2.Length > 0)
            {
                // Load the image
                BitmapImage? image = null;
                // Update any kanban items with this image, going through like this, overcomes the issue of multiple employees using the same image.
                foreach (var empid in Employees.Rows.Where(r =>
                             r.Get<Employee, Guid>(c => c.Thumbnail.ID, true).Equals(imageid))
                             .Select(r => r.Get<Employee, Guid>(c => c.ID, true)))
                {
                    
                    var kanban = Kanbans.FirstOrDefault(x => string.Equals(x.ID, empid.ToString()));

                    if (kanban != null)
                    {
                        // Only load image if it exists, otherwise we leave it how it is.
                        image ??= ImageUtils.LoadImage(data2);
                        kanban.Image = image;
                    }
                }
            }


        }
        // Re-filtering is marshalled onto the panel's dispatcher, because the board's item source
        // is a UI object.
        Dispatcher.Invoke(() =>
        {
            // refresh the Kanban board.
            FilterKanbans();
        });
    }
    #endregion

    #region Context Menu

    /// <summary>
    /// The menu items are found by position (2, 4, 5, 7 and 8), so reordering the menu in the
    /// markup changes which items this updates. The clock item reads "On" unless the card has a
    /// clock-on and no clock-off, the same test ClockOnOff_Click uses. Note items follow the user's
    /// edit and view rights on EmployeeNote. Only one of the show and hide board items is visible,
    /// depending on Active.
    /// </summary>
    private void AttendanceMenu_Opened(object sender, RoutedEventArgs e)
    {
        var menu = sender as ContextMenu;
        var kanban = menu.Tag as AttendanceKanban;
        var activityItem = menu.Items[2] as MenuItem;
        if (string.IsNullOrWhiteSpace(kanban.Clockin) || !string.IsNullOrWhiteSpace(kanban.Clockout))
        {
            activityItem.Header = "Clock Employee On to PRS";
        }
        else
        {
            activityItem.Header = "Clock Employee Out of PRS";
        }

        var addnoteItem = menu.Items[4] as MenuItem;
        var editnoteItem = menu.Items[5] as MenuItem;
        
        if (Security.CanEdit<EmployeeNote>())
        {
            addnoteItem.Visibility = Visibility.Visible;
            editnoteItem.Visibility = Visibility.Visible;
            editnoteItem.Header = "Edit Notes";
        }
        else
        {
            addnoteItem.Visibility = Visibility.Collapsed;
            if (Security.CanView<EmployeeNote>())
            {
                editnoteItem.Visibility = Visibility.Visible;
                editnoteItem.Header = "View Notes";
            }
            else
            {
                editnoteItem.Visibility = Visibility.Collapsed;
            }
        }
        
        var showonboard = menu.Items[7] as MenuItem;
        showonboard.Visibility = !kanban.Active ? Visibility.Visible : Visibility.Collapsed;
        
        var unshowonboard = menu.Items[8] as MenuItem;
        unshowonboard.Visibility = kanban.Active ? Visibility.Visible : Visibility.Collapsed;
    }
    
    /// <summary>
    /// Needs an activity marked as both leave and default, and stops with a message without one.
    /// With several LeaveRequest forms the user picks one and can cancel the whole action. With
    /// exactly one it is used directly, and with none no form is attached. The request runs from
    /// now until 23:59:59 today as Pending, and Refresh runs only if the editor saves it.
    /// </summary>
    private void SickLeave_Click(object sender, RoutedEventArgs e)
    {
        var default_sl = Activities.Values.FirstOrDefault(x => x.IsLeave && x.IsDefault);
        if (default_sl == null)
        {
            MessageBox.Show("You must set up a default Sick Leave Activity before using this option!");
            return;
        }
        
        var kanban = (AttendanceKanban)((MenuItem)sender).Tag;
        var empid = Guid.Parse(kanban.ID);

        var emp = Employees.Rows.FirstOrDefault(r =>
            r.Get<Employee, Guid>(c => c.ID, true).Equals(empid));
        if (emp == null)
        {
            MessageBox.Show("Cannot Find Employee: " + empid);
            return;
        }
        
        // Only the count of forms matters here; the picker dialog below runs its own query.
        var fields = Client.Query<DigitalForm>(
            FilterBuilder.IsEqualTo(Filter<DigitalForm>.Where(x => x.AppliesTo), "LeaveRequest"),
            Columns.None<DigitalForm>().Add(x => x.ID)
            );
        
        DigitalForm? form = null;
        switch (fields.Rows.Count)
        {
            case > 1:
            {
                var leaverequest = new MultiSelectDialog<DigitalForm>(
                    FilterBuilder.IsEqualTo(Filter<DigitalForm>.Where(x => x.AppliesTo), "LeaveRequest"),
                    LookupFactory.DefineLookupColumns<LeaveRequestForm, DigitalForm, DigitalFormLink>(x => x.Form)
                        .Add(x => x.Description),
                    false);
                if (leaverequest.ShowDialog())
                    form = leaverequest.Data().ToObjects<DigitalForm>().First();
                else
                    return;
                break;
            }
            case 1:
                form = fields.Rows.First().ToObject<DigitalForm>();
                break;
        }

        var emdata = emp.ToObject<Employee>();
        
        var leaveRequest = new LeaveRequest();
        leaveRequest.Employee.ID = empid;
        leaveRequest.From = DateTime.Today;
        leaveRequest.FromTime = DateTime.Now.TimeOfDay;
        leaveRequest.To = DateTime.Today;
        leaveRequest.ToTime = new TimeSpan(23, 59, 59);
        leaveRequest.Status = LeaveRequestStatus.Pending;
        leaveRequest.LeaveType.CopyFrom(default_sl);
        leaveRequest.Notes = $"Marked As Sick at {DateTime.Now:hh\\:mm} by {ClientFactory.UserID}";
        
        var editor = new LeaveRequests();
        if (editor.EditItems(new[] { leaveRequest }))
            Refresh();
        else
            return;
        
        // The form is saved only after the leave request editor succeeds, and it links to
        // leaveRequest.ID, which the editor has saved.
        if (form != null)
        {
            // Links the chosen form to the saved leave request through its ID and copies the
            // form's description.
            var requestForm = new LeaveRequestForm();
            requestForm.Description = form.Description;
            requestForm.Parent.ID = leaveRequest.ID;
            requestForm.Form.ID = form.ID;
            Client.Save(requestForm, "Auto Added Sick Leave Form");
        }
    }

    /// <summary>
    /// The time defaults to now with seconds dropped; users allowed to change start and finish
    /// times can edit it, and cancelling the edit does nothing. A card with no clock-on, or one
    /// that is already clocked off, gets a new timesheet starting at that time. Otherwise the
    /// latest of today's open timesheets for the employee is closed. If none is found, nothing is
    /// saved and the board is not refreshed.
    /// </summary>
    private void ClockOnOff_Click(object sender, RoutedEventArgs e)
    {
        var kanban = (AttendanceKanban)((MenuItem)sender).Tag;
        var empid = Guid.Parse(kanban.ID);

        var ok = true;
        var currenttime = new TimeSpan(DateTime.Now.Hour, DateTime.Now.Minute, 0);
        if (Security.IsAllowed<CanChangeStartFinishTimes>())
        {
            ok = TimeEdit.Execute("Enter Time", ref currenttime);
        }

        if (!ok) return;
        
        if (string.IsNullOrWhiteSpace(kanban.Clockin) || !string.IsNullOrWhiteSpace(kanban.Clockout))
        {
            // doesn't have a Clockin or HAS a Clockout
            var timeSheet = new C.TimeSheet();
            timeSheet.Employee.ID = empid;
            timeSheet.Date = DateTime.Today;
            timeSheet.Start = currenttime;
            timeSheet.Notes = $"Clocked in at {DateTime.Now:hh\\:mm} by {ClientFactory.UserID}";

            var client = new Client<C.TimeSheet>();
            client.Save(timeSheet, "Clocked on from In/Out Board");
            Refresh();
        }
        else
        {
            // has Clockin, but no Clockout
            
            // find open timesheet
            var timeSheets = new Client<C.TimeSheet>().Load(
                FilterBuilder.IsEqualTo(
                    FilterBuilder.IsEqualTo(
                        FilterBuilder.IsEqualTo(
                                Filter<C.TimeSheet>.Where(x => x.Date),
                                DateTime.Today)
                            .And(x => x.Finish), TimeSpan.Zero)
                        .And(x => x.Employee.ID), empid),
                new SortOrder<C.TimeSheet>(x => x.Start));
                
            var timeSheet = timeSheets.LastOrDefault();
            if (timeSheet != null)
            {
                // Close timesheet
                timeSheet.Notes = !string.IsNullOrWhiteSpace(timeSheet.Notes) ? timeSheet.Notes + "\n" : "";
                timeSheet.Notes = $"{timeSheet.Notes}Clocked out at {DateTime.Now:hh\\:mm} by {ClientFactory.UserID}";
                timeSheet.Finish = currenttime;
                var client = new Client<C.TimeSheet>();
                client.Save(timeSheet, "Clocked off from In/Out Board");
                Refresh();
            }
        }
    }
    
    /// <summary>
    /// The text is stored on every key, but the board only re-filters when Enter is pressed.
    /// </summary>
    private void Search_KeyUp(object sender, KeyEventArgs e)
    {
        
        var txtbox = sender as TextBox;
        if (txtbox == null) return;
        
        _search = txtbox.Text;
        if (e.Key == Key.Enter) FilterKanbans();
    }
    
    /// <summary>
    /// The user chooses fields from the columns Refresh loaded. The export then re-queries today's
    /// timesheets with just those fields and the default sort, so it reflects the database, not the
    /// board.
    /// </summary>
    private void Export_Click(object sender, RoutedEventArgs e)
    {

        var editor = new DynamicExportForm(typeof(C.TimeSheet), TimeSheets.Columns.Select(x => x.ColumnName));
        if (editor.ShowDialog() != true) return;

        var client = new Client<C.TimeSheet>();
        var data = client.Query(FilterBuilder.IsEqualTo(Filter<C.TimeSheet>.Where(x => x.Date), DateTime.Today),
            Columns.None<C.TimeSheet>().Add(editor.Fields), LookupFactory.DefineSort<C.TimeSheet>());
        
        ExcelExporter.DoExport<C.TimeSheet>(data, $"Attendance {DateTime.Today:dd-MMM-yy}");
    }
    
    /// <summary>
    /// The button's own caption holds the toggle state: "Show All" means inactive cards are hidden
    /// right now. Columns are not rebuilt here, as CreateColumns only runs in Setup.
    /// </summary>
    private void ShowAll_Click(object sender, RoutedEventArgs e)
    {
        if (string.Equals(ShowAll.Content as string, "Show All"))
        {
            ShowAll.Content = "Hide Inactive";
            bIncludeInactive = true;
        }
        else
        {
            ShowAll.Content = "Show All";
            bIncludeInactive = false;
        }

        FilterKanbans();
    }
    
    private void ShowOnInOut_Click(object sender, RoutedEventArgs e)
    {
        var menuItem = sender as MenuItem;
        var model = menuItem.Tag as AttendanceKanban;
        UpdateInOutStatus(model, true);
    }
    
    /// <summary>
    /// The save runs asynchronously, and a failure is only logged. The local employee row and the
    /// card are updated at once, without waiting for the save to finish.
    /// </summary>
    private void UpdateInOutStatus(AttendanceKanban model, bool include)
    {
        var id = Guid.Parse(model.ID);
        var data = Employees.Rows.FirstOrDefault(r =>
            r.Get<Employee, Guid>(c => c.ID, true) == id);
        if (data != null)
        {
            var employee = data.ToObject<Employee>();
            employee.ShowOnInOutBoard = include;
            Client.Save(employee, include ? "Added To" : "Removed From In/Out Board", (o, e) =>
            {
                if (e != null)
                {
                    CoreUtils.LogException(ClientFactory.UserID, e);
                }
            });
            data.Set<Employee, bool>(x => x.ShowOnInOutBoard, include);
            model.Active = include;
        }
    }
    
    private void RemoveFromInOut_Click(object sender, RoutedEventArgs e)
    {
        var menuItem = sender as MenuItem;
        var model = menuItem.Tag as AttendanceKanban;
        UpdateInOutStatus(model, false);
        FilterKanbans();
    }
    
    /// <summary>
    /// An empty note can still be saved if the dialog is confirmed; the note is dated with the time
    /// now.
    /// </summary>
    private void AddNote_Click(object sender, RoutedEventArgs e)
    {
        if (!(sender is FrameworkElement { Tag: AttendanceKanban model })) return;
        var id = Guid.Parse(model.ID);

        var note = "";
        if (TextBoxDialog.Execute("Edit note:", ref note, true))
        {
            var employeenote = new C.EmployeeNote();
            employeenote.Employee.ID = id;
            employeenote.Note = note;
            employeenote.Date = DateTime.Now;
            Client.Save(employeenote, "");
        }
    }
    
    /// <summary>
    /// Opens the employee's notes for today in a dialog grid; the grid is refreshed before the
    /// dialog opens.
    /// </summary>
    private void EditNotes_Click(object sender, RoutedEventArgs e)
    {
        if (!(sender is FrameworkElement { Tag: AttendanceKanban model })) return;
        var id = Guid.Parse(model.ID);

        var content = new TimesheetNotesGrid();
        content.EmployeeID = id;
        content.Date = DateTime.Today;
        content.Refresh(true, true);
        var window = new DynamicContentDialog(content, false);
        window.Title = "Edit Notes";
        window.ShowDialog();
    }
    
    private void AttendancePanelFilterButton_OnFilterRefresh()
    {
        Refresh();
    }

    /// <summary>
    /// The choice is saved as the template key, and the card template changes only if a resource
    /// with that key exists.
    /// </summary>
    private void ChangeView(object sender, RoutedEventArgs e)
    {
        var key = SelectedView.SelectedItem as string == "Compact" ? "CompactAttendanceKanban" : "FullAttendanceKanban";
        _settings.View = key;
        SaveSettings();
        if (TryFindResource(key) is DataTemplate template)
        {
            Kanban.CardTemplate = template;
        }
    }

    /// <summary>
    /// A saved view other than "FullAttendanceKanban" selects Compact in the view box.
    /// </summary>
    private void LoadSettings()
    {
        _settings = new UserConfiguration<AttendancePanelSettings>("").Load();

        if (TryFindResource(_settings.View) is DataTemplate template)
        {
            Kanban.CardTemplate = template;
        }

        SelectedView.SelectedIndex = _settings.View == "FullAttendanceKanban" ? 0 : 1;
    }

    private void SaveSettings()
    {
        new UserConfiguration<AttendancePanelSettings>("").Save(_settings);
    }

    #endregion

    /// <summary>
    /// Re-filters when the issues checkbox changes, once the panel is ready.
    /// </summary>
    private void HasIssuesClicked(object sender, RoutedEventArgs e)
    {
        if (! IsReady) return;
        FilterKanbans();
    }

    /// <summary>
    /// Re-sorts the board when the sort choice changes, once the panel is ready.
    /// </summary>
    private void ChangeSort(object sender, SelectionChangedEventArgs e)
    {
        if (! IsReady) return;
        FilterKanbans();
    }
}
