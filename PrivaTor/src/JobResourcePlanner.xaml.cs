/*
 * Plans staff time against jobs and job stages for each day from today over a chosen number of
 * months, and also shows a calendar of job stages. Setup loads the saved settings and caches jobs,
 * employees, leave and activities while event suppression is on. Refresh then queries bookings,
 * working-day patterns and stages, and fills per-day capacity arrays and grid rows, measured in
 * days of Properties.HoursPerDay. Selecting cells in one grid row fills the assigned and available
 * employee lists, and the actions on those lists create or delete Assignment records and update
 * the cached figures in place. Each settings handler saves Properties through SaveSettings and
 * usually calls Refresh, while the scheduler tab queries stages for its visible range and edits
 * them through context menus and drag-drop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using Syncfusion.Data.Extensions;
using Syncfusion.UI.Xaml.Scheduler;

namespace PrivaTor;

public partial class JobResourcePlanner: UserControl
{
    /// <summary>
    /// Settings for this view, replaced as a whole by DoLoadSettings and written back after each
    /// change. Nearly every method below reads it, so Setup must run before Refresh or any user
    /// handler.
    /// </summary>
    public JobResourcePlannerProperties Properties { get; set; }

    public event LoadSettings<JobResourcePlannerProperties> LoadSettings;

    public event SaveSettings<JobResourcePlannerProperties> SaveSettings;

    private void DoLoadSettings()
    {
        // Falls back to default settings when no handler is attached or the handler returns null,
        // so Properties is set once this returns.
        Properties = LoadSettings?.Invoke(this) ?? new JobResourcePlannerProperties(); 
    }

    private void DoSaveSettings()
    {
        // Does nothing when no host handler is attached, so changes then last only for the
        // session.
        SaveSettings?.Invoke(this, Properties);
    }

    /// <summary>
    /// Key for EventSuppressor. Handlers check it so that control changes made during construction
    /// or Setup don't save settings or trigger a refresh.
    /// </summary>
    private enum Suppress
    {
        This
    }

    /// <summary>
    /// Caches filled by Setup. They start empty rather than null, so queries over them return
    /// nothing before Setup runs.
    /// </summary>
    private ActivityModel[] _activities = new ActivityModel[0];
    private LeaveRequestModel[] _leaverequests = new LeaveRequestModel[0];
    private StandardLeaveModel[] _standardleaves = new StandardLeaveModel[0];
    private Job[] _jobs = Array.Empty<Job>();
    private EmployeeResourceModel[] _emps = new EmployeeResourceModel[0];

    /// <summary>
    /// Bookings loaded by Refresh. The assign and unassign actions add and remove entries here
    /// after saving, which keeps the cache in step without a new query.
    /// </summary>
    private List<Assignment> _assignments = new();

    /// <summary>
    /// One midnight per day from today to today plus MonthsToView months, inclusive. _totals and
    /// _available are indexed in parallel with this array.
    /// </summary>
    private DateTime[] _dates = Array.Empty<DateTime>();

    /// <summary>
    /// Refresh stores the rostered hours net of leave in _totals, and those hours minus bookings in
    /// _available. Both hold days, that is hours divided by HoursPerDay.
    /// </summary>
    private double[] _totals = Array.Empty<double>();
    private double[] _available = Array.Empty<double>();
    
    /// <summary>
    /// Working-day pattern for each job ID, indexed by (int)DayOfWeek so Sunday is entry 0. Jobs
    /// with no entry use _defaultWorkingHours, which comes from company information.
    /// </summary>
    private Dictionary<Guid, List<WorkingDayHours>> _jobWorkingHours = new ();
    private List<WorkingDayHours> _defaultWorkingHours = new();
    
    public JobResourcePlanner()
    {
        // The handlers return early while this suppressor is set, so any selection or size events
        // raised during InitializeComponent are ignored.
        using (new EventSuppressor(Suppress.This))
        {
            InitializeComponent();
        }

        Grid.Planner = this;
        // The selection is checked before it changes and acted on when the mouse button is
        // released, so the employee lists reload once per gesture instead of once per cell.
        Grid.OnBeforeSelection += Grid_OnBeforeSelection;
        Grid.MouseLeftButtonUp += Grid_MouseLeftButtonUp;
    }

    /// <summary>
    /// Call once after the host has wired LoadSettings and SaveSettings. Setup restores the
    /// selectors and controls from Properties and caches the data that Refresh and the handlers
    /// use. It does not call Refresh itself. All of it runs under the suppressor, so setting
    /// control values here does not fire the save-and-refresh handlers.
    /// </summary>
    public void Setup()
    {
        using (new EventSuppressor(Suppress.This))
        {
            DoLoadSettings();

            JobSelector.Setup();
            JobSelector.Settings = Properties.JobSettings;
            JobSelector.Selection = Properties.JobSelection;

            // Read only after the saved settings and selection are applied, so _jobs matches the
            // restored selection.
            _jobs = JobSelector.GetJobData(r => r.ToObject<Job>());

            TeamSelector.Setup();
            TeamSelector.Settings = Properties.TeamSettings;
            TeamSelector.Selection = Properties.TeamSelection;

            // Each EmployeeResourceModel is built with the employee's rosters, which Refresh and
            // the employee lists use to get rostered hours per day.
            _emps = TeamSelector.GetEmployeeData((row, rosters) => new EmployeeResourceModel(row, rosters));
            
            // Keys are month counts. Refresh uses them as MonthsToView to size the date window.
            ViewWindow.ItemsSource = new Dictionary<int, string>() { { 1, "1 Month" }, { 3, "3 Months" }, { 6, "6 Months" }, { 12, "12 months" } };
            ViewWindow.SelectedValue = Properties.MonthsToView;

            // A splitter position of zero means none was saved, so the row height set in XAML is
            // kept.
            if (Properties.SplitterPosition != 0D)
            {
                TeamSelectorRow.Height = new GridLength(Properties.SplitterPosition, GridUnitType.Star);
            }
            if (Properties.EmployeeSplitterPosition != 0D)
            {
                AvailableEmployeesRow.Height = new GridLength(Properties.EmployeeSplitterPosition, GridUnitType.Star);
            }

            HoursSelector.Text = $"{Properties.HoursPerDay:F2}";

            // Index 1 counts unapproved leave requests against availability; index 0 counts only
            // approved ones.
            LeaveType.SelectedIndex = Properties.IncludeUnApprovedLeave == true ? 1 : 0;

            // Index 1 selects JobColumns, in which Refresh computes the figures but leaves the
            // grid rows untouched.
            Orientation.SelectedIndex = Properties.DisplayMode == JobPlannerDisplayMode.JobColumns ? 1 : 0;

            AvailableEmployees.Refresh(true);
            AssignedEmployees.Refresh(true);

            // One round trip loads standard leave, leave requests and activities sorted by code.
            MultiQuery query = new MultiQuery();
            query.Add<StandardLeave>(LookupFactory.DefineFilter<StandardLeave>(), Model<StandardLeaveModel, StandardLeave>.Columns);
            // Declined requests are dropped by the query, so the later IncludeUnApprovedLeave
            // checks only decide between Approved and the other statuses that remain.
            query.Add<LeaveRequest>(FilterBuilder.IsNotEqualTo<LeaveRequest, LeaveRequestStatus>(Filter<LeaveRequest>.Where(x => x.Status), LeaveRequestStatus.Declined), Model<LeaveRequestModel, LeaveRequest>.Columns);
            query.Add<Activity>(LookupFactory.DefineFilter<Activity>(), Columns.None<Activity>().Add(x => x.ID).Add(x => x.Code).Add(x => x.Description), new SortOrder<Activity>(x => x.Code));
            query.Query();

            _standardleaves = query.Get<StandardLeave>().Rows.Select(r => new StandardLeaveModel(r)).ToArray();
            _leaverequests = query.Get<LeaveRequest>().Rows.Select(r => new LeaveRequestModel(r)).ToArray();
            _activities = query.Get<Activity>().Rows.Select(r => new ActivityModel(r)).ToArray();
            // Activities fill the picker whose value becomes the Activity of bookings created by
            // the available-employees action.
            ActivityType.ItemsSource = _activities;
            ActivityType.SelectedValue = Properties.ActivityType;
        }
    }

    public void Shutdown(CancelEventArgs cancel)
    {
        
    }

    /// <summary>
    /// Finds the earliest start and latest finish, as times of day, of all standard leave touching
    /// the date. A leave matches when it begins on or before the date and ends after that midnight.
    /// Leave that began earlier counts from 00:00, and leave running past the date counts to 24:00.
    /// Example: leave 10:00–12:00 and 14:00–16:00 on the date gives start 10:00 and finish 16:00, a
    /// span that includes the gap.
    /// </summary>
    private bool GetStandardLeaveTimes(DateTime date, out TimeSpan start, out TimeSpan finish)
    {
        bool anyleave = false;
        start = TimeSpan.Zero;
        // When nothing matches, the method returns false and the outputs cover the whole day.
        finish = TimeSpan.FromDays(1);

        var leave = _standardleaves.Where(x => x.From <= date && x.To.Add(x.ToTime) > date);

        if (leave.Any())
        {
            anyleave = true;
            // Starts the extremes inverted so the first matching leave sets both of them.
            start = TimeSpan.FromDays(1);
            finish = TimeSpan.Zero;
            foreach (var lv in leave)
            {
                var t = lv.From == date ? lv.FromTime : TimeSpan.Zero;
                start = start > t ? t : start;

                t = lv.To == date ? lv.ToTime : TimeSpan.FromDays(1);
                finish = finish < t ? t : finish;
            }
        }

        return anyleave;
    }
    
    /// <summary>
    /// Takes the total length of standard leave on the date off time, with zero as the floor. Each
    /// leave contributes its part of the day, found as in GetStandardLeaveTimes. Overlapping leaves
    /// are each counted in full, so two overlapping four-hour leaves remove 8h. Example: 7.6h
    /// rostered with leave 13:00–17:00 that day leaves 3.6h.
    /// </summary>
    private void AdjustStandardLeave(DateTime date, ref TimeSpan time)
    {
        TimeSpan value = TimeSpan.Zero;
        foreach (var lv in _standardleaves.Where(x => x.From <= date && x.To.Add(x.ToTime) > date))
        {
            value += (lv.To == date ? lv.ToTime : TimeSpan.FromDays(1)) - (lv.From == date ? lv.FromTime : TimeSpan.Zero);
        }

        time = time >= value ? time - value : TimeSpan.Zero;
    }

    /// <summary>
    /// Same span calculation as GetStandardLeaveTimes, but limited to this employee's requests.
    /// Only approved requests count unless IncludeUnApprovedLeave is set.
    /// </summary>
    private bool GetLeaveRequestTimes(DateTime date, EmployeeResourceModel emp, out TimeSpan start, out TimeSpan finish)
    {
        bool anyleave = false;
        start = TimeSpan.Zero;
        finish = TimeSpan.FromDays(1);

        var leave = _leaverequests.Where(x =>
        {
            if (x.From <= date && x.To.Add(x.ToTime) > date && x.EmployeeID == emp.ID)
            {
                return Properties.IncludeUnApprovedLeave || x.Status == LeaveRequestStatus.Approved;
            }
            return false;
        }
        );

        if (leave.Any())
        {
            anyleave = true;
            start = TimeSpan.FromDays(1);
            finish = TimeSpan.Zero;
            foreach (var lv in leave)
            {
                var t = lv.From == date ? lv.FromTime : TimeSpan.Zero;
                start = start > t ? t : start;

                t = lv.To == date ? lv.ToTime : TimeSpan.FromDays(1);
                finish = finish < t ? t : finish;
            }
        }

        return anyleave;
    }

    /// <summary>
    /// Per-employee form of AdjustStandardLeave, using the same status rule as
    /// GetLeaveRequestTimes, with zero as the floor.
    /// </summary>
    private void AdjustLeaveRequests(DateTime date, EmployeeResourceModel emp, ref TimeSpan time)
    {
        TimeSpan value = TimeSpan.Zero;
        foreach (var lv in _leaverequests.Where(x =>
            {
                if (x.From <= date && x.To.Add(x.ToTime) > date && x.EmployeeID == emp.ID)
                {
                    return Properties.IncludeUnApprovedLeave || x.Status == LeaveRequestStatus.Approved;
                }

                return false;
            }))
        {
            value += (lv.To == date ? lv.ToTime : TimeSpan.FromDays(1)) - (lv.From == date ? lv.FromTime : TimeSpan.Zero);
        }

        time = time >= value ? time - value : TimeSpan.Zero;
    }

    /// <summary>
    /// Recomputes the whole window. It queries the data, builds per-day capacity, per-(date, job,
    /// stage) booked days and stage required days, and then rebuilds the grid rows in DateColumns
    /// mode. In JobColumns mode the arrays are updated but the grid is not touched.
    /// </summary>
    public void Refresh()
    {
        using (new WaitCursor())
        {
            // IDs of the selected employees and jobs, used in the IN filters below.
            var emps = _emps.ToArray(x => x.ID);
            var jobs = _jobs.ToArray(x => x.ID);

            var start = DateTime.Today;
            // The window includes both ends, so a one-month view of a 31-day month has 32 days.
            var finish = start.AddMonths(Properties.MonthsToView);

            // The assignment filter chains the employee list with the from-date and to-date limits
            // and then ORs in the job list, so bookings on the selected jobs load even outside the
            // window. Stages load when they overlap the window (StartDate ≤ finish and EndDate ≥
            // start). Only the first company information row is fetched.
            var multiQuery = Client.QueryMultiple(
                new KeyedQueryDef<Assignment>(
                    FilterBuilder.IsLessThanOrEqualTo(
                        FilterBuilder.IsGreaterThanOrEqualTo(
                            FilterBuilder.InList(Filter<Assignment>.Where(x => x.Employee.ID), emps).And(x => x.Date),
                            start
                        ).And(x => x.Date), finish
                    ).Or(FilterBuilder.InList(Filter<Assignment>.Where(x => x.JobStage.Job.ID), jobs)),
                    Columns.None<Assignment>()
                        .Add(x => x.ID)
                        .Add(x => x.Date)
                        .Add(x => x.Booked.Start)
                        .Add(x => x.Booked.Finish)
                        .Add(x => x.Booked.Duration)
                        .Add(x => x.Job.ID)
                        .Add(x => x.JobStage.ID)
                        .Add(x => x.Employee.ID)
                    ),
                new KeyedQueryDef<Job>(FilterBuilder.InList(Filter<Job>.Where(x => x.ID), _jobs.ToArray(x => x.ID)), Columns.None<Job>()
                        .Add(x => x.ID)
                        .Add(x => x.WorkingDays)
                    ),
                new KeyedQueryDef<CompanyInformation>(Filter.All<CompanyInformation>(), Columns.None<CompanyInformation>()
                        .Add(x => x.WorkingDays), null, CoreRange.Database(1)),
                new KeyedQueryDef<JobStage>(FilterBuilder
                        .IsGreaterThanOrEqualTo(
                            FilterBuilder.IsLessThanOrEqualTo(
                                FilterBuilder
                                    .InList(
                                        Filter<JobStage>.Where(x => x.Job.ID),
                                        jobs
                                    ).And(x => x.StartDate),
                                finish
                            ).And(x => x.EndDate),
                            start),
                    Columns.None<JobStage>()
                        .Add(x => x.ID)
                        .Add(x => x.Name)
                        .Add(x => x.Job.ID)
                        .Add(x => x.StartDate)
                        .Add(x => x.EndDate)
                        .Add(x => x.TotalHours)
                ));

            _assignments = multiQuery.GetList<Assignment>();
            // The WorkingDays text of each job becomes a list that is indexed by day of week.
            _jobWorkingHours = multiQuery.GetObjects<Job>().ToDictionary(x => x.ID, x => WorkingDayHours.Deserialize(x.WorkingDays ?? ""));
            var stages = multiQuery.GetObjects<JobStage>().GroupByDictionary(x => x.Job.ID);
            // Company working days, used for any job without its own pattern.
            _defaultWorkingHours = WorkingDayHours.Deserialize(multiQuery.GetObjects<CompanyInformation>().FirstOrDefault()?.WorkingDays ?? "");
            
            
            var dates = new List<DateTime>();
            // One entry per day, both ends included.
            for (DateTime date = start; date <= finish; date = date.AddDays(1))
            {
                dates.Add(date);
            }

            _dates = dates.ToArray();
            
            // Booked days per (date, job, stage). A stage of Guid.Empty means job-level bookings
            // that have no stage.
            Dictionary<(DateTime, Guid, Guid), double> totals = new();
            double[] availableTotal = new double[dates.Count];
            double[] availableHours = new double[dates.Count];
            
            Dictionary<(DateTime, Guid, Guid), double> requiredHours = new();

            // For each day, capacity is the sum over the selected employees of rostered block
            // hours, less standard leave and that employee's leave. Unassigned capacity then
            // subtracts every loaded booking on that day. Example: two employees at 7.6h, one with
            // 4h of leave, and 6h booked, with HoursPerDay 7.6: capacity is 11.2h or 1.47 days,
            // and unassigned is 5.2h or 0.68 days.
            foreach (var (i, date) in dates.WithIndex())
            {

                double available = 0;
                foreach (var emp in _emps)
                {
                    var blocks = RosterUtils.GetRoster(emp.Roster, emp.RosterStart, date).GetBlocks(date, TimeSpan.Zero, TimeSpan.FromDays(1));
                    var hours = blocks
                        .Aggregate(TimeSpan.Zero, (time, block) => time += block.Duration);
                    
                    AdjustStandardLeave(date, ref hours);
                    AdjustLeaveRequests(date, emp, ref hours);

                    available += hours.TotalHours;

                }

                var unassigned = available;
                var assigned = _assignments.Where(x => x.Date.Date == date.Date).Aggregate(0.0, (value, model) => value + model.Booked.Duration.TotalHours);

                unassigned -= assigned;

                // Job-level cells count only bookings with no stage. Stage bookings are totalled
                // by EvaluateRequiredHours.
                foreach (var (j, job) in _jobs.WithIndex())
                {
                    var jobAssignments = _assignments.Where(x => x.Date.Date == date.Date && x.Job.ID == job.ID && x.JobStage.ID == Guid.Empty);
                    if (jobAssignments.Any())
                    {
                        var total = jobAssignments.Aggregate(0.0, (value, model) => value + model.Booked.Duration.TotalHours);
                        // Stored in days, so 15.2h at HoursPerDay 7.6 becomes 2.
                        totals[(date, job.ID, Guid.Empty)] = total / Properties.HoursPerDay;
                    }
                }

                availableTotal[i] = unassigned / Properties.HoursPerDay;
                availableHours[i] = available / Properties.HoursPerDay;
            }
            
            // Stage rows need the working pattern of their job, so each job's stage list is
            // evaluated with that job's hours or the company default.
            foreach (var (job, stageList) in stages)
            {
                var workingHours = _jobWorkingHours.GetValueOrDefault(job) ?? _defaultWorkingHours;
                foreach (var stage in stageList)
                {
                    Dictionary<DateTime, double> jobTotals = new();
                    Dictionary<DateTime, double> jobRequired = new();
                    
                    EvaluateRequiredHours(stage, workingHours, jobTotals, jobRequired);
                    
                    foreach (var (date, hours) in jobTotals)
                    {
                        totals[(date, job, stage.ID)] = hours;
                    }

                    foreach (var (date, hours) in jobRequired)
                    {
                        requiredHours[(date, job, stage.ID)] = hours;
                    }
                }
            }
            
            _totals = availableHours;
            _available = availableTotal;

            // JobColumns mode keeps the new figures but leaves the grid rows unchanged.
            if (Properties.DisplayMode == JobPlannerDisplayMode.JobColumns)
            {
                return;
            }

            if (Properties.DisplayMode == JobPlannerDisplayMode.DateColumns)
            {
                Grid.Dates = _dates;
                Grid.Items.Clear();

                // The first grid row holds unassigned days per date. The assign and unassign
                // actions find it as Grid.Data.Rows[0], so it has to be added first.
                var total = new JobResourcePlannerGridItem();

                foreach (var (i, date) in dates.WithIndex())
                {
                    total.Values[date] = availableTotal[i];
                }
                
                Grid.Items.Add(total);
                
                // Each job gets a row of job-level booked days, followed by one row per
                // overlapping stage.
                foreach (var (i, job) in _jobs.WithIndex())
                {
                    var workingHours = _jobWorkingHours.GetValueOrDefault(job.ID) ?? _defaultWorkingHours;
                    var item = new JobResourcePlannerGridItem()
                    {
                        Job = job,
                        WorkingHours = workingHours
                    };
                    
                    foreach (var (j, date) in dates.WithIndex())
                    {
                        // Days with no bookings read as 0.
                        item.Values[date] = totals.GetValueOrDefault((date, job.ID, Guid.Empty));
                    }
                    
                    Grid.Items.Add(item);
                    
                    if (stages.TryGetValue(job.ID, out var stageList))
                    {
                        foreach (var stage in stageList)
                        {
                            var stageItem = new JobResourcePlannerGridItem()
                            {
                                Job = job,
                                JobStage = stage,
                                WorkingHours = workingHours,
                            };
                            foreach (var (k, date) in dates.WithIndex())
                            {
                                stageItem.Values[date] =
                                    totals.GetValueOrDefault((date, job.ID, stage.ID));
                                // Required is in days, as set by EvaluateRequiredHours; days
                                // outside the stage's remaining working days read 0.
                                stageItem.Required[date] = requiredHours.GetValueOrDefault((date, job.ID, stage.ID));
                            }
                            
                            Grid.Items.Add(stageItem);
                        }
                    }
                }
                Grid.Refresh(true);   
            }
        }
    }

    #region JobStage Hours Calculator

    /// <summary>
    /// Writes booked days per date to total, and writes to required the days per date still needed
    /// to finish TotalHours by EndDate. Bookings on past days or on non-working days are taken off
    /// TotalHours and their required is 0. Bookings on future working days stay in, so the
    /// spreading below can compare them with the daily target. workingHours needs an entry for each
    /// DayOfWeek; a null entry counts as a non-working day.
    /// </summary>
    private void EvaluateRequiredHours(JobStage stage, List<WorkingDayHours> workingHours, Dictionary<DateTime, double> total, Dictionary<DateTime, double> required)
    {
        var hours = stage.TotalHours;
        // Bookings for this stage grouped by calendar day, using only the date part.
        var stageAssignments = _assignments.Where(x => x.JobStage.ID == stage.ID).GroupByDictionary(x => x.Date.Date);

        foreach (var (date, assignment) in stageAssignments)
        {
            var total_hours = assignment.Sum(x => x.Booked.Duration.TotalHours);
            total[date] = total_hours / Properties.HoursPerDay;
        }

        foreach (var assignment in stageAssignments.SelectMany(x => x.Value))
        {
            // Future working-day bookings are skipped here because the spreading loop counts them
            // per day.
            if (assignment.Date.Date >= DateTime.Today && workingHours[(int)assignment.Date.Date.DayOfWeek] is { IsWorkingDay: true })
            {
                continue;
            }
            
            hours = hours - assignment.Booked.Duration.TotalHours;
            required[assignment.Date.Date] = 0;
        }
        
        // Evaluate whether or not an assignment is possible given the time currently assigned, the required time
        // for the project, the remaining days.
        
        // Follow this algorithm. Divide remaining days * hours by the number of remaining work days.
        var start = DateTime.Today < stage.StartDate.Date ? stage.StartDate.Date : DateTime.Today;
        // Remaining working days from the later of today and StartDate up to EndDate. Non-working
        // days in that range get 0 required.
        var dates = new HashSet<DateTime>();
        for (DateTime date = start; date <= stage.EndDate.Date; date = date.AddDays(1))
        {
            if (workingHours[(int) date.DayOfWeek] is {IsWorkingDay: true})
            {
                dates.Add(date);
            }
            else
            {
                required[date] = 0;
            }
        }
        
        // Hours already booked on each remaining working day, 0 when none.
        var totalDays = dates.ToDictionary(date => date, date =>
        {
            if (stageAssignments.TryGetValue(date, out var list))
            {
                return list.Sum(a => a.Booked.Duration.TotalHours);
            }
            return 0;
        });
        // Each pass spreads the remaining hours evenly over the remaining days. Days already
        // booked at or above that share leave the set, their bookings are taken off hours, and
        // they get 0. Example: 40h over 4 days with 12h booked on one day gives a 10h share; that
        // day drops out and 28h remain over 3 days. The next share, 9.33h, removes no day, so the
        // loop stops.
        while (hours > 0 && dates.Count > 0)
        {
            var value = hours / dates.Count;
            var newDates = new HashSet<DateTime>();
            bool update = false;
            foreach (var currentDate in dates)
            {
                var hoursPerDay = totalDays.GetValueOrDefault(currentDate);
                if (hoursPerDay >= value)
                {
                    hours -= hoursPerDay;
                    update = true;
                    required[currentDate] = 0;
                }
                else
                {
                    newDates.Add(currentDate);
                }
            }
            
            dates = newDates;

            if (!update)
            {
                break;
            }
        }
        
        // Final even share of the hours left. It is 0 when no days remain or the hours have run
        // out.
        var finalValue = dates.Count > 0 ? Math.Max(0,hours) / dates.Count : 0;
        
        foreach (var date in dates)
        {
            // The shortfall against the share, in days. Continuing the example with HoursPerDay 8,
            // each of the three unbooked days needs 9.33 / 8 ≈ 1.17 days.
            required[date] = Convert.ToDouble(finalValue - totalDays.GetValueOrDefault(date)) / Convert.ToDouble(Properties.HoursPerDay);
        }
    }
    #endregion
    
    /// <summary>
    /// Capacity in days for a date, as of the last Refresh. Returns null when the date is not in
    /// the window. The date must equal an entry exactly, and the entries are midnights.
    /// </summary>
    public double? GetTotal(DateTime date)
    {
        int index = _dates.IndexOf(date);
        if (index < 0)
        {
            return null;
        }

        return _totals[index];
    }
    
    /// <summary>
    /// Unassigned days for a date. The assign and unassign actions adjust this in place between
    /// refreshes. Returns null outside the window.
    /// </summary>
    public double? GetAvailable(DateTime date)
    {
        int index = _dates.IndexOf(date);
        if (index < 0)
        {
            return null;
        }
        return _available[index];
    }

    /// <summary>
    /// Cancels the change if any added cell lacks a date tag, or falls on a date that its row's
    /// item does not enable. Outside JobColumns mode it also cancels when the cells that would stay
    /// selected span more than one row.
    /// </summary>
    private void Grid_OnBeforeSelection(DynamicGridSelectionChangingEventArgs args)
    {
        if (args.AddedCells.Any(x =>
            {
                if (x.Item2.Tag is DateTime date)
                {
                    var model = Grid.LoadItem(x.Item1);
                    return !model.IsEnabled(date);
                }
                return true;
            }))
        {
            args.Cancel = true;
            return;
        }
        
        // Only permit a selection that stays within a single row.
        var selection = Grid.GetSelectedCells();
        if (selection.Length > 0 && args.AddedCells.Count > 0 && Properties.DisplayMode != JobPlannerDisplayMode.JobColumns)
        {
            // We need to exclude any match in the removed cells
            var removed = args.RemovedCells.ToHashSet();
            // The current selection minus the cells being removed, plus the added cells, reduced
            // to distinct rows.
            var rows = selection.Where(x => !removed.Contains(x)).Union(args.AddedCells).Select(x => x.Item1).Distinct();
            args.Cancel = rows.Count() > 1;
        }
        
    }

    /// <summary>
    /// Turns the selected cells into one job, its stage and every day from the earliest to the
    /// latest selected date. Cells on rows with no job, such as the totals row, and cells without a
    /// date tag are skipped. Returns false if the cells cover no job, more than one job, or no
    /// date. Example: cells for days 3 and 6 give days 3, 4, 5 and 6, gaps included.
    /// </summary>
    private bool ExtractSelection(out Guid job, out Guid jobStage, out DateTime[] dates)
    {
        DateTime min = DateTime.MaxValue;
        DateTime max = DateTime.MinValue;
        var jobs = new List<Guid>();

        jobStage = Guid.Empty;

        foreach (var (row, column) in Grid.GetSelectedCells())
        {
            var model = Grid.LoadItem(row);

            if (model.Job != null)
            {
                if (column.Tag is DateTime date)
                {
                    if (!jobs.Contains(model.Job.ID))
                    {
                        jobs.Add(model.Job.ID);
                    }

                    // Taken from the last cell read. Guid.Empty means the job-level row.
                    jobStage = (model.JobStage as Entity)?.ID ?? Guid.Empty;

                    // A MinValue date tag does not count toward the range.
                    if (date != DateTime.MinValue)
                    {
                        if (date < min)
                        {
                            min = date;
                        }

                        if (date > max)
                        {
                            max = date;
                        }
                    }
                }
            }
        }

        if (jobs.Count == 1 && max != DateTime.MinValue && min != DateTime.MaxValue)
        {
            job = jobs[0];
            List<DateTime> _dates = new();
            for (DateTime date = min; date <= max; date = date.AddDays(1))
            {
                _dates.Add(date);
            }

            dates = _dates.ToArray();
            return true;
        }

        job = default;
        dates = Array.Empty<DateTime>();
        return false;
    }

    /// <summary>
    /// When the mouse is released on a single-job selection, both employee lists reload for the
    /// chosen days.
    /// </summary>
    private void Grid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (ExtractSelection(out var job, out var jobStage, out var dates))
        {
            LoadAssignedEmployees(job, jobStage, dates);
            LoadAvailableEmployees(dates);
        }
    }

    /// <summary>
    /// Returns the list entry for the ID, adding it if missing. New entries are named from _emps,
    /// or from the ID text when the employee isn't loaded, start with zero Time, and the list is
    /// re-sorted by name. The list passed in is changed, including the employee panels' Items.
    /// </summary>
    private JobPlannerEmployee GetEmployee(Guid id, List<JobPlannerEmployee> list)
    {
        var item = list.FirstOrDefault(x => x.ID == id);
        if (item is null)
        {
            item = new JobPlannerEmployee()
            {
                ID = id,
                Name = _emps.FirstOrDefault(x => x.ID == id)?.Name ?? id.ToString(),
                Time = TimeSpan.Zero
            };

            list.Add(item);
            list.SortBy(x => x.Name);
        }

        return item;
    }

    /// <summary>
    /// For each selected employee, adds up over the given days the rostered hours, less leave and
    /// less that employee's bookings on any job, counting only days with time to spare. Employees
    /// with no spare time on any day are left out. Example: 7.6h rostered on two days, with 7.6h
    /// booked on the first and 3h on the second, gives 4.6h.
    /// </summary>
    private void LoadAvailableEmployees(DateTime[] dates)
    {
        var items = new List<JobPlannerEmployee>();

        foreach (var emp in _emps)
        {
            foreach (var date in dates)
            {
                var block = RosterUtils.GetRoster(emp.Roster, emp.RosterStart, date)?.GetBlocks(date, TimeSpan.Zero, TimeSpan.FromDays(1));
                // A null roster counts as no blocks, so the day adds nothing.
                block ??= new RosterBlock[0];
                var available = block
                    .Aggregate(TimeSpan.Zero, (time, block) => time + block.Duration);

                AdjustStandardLeave(date, ref available);
                AdjustLeaveRequests(date, emp, ref available);

                var assigned = _assignments.Where(x => x.Date == date && x.Employee.ID == emp.ID)
                    .Aggregate(TimeSpan.Zero, (time, assign) => time + assign.Booked.Duration);

                if (available > assigned)
                {
                    var unassigned = available.Subtract(assigned);

                    var item = GetEmployee(emp.ID, items);
                    item.Time += unassigned;
                }
            }
        }

        AvailableEmployees.Items = items.OrderBy(x => x.Name).ToList();
        AvailableEmployees.Refresh(false);
    }

    /// <summary>
    /// With a stage set, returns that stage's bookings on the dates. Otherwise it returns the job's
    /// bookings that have no stage. The result is deferred, so it reads _assignments at the time it
    /// is enumerated.
    /// </summary>
    private IEnumerable<Assignment> GetAssignments(DateTime[] dates, Guid jobID, Guid jobStageID)
    {
        var assignments = _assignments.Where(x => dates.Contains(x.Date));
        assignments = jobStageID != Guid.Empty ? assignments.Where(x => x.JobStage.ID == jobStageID) :
            assignments.Where(x => jobID == x.Job.ID && x.JobStage.ID == Guid.Empty);
        return assignments;
    }

    /// <summary>
    /// Sums each employee's booked time on the selected job or stage over the given days.
    /// </summary>
    private void LoadAssignedEmployees(Guid jobID, Guid jobStage, DateTime[] dates)
    {
        var items = new List<JobPlannerEmployee>();

        foreach (var assignment in GetAssignments(dates, jobID, jobStage))
        {
            var item = GetEmployee(assignment.Employee.ID, items);
            item.Time += assignment.Booked.Duration;
        }

        AssignedEmployees.Items = items.OrderBy(x => x.Name).ToList();
        AssignedEmployees.Refresh(false);
    }


    /// <summary>
    /// Selector settings are saved without a refresh. The later selection handler reads the data.
    /// </summary>
    private void JobSelector_OnSettingsChanged(object sender, JobSelectorSettingsChangedArgs args)
    {
        if (EventSuppressor.IsSet(Suppress.This))
        {
            return;
        }
        Properties.JobSettings = args.Settings;
        DoSaveSettings();
    }

    /// <summary>
    /// A new job selection reloads the cached jobs before saving and refreshing, because Refresh
    /// builds its queries from _jobs.
    /// </summary>
    private void JobSelector_OnSelectionChanged(object sender, JobSelectorSelectionChangedArgs args)
    {
        if (EventSuppressor.IsSet(Suppress.This))
        {
            return;
        }
        Properties.JobSelection = args.Selection;
        _jobs = JobSelector.GetJobData(x => x.ToObject<Job>());
        DoSaveSettings();
        Refresh();
    }

    private void TeamSelector_OnSettingsChanged(object sender, TeamSelectorSettingsChangedArgs args)
    {
        if (EventSuppressor.IsSet(Suppress.This))
        {
            return;
        }
        Properties.TeamSettings = args.Settings;
        DoSaveSettings();
    }
    /// <summary>
    /// A new team selection reloads employees and their rosters before saving and refreshing,
    /// because Refresh builds capacity from _emps.
    /// </summary>
    private void TeamSelector_OnSelectionChanged(object sender, TeamSelectorSelectionChangedArgs args)
    {
        if (EventSuppressor.IsSet(Suppress.This))
        {
            return;
        }
        Properties.TeamSelection = args.Selection;
        _emps = TeamSelector.GetEmployeeData((row, rosters) => new EmployeeResourceModel(row, rosters));
        DoSaveSettings();
        Refresh();
    }

    /// <summary>
    /// Saves the star height of the team selector row so Setup can restore the splitter.
    /// </summary>
    private void JobSelector_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (EventSuppressor.IsSet(Suppress.This))
        {
            return;
        }
        Properties.SplitterPosition = TeamSelectorRow.Height.Value;
        DoSaveSettings();
    }

    /// <summary>
    /// Changing the month count changes the size of _dates, so a full Refresh is needed.
    /// </summary>
    private void ViewWindow_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (EventSuppressor.IsSet(Suppress.This))
        {
            return;
        }
        Properties.MonthsToView = (int)ViewWindow.SelectedValue;
        DoSaveSettings();
        Refresh();
    }

    /// <summary>
    /// Steps HoursPerDay down by a quarter hour with 0.25 as the floor, which keeps it above zero
    /// for every division by it. These buttons don't check the suppressor.
    /// </summary>
    private void HoursSelector_Down_Click(object sender, RoutedEventArgs e)
    {
        Properties.HoursPerDay = Math.Max(0.25, Properties.HoursPerDay - 0.25);
        HoursSelector.Text = $"{Properties.HoursPerDay:F2}";
        DoSaveSettings();
        Refresh();
    }

    /// <summary>
    /// Steps HoursPerDay up by a quarter hour with 24 as the cap, then saves and refreshes.
    /// </summary>
    private void HoursSelector_Up_Click(object sender, RoutedEventArgs e)
    {
        Properties.HoursPerDay = Math.Min(24, Properties.HoursPerDay + 0.25);
        HoursSelector.Text = $"{Properties.HoursPerDay:F2}";
        DoSaveSettings();
        Refresh();
    }

    private void ActivityType_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (EventSuppressor.IsSet(Suppress.This))
        {
            return;
        }
        // A cleared picker stores Guid.Empty. New bookings take this value as their Activity.
        Properties.ActivityType = (Guid?)ActivityType.SelectedValue ?? Guid.Empty;
        DoSaveSettings();
    }

    private void AvailableEmployees_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (EventSuppressor.IsSet(Suppress.This))
        {
            return;
        }
        // Saves the star height of the available-employees row so Setup can restore it.
        Properties.EmployeeSplitterPosition = AvailableEmployeesRow.Height.Value;
        DoSaveSettings();
    }

    /// <summary>
    /// Books each chosen employee on the selected job or stage for every selected day, filling
    /// every gap where they are rostered, not on leave and not already booked. The day is split at
    /// every roster block edge, leave span edge and booking edge. Each pair of neighbouring edges
    /// is a slot, and a slot that passes all four checks becomes a new Assignment. Example: roster
    /// 08:00–16:00 with a booking 10:00–12:00 gives edges 8, 10, 12 and 16, and new slots 8–10 and
    /// 12–16, 6h in all.
    /// </summary>
    private void AvailableEmployees_OnOnAction(object sender, JobPlannerEmployee[] availables)
    {
        // A slot counts as rostered only if it lies wholly inside one block.
        bool IsRostered(RosterBlock[] blocks, TimeSpan start, TimeSpan finish)
        {
            foreach (var block in blocks)
            {
                if (block.Start <= start && block.Finish >= finish)
                {
                    return true;
                }
            }
            return false;
        }
        // Shared by CheckEdges, which adds each time only once. It is cleared for each employee
        // and day.
        List<TimeSpan> edges = new();

        void CheckEdges(TimeSpan[] times)
        {
            foreach (var time in times)
            {
                if (!edges.Contains(time))
                {
                    edges.Add(time);
                }
            }
        }
        
        // True when the slot lies wholly inside the full date-and-time span of some standard
        // leave.
        bool IsStandardLeave(DateTime date, TimeSpan start, TimeSpan finish)
        {
            return _standardleaves.Any(x => x.From.Add(x.FromTime) <= date.Add(start) && x.To.Add(x.ToTime) >= date.Add(finish));
        }

        // Checks this employee's loaded requests whatever their status. Declined ones are already
        // left out by the query in Setup.
        bool IsLeaveRequest(DateTime date, EmployeeResourceModel emp, TimeSpan start, TimeSpan finish)
        {
            return _leaverequests.Any(x =>
            {
                if (x.EmployeeID == emp.ID)
                {
                    return x.From.Add(x.FromTime) <= date.Add(start) && x.To.Add(x.ToTime) >= date.Add(finish);
                }

                return false;
            });
        }

        // True when the slot lies wholly inside one existing booking.
        bool IsAssigned(Assignment[] assignments, TimeSpan start, TimeSpan finish)
        {
            foreach (var assignment in assignments)
            {
                if (assignment.Booked.Start <= start && assignment.Booked.Finish >= finish)
                {
                    return true;
                }
            }

            return false;
        }

        // Find the requested filter data - job id, job stage id, dates.
        if (ExtractSelection(out var job, out var jobStage, out var dates))
        {
            // Assign Available Employees to the requested Jobs/Stages
            // Assignment uses the standard roster time, reduced by standard leave.

            // Add the assignment to the employee
            List<Assignment> newassignments = new List<Assignment>();
            HashSet<(CoreRow, JobResourcePlannerGridItem)> updated = new HashSet<(CoreRow, JobResourcePlannerGridItem)>();
            foreach (var available in availables)
            {
                foreach (var date in dates)
                {
                    // Index into _available for this day, used when the grid rows are updated.
                    var column = _dates.IndexOf(date);
                    
                    // Find the employee in question
                    var emp = _emps.FirstOrDefault(x => x.ID == available.ID);
                    
                    if (emp != null)
                    {
                        var roster = RosterUtils.GetRoster(emp.Roster, emp.RosterStart, date)?.GetBlocks(date, TimeSpan.Zero, TimeSpan.FromDays(1));
                        roster ??= new RosterBlock[0];
                        
                        // Find times where the employee is rostered on, doesnt have standard leave, doesnt have leave requests
                        edges.Clear();
                        CheckEdges(roster.SelectMany(x => new TimeSpan[] { x.Start, x.Finish }).ToArray());

                        // Only the outer span of the day's leave adds edges. The slot checks below
                        // decide which slots are actually on leave.
                        if (GetStandardLeaveTimes(date, out var stStart, out var stFinish))
                        {
                            CheckEdges(new TimeSpan[] { stStart, stFinish });
                        }

                        if (GetLeaveRequestTimes(date, emp, out var lrStart, out var lrFinish))
                        {
                            CheckEdges(new TimeSpan[] { lrStart, lrFinish });
                        }
                     
                        var assignments = _assignments.Where(x => x.Date == date && x.Employee.ID == emp.ID).ToArray();
                        foreach (var assignment in assignments)
                        {
                            CheckEdges(new TimeSpan[] { assignment.Booked.Start, assignment.Booked.Finish });
                        }

                        edges.Sort();

                        // Hours newly booked for this employee on this day.
                        double r_total = 0;
                        for (int i = 0; i < edges.Count - 1; i++)
                        {
                            var from = edges[i];
                            var to = edges[i + 1];
                            
                            if( IsRostered(roster, from, to)
                                && !IsStandardLeave(date, from, to)
                                && !IsLeaveRequest(date, emp, from, to) 
                                && !IsAssigned(assignments, from, to)
                                )
                            {
                                var assignment = new Assignment();
                                assignment.Activity.ID = Properties.ActivityType;
                                assignment.Employee.ID = emp.ID;
                                assignment.Date = date;
                                assignment.Job.ID = job;
                                assignment.JobStage.ID = jobStage;
                                assignment.Booked.Start = from;
                                assignment.Booked.Finish = to;
                                assignment.Booked.Duration = to - from;
                                newassignments.Add(assignment);

                                r_total += assignment.Booked.Duration.TotalHours;
                            }
                        }
                        
                        // In DateColumns mode the grid is updated in place: the total row loses
                        // the new time, with zero as the floor, and the target row gains it, both
                        // rounded to 5 places. Example: 6h at HoursPerDay 7.6 moves 0.78947 days.
                        if (Properties.DisplayMode != JobPlannerDisplayMode.JobColumns)
                        {
                            var totalrow = Grid.Data.Rows[0];
                            var total = Grid.LoadItem(totalrow);
                            
                            // The target row is the one whose item ID matches the stage, or the
                            // job when there is no stage. If no row matches, the handler returns
                            // here before anything is saved.
                            var jobstagerow = jobStage != Guid.Empty ? jobStage : job;

                            var model = Grid.Items.FirstOrDefault(x => x.ID == jobstagerow);

                            if( model == null )
                            {
                                return;
                            }
                            var row = Grid.Data.Rows[Grid.Items.IndexOf(model)];
                            _available[column] = Math.Round(Math.Max(0, _available[column] - (r_total/ Properties.HoursPerDay)), 5);
                            total.Values[date] = _available[column];
                            model.Values[date] = Math.Round(model.Values.GetValueOrDefault(date) + (r_total/ Properties.HoursPerDay), 5);
                            
                            updated.Add((row,model));
                            
                            Grid.InvalidateRow(row);
                            Grid.InvalidateRow(totalrow);
                        }   
                    }
                }

                // Moves the employee's entry from the available list to the assigned list. Its
                // full available Time is added, whatever the slots actually booked.
                var removed = AvailableEmployees.Items.FirstOrDefault(x => x.ID == available.ID);
                if (removed != null)
                {
                    AvailableEmployees.Items.Remove(removed);
                    var addition = GetEmployee(removed.ID, AssignedEmployees.Items);
                    addition.Time += removed.Time;
                }
            }

            if (newassignments.Count != 0)
            {
                using (new WaitCursor())
                {
                    // Saved before the cache is updated, so the required values recomputed below
                    // include the new bookings.
                    Client.Save(newassignments, "Assigned by Job Planner");
                    _assignments.AddRange(newassignments);
                    foreach (var (row,model) in updated)
                    {
                        if (model.JobStage != null)
                        {
                            var workingHour = _jobWorkingHours.GetValueOrDefault(model.Job.ID) ?? _defaultWorkingHours;
                            Dictionary<DateTime, double> hours = new Dictionary<DateTime, double>();
                            // Only the required values are used. Dates that the new result does
                            // not include keep their earlier Required value.
                            EvaluateRequiredHours(model.JobStage, workingHour, new Dictionary<DateTime, double>(), hours);
                            foreach (var (date, required) in hours)
                            {
                                model.Required[date] = Convert.ToDouble(required);
                            }
                            
                            Grid.InvalidateRow(row);
                        }
                    }

                    AssignedEmployees.Refresh(false);
                    AvailableEmployees.Refresh(false);
                }
            }

        }
    }

    /// <summary>
    /// Reverses the booking for the chosen employees on the selected job or stage and days. For
    /// each day their booked time goes back to the total row and comes off the target row. Their
    /// bookings are then deleted, they move back to the available list, they leave the cache, and
    /// the stage required values are recomputed.
    /// </summary>
    private void AssignedEmployees_OnOnAction(object sender, JobPlannerEmployee[] employees)
    {
        if (ExtractSelection(out var job, out var jobStage, out var dates))
        {
            var updated = new HashSet<(CoreRow, JobResourcePlannerGridItem)>();
            foreach (var date in dates)
            {
                var column = _dates.IndexOf(date);
                var assignments = GetAssignments(new DateTime[] { date }, job, jobStage).Where(x =>
                    employees.Any(e => e.ID == x.Employee.ID)).ToArray();
                var duration = assignments.Aggregate(TimeSpan.Zero,
                    (ass, assign) => ass += assign.Booked.Duration);
                
                
                if (Properties.DisplayMode != JobPlannerDisplayMode.JobColumns)
                {
                    var totalrow = Grid.Data.Rows[0];    
                    var total = Grid.LoadItem(totalrow);
                    
                    // The chosen employees' booked time on this day goes back to the unassigned
                    // total, in days and rounded to 5 places.
                    _available[column] = Math.Round(_available[column] + (duration.TotalHours / Properties.HoursPerDay), 5);
                    total.Values[date] = _available[column];
                   
                    var jobstagerow = jobStage != Guid.Empty ? jobStage : job;

                    var model = Grid.Items.FirstOrDefault(x => x.ID == jobstagerow);

                    if( model == null )
                    {
                        return;
                    }
                    
                    var row = Grid.Data.Rows[Grid.Items.IndexOf(model)];
                    model.Values[date] =
                        Math.Round(model.Values.GetValueOrDefault(date) - (duration.TotalHours / Properties.HoursPerDay), 5);
                    
                    
                    updated.Add((row,model));
                    
                    Grid.InvalidateRow(row);
                    Grid.InvalidateRow(totalrow);
                }   
            }

            // All the chosen employees' bookings on the selection across every selected day, read
            // before the cache is changed.
            var all_assignments = GetAssignments(dates, job, jobStage).Where(x => employees.Any(e => e.ID == x.Employee.ID))
                .ToArray();
            if (all_assignments.Length != 0)
            {
                using (new WaitCursor())
                {
                    Client.Delete(all_assignments, "Deleted from Job Planner");

                    // Each entry's time is added to any existing available entry, then the entry
                    // leaves the assigned list.
                    foreach (var employee in AssignedEmployees.Items.Where(x => employees.Any(e => e.ID == x.ID))
                                 .ToArray())
                    {
                        var addition = GetEmployee(employee.ID, AvailableEmployees.Items);
                        addition.Time += employee.Time;
                        AssignedEmployees.Items.Remove(employee);
                    }

                    foreach (var assignment in all_assignments)
                    {
                        _assignments.Remove(assignment);
                    }
                    
                    foreach (var (row,model) in updated)
                    {
                        if (model.JobStage != null)
                        {
                            var workingHour = _jobWorkingHours.GetValueOrDefault(model.Job.ID) ?? _defaultWorkingHours;
                            Dictionary<DateTime, double> hours = new Dictionary<DateTime, double>();
                            EvaluateRequiredHours(model.JobStage, workingHour, new Dictionary<DateTime, double>(), hours);
                            foreach (var (date, required) in hours)
                            {
                                model.Required[date] = Convert.ToDouble(required);
                            }
                            
                            Grid.InvalidateRow(row);
                        }
                    }

                    AssignedEmployees.Refresh(false);
                    AvailableEmployees.Refresh(false);
                }

            }
        }
    }

    private void LeaveType_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (EventSuppressor.IsSet(Suppress.This))
        {
            return;
        }
        // Index 1 or above counts unapproved leave, which changes capacity, so Refresh follows.
        Properties.IncludeUnApprovedLeave = LeaveType.SelectedIndex > 0;
        DoSaveSettings();
        Refresh();
    }

    private void Orientation_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (EventSuppressor.IsSet(Suppress.This))
        {
            return;
        }
        // Index 1 or above switches to JobColumns mode.
        Properties.DisplayMode = (Orientation.SelectedIndex > 0) ? JobPlannerDisplayMode.JobColumns : JobPlannerDisplayMode.DateColumns;
        DoSaveSettings();
        Refresh();
    }

    private void AvailableEmployees_OnAfterRefresh(object sender, AfterRefreshEventArgs args)
    {
        // Keeps the list sorted by name after each refresh, matching the order GetEmployee keeps.
        AvailableEmployees.Items = AvailableEmployees.Items.OrderBy(x => x.Name).ToList();
    }

    private void AssignedEmployees_OnAfterRefresh(object sender, AfterRefreshEventArgs args)
    {
        AssignedEmployees.Items = AssignedEmployees.Items.OrderBy(x => x.Name).ToList();
    }
    #region Scheduler View

    private void Data_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The planner settings panel is shown only while the job view tab is selected.
        Settings.Visibility = Data.SelectedTab == JobView ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Reused for every query. It is cleared each time the visible range changes and becomes the
    /// scheduler's ItemsSource.
    /// </summary>
    private ScheduleAppointmentCollection appointments = new ();

    /// <summary>
    /// Loads the stages overlapping the visible range (StartDate ≤ range end and EndDate ≥ range
    /// start) and the distinct names of employees booked on each, then rebuilds the appointments.
    /// </summary>
    private void Schedule_OnQueryAppointments(object sender, Syncfusion.UI.Xaml.Scheduler.QueryAppointmentsEventArgs e)
    {
        appointments.Clear();

        var columns = Columns.Required<JobStage>()
            .Add(x => x.ID)
            .Add(x => x.StartDate)
            .Add(x => x.EndDate)
            .Add(x => x.Name)
            .Add(x => x.Job.ID)
            .Add(x => x.Job.JobNumber)
            .Add(x => x.Job.Name)
            .Add(x => x.Type.ID)
            .Add(x => x.Type.Color)
            .Add(x => x.Type.Description)
            .Add(x => x.Type.Color)
            .Add(x => x.Calendar.ID)
            .Add(x => x.Calendar.Name)
            .Add(x => x.Calendar.Monday)
            .Add(x => x.Calendar.Tuesday)
            .Add(x => x.Calendar.Wednesday)
            .Add(x => x.Calendar.Thursday)
            .Add(x => x.Calendar.Friday)
            .Add(x => x.Calendar.Saturday)
            .Add(x => x.Calendar.Sunday)
            .Add(x => x.Apprentices)
            .Add(x => x.ApprenticeHours)
            .Add(x => x.Supervisors)
            .Add(x => x.SupervisionHours)
            .Add(x => x.Tradespersons)
            .Add(x => x.TradesHours);
        
        var filter = FilterBuilder.IsGreaterThanOrEqualTo(
            FilterBuilder.IsLessThanOrEqualTo(
                Filter<JobStage>.Where(x => x.StartDate), e.VisibleDateRange.ActualEndDate
            ).And(x => x.EndDate), e.VisibleDateRange.ActualStartDate
        );
        
        var multiquery = Client.QueryMultiple(
            new KeyedQueryDef<JobStage>(filter, columns),
            new KeyedQueryDef<Assignment>(FilterBuilder.InQuery(Filter<Assignment>.Where(x => x.JobStage.ID), filter, x => x.ID), Columns.None<Assignment>()
                .Add(x => x.JobStage.ID)
                .Add(x => x.Employee.Name))
        );

        var stages = multiquery.GetArray<JobStage>();
        
        // Distinct employee names per stage, used for each appointment's tooltip.
        var employees = multiquery.GetObjects<Assignment>().GroupBy(x => x.JobStage.ID).ToDictionary(x => x.Key,
            x => x.Select(a => a.Employee.Name).Distinct().ToList());
        
        foreach (var stage in stages)
        {
            CreateAppointment(stage, employees.GetValueOrDefault(stage.ID));
        }

        Schedule.ItemsSource = appointments;
    }

    /// <summary>
    /// Scheduler appointment wrapping a stage. Setting Stage calls Reload, so times, colours and
    /// subject follow the wrapped stage.
    /// </summary>
    private class StageModel : ScheduleAppointment
    {
        private JobStage _stage;

        public List<string> Employees { get; }

        /// <summary>
        /// A heading line followed by one "- name" line per employee. An empty list gives just the
        /// heading.
        /// </summary>
        public string ToolTipContent
        {
            get
            {
                return "Employees:\n" + string.Join('\n',
                    Employees.Select(x => "- " + x));
                
            }
        }

        public StageModel(JobStage stage, List<string> employees)
        {
            Stage = stage;
            Employees = employees;
        }

        public JobStage Stage
        {
            get => _stage;
            // Tells the compiler that this setter assigns _stage, so the constructor leaves it
            // non-null.
            [MemberNotNull(nameof(_stage))]
            set
            {
                _stage = value;
                Reload();
            }
        }

        /// <summary>
        /// Copies the stage's dates and type colour onto the appointment as an all-day item. A
        /// blank colour string gives a transparent background. The subject is the job number and
        /// job name.
        /// </summary>
        public void Reload()
        {
            var color = !string.IsNullOrWhiteSpace(_stage.Type.Color)
                    ? (Color)ColorConverter.ConvertFromString(_stage.Type.Color)
                    : Colors.Transparent;
            StartTime = _stage.StartDate;
            EndTime = _stage.EndDate;
            IsAllDay = true;
            AppointmentBackground = new SolidColorBrush(color);
            Foreground = new SolidColorBrush(color.GetForegroundColor(130));
            Subject = _stage.Job.JobNumber + ": " + _stage.Job.Name;
        }
    }
    
    private void CreateAppointment(JobStage stage, List<string> employees)
    {
        // A null employee list is replaced by an empty one, so ToolTipContent has something to
        // join.
        var model = new StageModel(stage, employees ?? new List<string>());

        appointments.Add(model);
    }

    /// <summary>
    /// Stage types for the Create Booking submenu, loaded on the first cell menu. Set back to null
    /// when a new stage uses one of them, so the next menu queries again.
    /// </summary>
    private List<JobStageType> types;
    
    private void Schedule_AppointmentEditorOpening(object sender,
        Syncfusion.UI.Xaml.Scheduler.AppointmentEditorOpeningEventArgs e)
    {
        // The built-in editor is blocked. Stages are opened through the context menu actions
        // instead.
        e.Cancel = true;
    }

    /// <summary>
    /// Adds a menu item named after the menu enum value. Clicking it calls action with the data
    /// captured when the menu was built. With a null action the item does nothing when clicked.
    /// </summary>
    private void CreateMenu<T>(ItemsControl menu, CalendarMenuName name, string header, Action<T> action, T data)
    {
        MenuItem item = new MenuItem();
        item.Name = name.ToString();
        item.Header = header;
        if (action is not null)
        {
            item.Click += (o, args) =>
            {
                action(data);
            };
        }
        menu.Items.Add(item);
    }

    /// <summary>
    /// Starts a one-day stage on the selected date, named and typed from the chosen stage type, and
    /// opens it in the stages grid editor. Only a confirmed edit adds the appointment and clears
    /// the paste buffer.
    /// </summary>
    private void CreateJobStage(JobStageType type)
    {
        if (Schedule.SelectedDate == null)
        {
            return;
        }

        var stage = new JobStage
        {
            StartDate = Schedule.SelectedDate.Value,
            EndDate = Schedule.SelectedDate.Value,
            Name = type.Description
        };
        stage.Type.CopyFrom(type);
        
        var grid = new JobStagesGrid();
        if (grid.EditItems(new[] {stage}))
        {
            CreateAppointment(stage, null);
            _copiedModel = null;
        }

        if (types?.Any(x => x.ID == stage.Type.ID) == true)
        {
            types = null;
        }
    }

    /// <summary>
    /// Edits the wrapped stage in place. After a confirmed edit, Reload shows the new dates and
    /// colour.
    /// </summary>
    private void EditJobStage(StageModel stage)
    {
        if (stage == null)
        {
            return;
        }
        
        var grid = new JobStagesGrid();
        if (grid.EditItems(new[] {stage.Stage}))
        {
            stage.Reload();
            _copiedModel = null;
        }
    }

    /// <summary>
    /// Removes the appointment from the view first and then deletes the stage on the server.
    /// </summary>
    private void DeleteJobStage(StageModel stage)
    {
        if (stage == null)
        {
            return;
        }
        
        appointments.Remove(stage);
        new Client<JobStage>().Delete(stage.Stage, "Deleted from Project Planner");
        _copiedModel = null;
    }

    /// <summary>
    /// Paste buffer for Copy Booking. Create, edit, delete and paste clear it.
    /// </summary>
    private StageModel _copiedModel;

    private void CopyJobStage(StageModel stage)
    {
        _copiedModel = stage;
    }

    /// <summary>
    /// Pastes a copy of the stage at the selected date, keeping its length. Example: a stage whose
    /// end is two days after its start, pasted on day 10, ends on day 12. The ID is cleared and
    /// removed from OriginalValues, so the copy does not carry the source stage's ID.
    /// </summary>
    private void PasteJobStage(StageModel stage)
    {
        if (stage is null || Schedule.SelectedDate == null)
        {
            return;
        }

        var copy = stage.Stage.Clone();
        
        copy.ID = Guid.Empty;
        copy.OriginalValues?.TryRemove(nameof(copy.ID), out _);
        var duration = copy.EndDate - copy.StartDate;
        copy.StartDate = Schedule.SelectedDate.Value;
        copy.EndDate = copy.StartDate + duration;

        new Client<JobStage>().Save(copy, "Created from Project Planner");
        CreateAppointment(copy, null);
        _copiedModel = null;
    }

    /// <summary>
    /// Builds the menu from scratch. An appointment gets Edit (labelled View without edit rights)
    /// and Copy, plus Delete with edit rights. An empty cell gets Create Booking, grouped by stage
    /// type when any exist, and Paste when something is copied; this needs edit rights. If nothing
    /// was added, the menu is cancelled.
    /// </summary>
    private void Schedule_OnSchedulerContextMenuOpening(object sender,
        Syncfusion.UI.Xaml.Scheduler.SchedulerContextMenuOpeningEventArgs e)
    {
        e.ContextMenu.Items.Clear();
        
        if (e.MenuType == Syncfusion.UI.Xaml.Scheduler.SchedulerContextMenuType.Appointment && e.MenuInfo.Appointment is StageModel stage)
        {
            CreateMenu(e.ContextMenu, CalendarMenuName.Edit, 
                Security.CanEdit<JobStage>() ? "Edit Booking" : "View Booking",
                EditJobStage, stage);
            CreateMenu(e.ContextMenu, CalendarMenuName.Copy, "Copy Booking", CopyJobStage,
                stage);
            if (Security.CanEdit<JobStage>())
            {
                e.ContextMenu.AddSeparatorIfNeeded();
                CreateMenu(e.ContextMenu, CalendarMenuName.Delete, "Delete Booking", 
                    DeleteJobStage, stage);              
            }
        }
        else if (e.MenuType == Syncfusion.UI.Xaml.Scheduler.SchedulerContextMenuType.Cell && Security.CanEdit<JobStage>())
        {
            if (types is null)
            {
                // Queried once and reused until CreateJobStage clears it.
                types = new Client<JobStageType>().Query(null, Columns.All<JobStageType>()).ToList<JobStageType>();
            }

            if (types.Any())
            {
                MenuItem create = new MenuItem {Header = "Create Booking..."};
                foreach (var type in types)
                {
                    CreateMenu(create, CalendarMenuName.CreateNew, type.Description, CreateJobStage, type);
                }
                e.ContextMenu.Items.Add(create);
            }
            else
            {
                // With no stage types defined, a blank type is used as the template.
                CreateMenu(e.ContextMenu, CalendarMenuName.CreateNew, "Create Booking", CreateJobStage, new JobStageType());
            }

            if (_copiedModel is not null)
            {
                e.ContextMenu.Items.Add(new Separator());
                CreateMenu(e.ContextMenu, CalendarMenuName.Paste, "Paste Booking", PasteJobStage, _copiedModel);          
            }
        }

        if (e.ContextMenu.Items.Count == 0)
        {
            e.Cancel = true;
        }
    }
    
    private void Schedule_OnAppointmentDropping(object sender, Syncfusion.UI.Xaml.Scheduler.AppointmentDroppingEventArgs e)
    {
        if(e.Appointment is StageModel model)
        {
            // Dropping keeps the stage's length and moves its start to the drop time, then saves
            // at once. If the save fails, the stage goes back to its previous dates.
            var duration = model.Stage.EndDate - model.Stage.StartDate;
            var oldStart = model.Stage.StartDate;
            var oldEnd = model.Stage.EndDate;

            model.Stage.StartDate = e.DropTime;
            model.Stage.EndDate = e.DropTime + duration;
            model.Reload();
            // The save runs with a callback. On error it restores the old dates through
            // Dispatcher.Invoke, so the change and Reload run on the UI thread.
            new Client<JobStage>().Save(model.Stage, "Reallocated By Project Planner",
                (o, ex) => {
                    if (ex != null)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            model.Stage.StartDate = oldStart;
                            model.Stage.EndDate = oldEnd;
                            model.Reload();
                        });
                    }
                });
        }
    }


    #endregion
}
