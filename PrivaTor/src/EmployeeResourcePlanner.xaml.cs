/*
 * Builds an employee-by-date resource planner grid in which each cell is coloured by that
 * employee's assignments, public standard leave, leave requests or rostered hours, and lets the
 * user create or delete assignments from the grid. Setup loads the saved properties and job
 * filters, then fetches jobs, standard leaves, leave requests and activities in one query. Refresh
 * fetches assignments for the selected employees and date range, works out one value per cell and
 * binds a DataTable in one of two orientations, whose columns DataGrid_AutoGeneratingColumn then
 * styles through value converters. Most control handlers save the properties through the
 * SaveSettings event and call Refresh, and they return early while the EventSuppressor key is set
 * during construction and Setup.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Input;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using Syncfusion.Data;
using Syncfusion.Data.Extensions;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.Grid.Helpers;
using Syncfusion.UI.Xaml.ScrollAxis;
using ObmeLor.WPF;

namespace PrivaTor
{
    public partial class EmployeeResourcePlanner: UserControl, IPropertiesPanel<EmployeeResourcePlannerSettings>
    {
        /// <summary>
        /// Raised by DoLoadSettings; if there is no handler, or the handler returns null, a fresh
        /// default properties object is used instead.
        /// </summary>
        public event LoadSettings<EmployeeResourcePlannerProperties> LoadSettings;
        
        public event SaveSettings<EmployeeResourcePlannerProperties> SaveSettings;

        /// <summary>
        /// Settings supplies DisplayMode and OrderingMode, which Refresh, column generation and
        /// selection handling read without a null check, so the host must assign it before Refresh
        /// runs.
        /// </summary>
        EmployeeResourcePlannerSettings IPropertiesPanel<EmployeeResourcePlannerSettings>.Properties { get => Settings; set => Settings = value; }
        private EmployeeResourcePlannerSettings Settings { get; set; }
        
        /// <summary>
        /// Must run before anything reads Properties: GetJobFilter, the selector setup and every
        /// handler dereference it.
        /// </summary>
        private void DoLoadSettings()
        {
            Properties = LoadSettings?.Invoke(this) ?? new EmployeeResourcePlannerProperties();
            
            // Load JobFilters here
            _jobfilters = new GlobalConfiguration<CoreFilterDefinitions>(nameof(Selnoto.Classes.Job)).Load();
        }
        
        private void DoSaveSettings()
        {
            SaveSettings?.Invoke(this, Properties);
        }

        /// <summary>
        /// Null until Setup runs DoLoadSettings; afterwards each user change is written here and
        /// pushed out through DoSaveSettings.
        /// </summary>
        public EmployeeResourcePlannerProperties Properties { get; set; }

        /// <summary>
        /// The model arrays start empty so that code reading them before Setup or Refresh sees no
        /// rows rather than null.
        /// </summary>
        private EmployeeResourceModel[] _employees = Array.Empty<EmployeeResourceModel>();
        private StandardLeaveModel[] _standardleaves = Array.Empty<StandardLeaveModel>();
        private LeaveRequestModel[] _leaverequests = Array.Empty<LeaveRequestModel>();
        
        private JobModel[] _jobs = Array.Empty<JobModel>();
        private ActivityModel[] _activities = Array.Empty<ActivityModel>();

        /// <summary>
        /// Holds the period start dates of the last Refresh; in employee-row mode a date column is
        /// named by its index here, which header text and selection handling parse back.
        /// </summary>
        private DateTime[] _dates = Array.Empty<DateTime>();

        private CoreFilterDefinitions _jobfilters = new();

        /// <summary>
        /// Private key for EventSuppressor; handlers check it so that values set in code during
        /// initialisation do not trigger saves or refreshes.
        /// </summary>
        private enum Suppress
        {
            This
        }
        
        public EmployeeResourcePlanner()
        {
            // XAML initialisation can fire the date and selection handlers, so they are suppressed
            // until the control is fully built.
            using (new EventSuppressor(Suppress.This))
            {
                InitializeComponent();
            }
        }
        
        /// <summary>
        /// Looks up the saved filter definition by name; a missing name, an unknown name or a blank
        /// filter string all fall back to an unrestricted job filter.
        /// </summary>
        private Filter<Job> GetJobFilter()
        {
            var jobfilter = _jobfilters.FirstOrDefault(x => string.Equals(x.Name, Properties.JobFilter));
            if (string.IsNullOrWhiteSpace(jobfilter?.Filter))
                return LookupFactory.DefineFilter<Job>();
            return Serialization.Deserialize<Filter<Job>>(jobfilter.Filter);
        }

        /// <summary>
        /// The order matters: settings are loaded first because every following step reads
        /// Properties, and the selector is set up before its saved settings and selection are
        /// applied.
        /// </summary>
        public void Setup()
        {
            using (new EventSuppressor(Suppress.This))
            {
                DoLoadSettings();

                EmployeeSelector.Setup();
                EmployeeSelector.Settings = Properties.EmployeeSettings;
                EmployeeSelector.Selection = Properties.EmployeeSelection;

                // Each view type becomes a key/value pair, so with SelectedValuePath "Key" the
                // combo's SelectedValue is the enum value itself, which
                // ViewType_OnSelectionChanged casts back.
                ViewType.ItemsSource = Enum.GetValues<EmployeeResourcePlannerViewType>().Select(x => new KeyValuePair<EmployeeResourcePlannerViewType, string>(x, x.ToString()));
                ViewType.SelectedValuePath = "Key";
                ViewType.DisplayMemberPath = "Value";
                ViewType.SelectedValue = Properties.ViewType;

                // Index 0 means approved leave only and index 1 includes unapproved leave, which
                // matches LeaveType_OnSelectionChanged reading SelectedIndex > 0.
                LeaveType.SelectedIndex = Properties.IncludeUnApprovedLeave == true ? 1 : 0;
                
                // The date range is not persisted; each Setup starts at today and runs one year
                // ahead.
                FromDate.DateTime = DateTime.Today;
                ToDate.DateTime = DateTime.Today.AddYears(1);

                // One round trip fetches all four lookup tables: jobs through the saved job
                // filter, every standard leave, every leave request except declined ones, and
                // activities with just ID, code and description.
                var query = new MultiQuery();
                query.Add<Job>(GetJobFilter(), Model<JobModel, Job>.Columns, new SortOrder<Job>(x => x.JobNumber));
                query.Add<StandardLeave>(null, Model<StandardLeaveModel, StandardLeave>.Columns);
                query.Add<LeaveRequest>(LookupFactory.DefineFilter<LeaveRequest>()
                        .And(x => x.Status).IsNotEqualTo(LeaveRequestStatus.Declined),
                    Model<LeaveRequestModel, LeaveRequest>.Columns
                );
                query.Add<Activity>(LookupFactory.DefineFilter<Activity>(),
                    Columns.None<Activity>().Add(x => x.ID).Add(x => x.Code).Add(x => x.Description),
                    new SortOrder<Activity>(x => x.Code)
                );
                query.Query();

                // These arrays stay fixed until the next Setup; only the job list is reloaded
                // later, when the job filter changes.
                _jobs = query.Get<Job>().Rows.Select(r => new JobModel(r)).ToArray();
                _standardleaves = query.Get<StandardLeave>().Rows.Select(r => new StandardLeaveModel(r)).ToArray();
                _leaverequests = query.Get<LeaveRequest>().Rows.Select(r => new LeaveRequestModel(r)).ToArray();
                _activities = query.Get<Activity>().Rows.Select(r => new ActivityModel(r)).ToArray();
                
                ActivityType.ItemsSource = _activities;
                ActivityType.SelectedValue = Properties.ActivityType;
                
                JobFilter.ItemsSource = _jobfilters;
                // The selected item is the matching filter definition object, or null when the
                // saved name no longer exists.
                JobFilter.SelectedValue = _jobfilters.FirstOrDefault(x => string.Equals(x.Name, Properties.JobFilter));
            }
        }

        /// <summary>
        /// Nothing is released on shutdown and the cancel argument is left unchanged.
        /// </summary>
        public void Shutdown(CancelEventArgs cancel)
        {
        }

        /// <summary>
        /// A week view works in 7-day periods and every other view in single days; this length is
        /// the column or row step, the span of each cell and the range added at the end of a
        /// selection.
        /// </summary>
        private TimeSpan GetPeriod()
        {
            return Properties.ViewType == EmployeeResourcePlannerViewType.Week ? TimeSpan.FromDays(7) : TimeSpan.FromDays(1);
        }
        
        /// <summary>
        /// Rebuilds the grid from scratch: employees come from the selector, assignments are
        /// queried for the range, each cell value is computed, and the table and grouping are
        /// rebound.
        /// </summary>
        public void Refresh()
        {
            using (new WaitCursor())
            {
               
                _employees = EmployeeSelector.GetEmployeeData((row, rosters) => new EmployeeResourceModel(row, rosters));
               
                var employeeids = _employees.Select(x => x.ID).ToArray();
                
                // A cleared date picker falls back to the same defaults that Setup uses.
                var from = FromDate.DateTime?.Date ?? DateTime.Today;
                var to = ToDate.DateTime?.Date ?? DateTime.Today.AddYears(1);

                var query = new MultiQuery();

                var period = GetPeriod();
                
                if (Properties.ViewType == EmployeeResourcePlannerViewType.Week)
                {
                    // Moves both ends back to the Monday of their week: DayOfWeek counts Sunday as
                    // 0, so Sunday gives (0+6)%7 = 6 days back and Wednesday (3) gives 2 days
                    // back, which makes every period start on a Monday.
                    from = from.AddDays(-(((int)from.DayOfWeek + 6) % 7));
                    to = to.AddDays(-(((int)to.DayOfWeek + 6) % 7));
                }

                // The upper bound is to+period so that assignments in the last period are fetched;
                // sorting by employee, date and then longest booking first orders the cells'
                // assignment lists.
                query.Add<Assignment>(LookupFactory.DefineFilter<Assignment>()
                        .And(x => x.Employee.ID).InList(employeeids)
                        .And(x => x.Date).IsGreaterThanOrEqualTo(@from)
                        .And(x => x.Date).IsLessThanOrEqualTo(to+period),
                    Model<AssignmentModel, Assignment>.Columns,
                    new SortOrder<Assignment>(x => x.Employee.ID).ThenBy(x => x.Date).ThenBy(x => x.Booked.Duration, SortDirection.Descending)
                );
                query.Query();

                var assignments = query.Get<Assignment>().Rows.Select(r => new AssignmentModel(r)).ToArray();

                var data = new DataTable();

                // Nominal capacity per cell, 38 hours a week or 7.5 a day, used as the smallest
                // denominator for assignment bars and for the roster fill ratio.
                var standardhours = (Properties.ViewType == EmployeeResourcePlannerViewType.Week ? 38.0 : 7.5);

                var dates = new List<DateTime>();
                
                // Inclusive of the end date: a daily range from the 1st to the 3rd yields three
                // periods, and in week mode the aligned end Monday is itself a period.
                for (var d = from.Date; d <= to.Date; d+=period)
                {
                    dates.Add(d);
                }

                _dates = dates.ToArray();
               
                // Indexed as [period index, employee index]; both table layouts read from this one
                // array.
                var values = new EmployeeResourcePlannerValue[dates.Count, _employees.Length];

                foreach (var (d, curdate) in CoreUtils.WithIndex(dates))
                {
                    // Standard leave does not depend on the employee, so it is worked out once per
                    // period and shared by every employee in that period.
                    var standardleave = GetStandardLeave(curdate, _standardleaves);
                    
                    foreach (var (e, employee) in CoreUtils.WithIndex(_employees))
                    {
                        var value = new EmployeeResourcePlannerValue();
                        // Sets the precedence of a cell: assignments win, then standard leave,
                        // then leave requests; short-circuiting stops at the first check that
                        // fills the value, and roster shading applies only when none did.
                        if (!CheckAssignments(employee, curdate, curdate + period, assignments, standardhours, value)
                            && !CheckStandardLeave(standardleave, value)
                            && !CheckLeaveRequest(employee, curdate, curdate + period, _leaverequests, value))
                        {
                            CheckRoster(employee, curdate, curdate + period,standardhours,  value);
                        }
                        values[d, e] = value;
                    }
                }

                // Employee columns layout: one row per period whose first item is the date, and
                // one column per employee named by the employee ID, which header generation and
                // selection parse back as a Guid.
                if (Settings.DisplayMode == EmployeePlannerDisplayMode.EmployeeColumns)
                {
                    data.Columns.Add("Date", typeof(DateTime));

                    foreach (var employee in _employees)
                    {
                        data.Columns.Add(employee.ID.ToString(), typeof(object));
                    }

                    foreach (var (d, curdate) in CoreUtils.WithIndex(dates))
                    {
                        var rowdata = new List<object>{curdate};
                        foreach (var (e, employee) in CoreUtils.WithIndex(_employees))
                        {
                            rowdata.Add(values[d, e]);
                        }
                        data.Rows.Add(rowdata.ToArray());
                    }
                }
                else
                {
                    // Employee rows layout: the first item is the employee model object, then the
                    // group code, then one column per period named by its index in dates.
                    data.Columns.Add("Employee", typeof(object));
                    data.Columns.Add("GroupCode", typeof(string));
                    
                    foreach (var (d, curdate) in CoreUtils.WithIndex(dates))
                    {
                        data.Columns.Add(d.ToString(), typeof(object));
                    }
                    
                    foreach (var (n, employee) in CoreUtils.WithIndex(_employees))
                    {
                        // Blank group codes become "(No Group)", the same key
                        // GroupCodeSequenceComparer builds, so these rows get a sequence when
                        // sorted.
                        var groupCode = string.IsNullOrWhiteSpace(employee.GroupCode) ? "(No Group)" : employee.GroupCode;
                        
                        var rowdata = new List<object>{employee, groupCode};
                        foreach (var (d, curdate) in CoreUtils.WithIndex(dates))
                        {
                            rowdata.Add(values[d, n]);
                        }
                        data.Rows.Add(rowdata.ToArray());
                    }
                }


                dataGrid.ItemsSource = data;
                // Sort by GroupCode        
                dataGrid.SortComparers.Clear();
                // Rows sort on GroupCode by each group's sequence number rather than
                // alphabetically.
                dataGrid.SortComparers.Add(new SortComparer
                {
                    Comparer = new GroupCodeSequenceComparer(_employees),
                    PropertyName = "GroupCode",
                });
                dataGrid.GroupColumnDescriptions.Clear();
                dataGrid.AutoExpandGroups = true;
                // Rows are only grouped under GroupCode captions in EmployeeGroups ordering mode;
                // otherwise they are just sorted.
                if (Settings.OrderingMode == EmployeePlannerOrderingMode.EmployeeGroups)
                {
                    dataGrid.GroupColumnDescriptions.Add(new GroupColumnDescription() { ColumnName = "GroupCode" });
                    dataGrid.GroupCaptionTextFormat = "{Key} - {ItemsCount} Items";
                }
            }
        }
        
        /// <summary>
        /// Sorts group codes by the sequence of their employee group
        /// </summary>
        private class GroupCodeSequenceComparer : IComparer<object>
        {
            /// <summary>
            /// Maps each normalised group code to the sequence number used for sorting.
            /// </summary>
            private readonly Dictionary<string, long> _sequenceByCode;

            public GroupCodeSequenceComparer(EmployeeResourceModel[] employees)
            {
                // Blank codes are normalised exactly as Refresh does, and when employees of one
                // code carry different sequences the first employee's value wins.
                _sequenceByCode = employees
                    .GroupBy(e => string.IsNullOrWhiteSpace(e.GroupCode) ? "(No Group)" : e.GroupCode)
                    .ToDictionary(g => g.Key, g => g.First().GroupSequence);
            }

            /// <summary>
            /// Codes not found, including null, get long.MaxValue and sort after all known groups;
            /// for example a code with sequence 1 sorts before one with sequence 2, and both before
            /// an unknown code.
            /// </summary>
            public int Compare(object x, object y)
            {
                var seqX = _sequenceByCode.TryGetValue(x?.ToString() ?? "", out var valx) ? valx : long.MaxValue;
                var seqY = _sequenceByCode.TryGetValue(y?.ToString() ?? "", out var valy) ? valy : long.MaxValue;

                return seqX.CompareTo(seqY);
            }
        }
           
        /// <summary>
        /// Blank input returns the default without logging; otherwise ImageUtils is tried first,
        /// then WPF's ColorConverter, which accepts named colours and hex strings, and only when
        /// both fail is the error logged and the default returned.
        /// </summary>
        private static Color ParseColor(string color, Color defaultColor)
        {
            if (string.IsNullOrWhiteSpace(color))
            {
                return defaultColor;
            }

            try
            {
                return ImageUtils.StringToMediaColor(color) ;
            }
            catch
            {
                try
                {
                    var result = ColorConverter.ConvertFromString(color);
                    return (Color)result!;
                }
                catch (Exception e)
                {
                    Logger.Send(LogType.Error, "", $"EmployeePlanner Color [{color}] is not a valid color!\n{e.Message}\n{e.StackTrace}");
                    return defaultColor;
                }
            }
        }

        /// <summary>
        /// Each converter returns DependencyProperty.UnsetValue for anything that is not a planner
        /// value, so such cells keep their default style.
        /// </summary>
        private class EmployeeResourcePlannerBackgroundConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                if (value is not EmployeeResourcePlannerValue result) return DependencyProperty.UnsetValue;
                return result.Background;
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }

        private class EmployeeResourcePlannerForegroundConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                if (value is not EmployeeResourcePlannerValue result) return DependencyProperty.UnsetValue;
                return result.Foreground;
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Planner cells always get a normal font style; only the type check varies the result.
        /// </summary>
        private class EmployeeResourcePlannerFontStyleConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                if (value is not EmployeeResourcePlannerValue) return DependencyProperty.UnsetValue;
                return System.Windows.FontStyles.Normal;
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }
        
        /// <summary>
        /// Planner cells always get a normal font weight.
        /// </summary>
        private class EmployeeResourcePlannerFontWeightConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                if (value is not EmployeeResourcePlannerValue) return DependencyProperty.UnsetValue;
                return System.Windows.FontWeights.Normal;
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }
        
        /// <summary>
        /// Feeds the column DisplayBinding, so the visible text of a cell is its Text value.
        /// </summary>
        private class EmployeeResourcePlannerContentConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                if (value is not EmployeeResourcePlannerValue result) return DependencyProperty.UnsetValue;
                return result.Text;
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Returns false when the employee has no assignment dated in [from.Date, to.Date), so that
        /// the leave and roster checks can fill the cell instead.
        /// </summary>
        private static bool CheckAssignments(EmployeeResourceModel employee, DateTime from, DateTime to, AssignmentModel[] assignments,
            double standardhours, EmployeeResourcePlannerValue value)
        {
            // Get Assignments
            var employeeassignments = assignments.Where(x => x.EmployeeID == employee.ID && x.Date >= @from.Date && x.Date < to.Date).ToArray();
            
            // Sort Assignments by largest first, and do them in order, try to make the gradient work
            if(employeeassignments.Length == 0)
                return false;
            
            // ColourMode is read from the global settings stored under an empty key, and this load
            // runs on every call that finds assignments.
            var settings = new GlobalConfiguration<EmployeeResourcePlannerSettings>("").Load();
            
            value.IDs = assignments.Select(x => x.ID).ToArray();
            
            // Text is "(No Job)" when no assignment has a job, the job number when there is one
            // distinct job, and for example "3 jobs" when there are three.
            var jobnames = employeeassignments.Where(x => x.JobID != Guid.Empty).Select(x => x.JobNumber).Distinct().ToArray();
            value.Text = (jobnames.Length == 0 ? "(No Job)" :  jobnames.Length == 1 ? jobnames[0] : $"{jobnames.Length} jobs") ?? string.Empty;
            value.Assignments = employeeassignments;

            // Booked hours are summed per colour, taking the job colour or the assignment colour
            // by ColourMode with white for a null colour, and the largest total comes first.
            var col = employeeassignments.GroupBy(x => settings.ColourMode == EmployeeResourcePlannerColourMode.JobColours ? x.JobColour ?? "#FFFFFF" : x.Color ?? "#FFFFFF", x => x.BookedDuration).Select(x => new Tuple<string, double>(x.Key, x.Sum(c => c.TotalHours))).OrderByDescending(x => x.Item2).ToArray();
            // The denominator is the largest of standard hours, rostered hours and booked hours,
            // so the offsets never pass 1. Example: 7.5 standard, 8 rostered, 4h blue and 2h red
            // gives 8, a red stop at 4/8 = 0.5 and grey at 1.
            var totalduration = Math.Max(Math.Max(standardhours, GetTotalRostered(employee, from, to)), col.Sum(x => x.Item2));

            var background = new LinearGradientBrush
            {
                StartPoint = new Point(0,1),
                EndPoint = new Point(1,1),
                Opacity = 0.8
            };
            var foreground = new LinearGradientBrush
            {
                StartPoint = new Point(0,1),
                EndPoint = new Point(1,1),
            };

            // The largest colour starts at offset 0, and cumulative counts its hours so that the
            // next colour begins where it ends.
            var cumulative = col.First().Item2;
            var color = ParseColor(col.First().Item1, Colors.Transparent);
            var foregroundColor = ParseColor(col.First().Item1, ImageUtils.GetForegroundColor(Colors.Transparent));
            
            background.GradientStops.Add(new GradientStop(color.AdjustLightness(20),0));
            foreground.GradientStops.Add(new GradientStop(foregroundColor, 0));
            
            foreach (var (colour, duration) in col.Skip(1))
            {
                // If a later colour fails to parse, the previous colour is used again.
                color = ParseColor(colour, color);
                foregroundColor = color.GetForegroundColor();

                background.GradientStops.Add(new GradientStop(color.AdjustLightness(20), cumulative/totalduration));
                foreground.GradientStops.Add(new GradientStop(foregroundColor, cumulative/totalduration));

                cumulative += duration;
            }
            // Unbooked capacity shows as light grey running to the right-hand end of the cell.
            if (cumulative < totalduration)
            {
                background.GradientStops.Add(new GradientStop(Colors.LightGray, 1));
                foreground.GradientStops.Add(new GradientStop(Colors.LightGray.GetForegroundColor(), 1));
            }

            value.Background = background;
            value.Foreground = new SolidColorBrush(Colors.Black);
            return true;
        }

        /// <summary>
        /// Shades the cell by the share of capacity rostered, capped at 1: nothing is grey, full is
        /// light yellow, and 3.75 of 7.5 hours gives p = 0.5, a gradient from yellow at the
        /// half-way point to grey. Returns true only when nothing is rostered.
        /// </summary>
        private static bool CheckRoster(EmployeeResourceModel employee, DateTime from, DateTime to, double standardHours, EmployeeResourcePlannerValue value)
        {
            value.Text = "";
            var totalrostered = GetTotalRostered(employee, from, to);

            var p = Math.Min(totalrostered/standardHours, 1);
            if (CoreUtils.IsEffectivelyEqual(p, 0))
            {
                value.Background = new SolidColorBrush(Colors.LightGray.AdjustLightness(20)) { Opacity = 0.8 };
            } else if (CoreUtils.IsEffectivelyEqual(p, 1))
            {
                value.Background = new SolidColorBrush(Colors.LightYellow.AdjustLightness(20)) { Opacity = 0.8 };
            }
            else
            {
                var background = new LinearGradientBrush() { Opacity = 0.8 };
                background.StartPoint = new Point(0,0);
                background.GradientStops.Add(new GradientStop(Colors.LightYellow.AdjustLightness(20), p));
                background.GradientStops.Add(new GradientStop(Colors.LightGray.AdjustLightness(20), 1));
                background.EndPoint = new Point(1,0);
                value.Background = background;
            }

            return CoreUtils.IsEffectivelyEqual(totalrostered, 0);
        }

        /// <summary>
        /// Adds the Duration of every enabled roster day in [from, to), so a daily period covers
        /// one day and a week period seven.
        /// </summary>
        private static double GetTotalRostered(EmployeeResourceModel employee, DateTime from, DateTime to)
        {
            double duration = 0;
            for (var d=from;d<to;d=d.AddDays(1))
            {
                var roster = RosterUtils.GetRoster(employee.Roster, employee.RosterStart, d);
                if (roster?.Enabled == true)
                {
                    duration += roster.Duration;
               }
            }
            return duration;
        }

        /// <summary>
        /// Uses only the period's start date: a leave matches when it starts on or before it and
        /// ends, To plus ToTime, after it; the first match builds a shared display value, otherwise
        /// null is returned.
        /// </summary>
        private static EmployeeResourcePlannerValue GetStandardLeave(DateTime curdate, StandardLeaveModel[] standardleaves)
        {
            var leave = standardleaves.FirstOrDefault(x => x.From <= curdate && x.To.Add(x.ToTime) > curdate);
            if (leave == null)
                return null;
            
            var slvalue = new EmployeeResourcePlannerValue
            {
                Text = leave.Code ?? string.Empty,
                Background = new SolidColorBrush(ParseColor(leave.Color, Colors.Transparent).AdjustLightness(20)) { Opacity = 0.8 }
            };
            // The text colour is derived from the lightened background so that it contrasts with
            // it.
            slvalue.Foreground = new SolidColorBrush(ParseColor(leave.Color, Colors.Transparent).AdjustLightness(20).GetForegroundColor());

            return slvalue;
        }

        /// <summary>
        /// Copies the brushes rather than cloning them, so every employee's cell in the same period
        /// shares them.
        /// </summary>
        private static bool CheckStandardLeave(EmployeeResourcePlannerValue leavevalue, EmployeeResourcePlannerValue value)
        {
            if (leavevalue == null)
                return false;
            
            value.Text = leavevalue.Text;
            value.Background = leavevalue.Background;
            value.Foreground = leavevalue.Foreground;
            return true;
        }

        /// <summary>
        /// An instance method because it reads Properties: a request overlaps when it starts before
        /// the period ends and ends on or after its start, and unapproved requests count only when
        /// IncludeUnApprovedLeave is set.
        /// </summary>
        private bool CheckLeaveRequest(EmployeeResourceModel employee, DateTime from, DateTime to, LeaveRequestModel[] leaverequests, EmployeeResourcePlannerValue value)
        {
            // Leave  
            var leaverequest = leaverequests.FirstOrDefault(c =>
                c.EmployeeID == employee.ID && c.From < to && c.To.Add(c.ToTime) >= @from
                                            && (Properties.IncludeUnApprovedLeave || c.Status == LeaveRequestStatus.Approved)
            );

            if (leaverequest == null)
                return false;
                
            value.Text = leaverequest.Code;
            // Unapproved requests are shown in dim grey instead of their leave colour.
            var color = leaverequest.Status == LeaveRequestStatus.Approved ? ParseColor(leaverequest.Color, Colors.Transparent) : Colors.DimGray;

            value.Background = new SolidColorBrush(color.AdjustLightness(20));
            value.Foreground = new SolidColorBrush(color.AdjustLightness(20).GetForegroundColor());

            return true;
        }

        /// <summary>
        /// Runs for every column the grid generates from the DataTable and decides by the bound
        /// column name whether it is hidden, the employee or date label, or a planner value column.
        /// </summary>
        private void DataGrid_AutoGeneratingColumn(object sender, AutoGeneratingColumnArgs e)
        {
            e.Column.TextAlignment = TextAlignment.Center;
            e.Column.HorizontalHeaderContentAlignment = HorizontalAlignment.Center;
            e.Column.ColumnSizer = GridLengthUnitType.None;

            var colBinding = e.Column.ValueBinding as Binding;
            
            // GroupCode is hidden from view but stays in the table, where the sort comparer and
            // grouping refer to it.
            if (colBinding.Path.Path.Equals("GroupCode") )
            {
                e.Cancel = true;
            }
            else
            {
                if (colBinding.Path.Path.Equals("Employee"))
                {

                    e.Column.Width = 150;
                    e.Column.HeaderStyle = Resources["DateHeaderStyle"] as Style;
                    e.Column.AllowFocus = false;
                    // The Employee cell holds the model object, so the display path goes through
                    // it to show the employee's Name.
                    e.Column.DisplayBinding = new Binding
                    {
                        Path = new PropertyPath(e.Column.MappingName + ".Name"),
                    };
                }
                else if (colBinding.Path.Path.Equals("Date"))
                {
                    e.Column.Width = 80;
                    e.Column.HeaderStyle = Resources["DateHeaderStyle"] as Style;
                    e.Column.AllowFocus = false;
                }
                else
                {
                    // Background, foreground, font style and font weight are each bound to the
                    // cell's own value through a converter, so the cell takes its look from its
                    // EmployeeResourcePlannerValue.
                    var style = new Style(typeof(GridCell));
                    style.Setters.Add(new Setter(BackgroundProperty, new Binding(colBinding.Path.Path)
                    {
                        Converter = new EmployeeResourcePlannerBackgroundConverter(),
                    }));
                    style.Setters.Add(new Setter(ForegroundProperty, new Binding(colBinding.Path.Path)
                    {
                        Converter = new EmployeeResourcePlannerForegroundConverter()
                    }));
                    style.Setters.Add(new Setter(FontStyleProperty, new Binding(colBinding.Path.Path)
                    {
                        Converter = new EmployeeResourcePlannerFontStyleConverter()
                    }));
                    style.Setters.Add(new Setter(FontWeightProperty, new Binding(colBinding.Path.Path)
                    {
                        Converter = new EmployeeResourcePlannerFontWeightConverter()
                    }));
                    e.Column.CellStyle = style;

                    e.Column.Width = 55;
                    e.Column.HeaderStyle = Resources["ContentHeaderStyle"] as Style;
                    // Headers translate column names back: an employee ID Guid becomes that
                    // employee's name, falling back to the raw name, and a period index becomes
                    // its date as dd/MM/yyyy.
                    if (Settings.DisplayMode == EmployeePlannerDisplayMode.EmployeeColumns)
                    {
                        e.Column.HeaderText = Guid.TryParse(colBinding.Path.Path, out var id)
                            ? _employees.FirstOrDefault(x => x.ID == id)?.Name ?? colBinding.Path.Path
                            : colBinding.Path.Path;
                    }
                    else
                    {
                        if (int.TryParse(colBinding.Path.Path, out var i))
                        {
                            e.Column.HeaderText = _dates[i].ToString("dd/MM/yyyy");
                        }
                    }

                    e.Column.DisplayBinding = new Binding
                    {
                        Path = new PropertyPath(e.Column.MappingName), 
                        Converter = new EmployeeResourcePlannerContentConverter(),
                    };
                    e.Column.AllowFocus = true;
                }
            }
        }

        /// <summary>
        /// True when any selected data cell holds a value with at least one assignment ID; this
        /// decides whether "Clear Assignments" is offered.
        /// </summary>
        private bool HasData()
        {
            foreach (var cell in dataGrid.GetSelectedCells())
            {
                if (cell.IsDataRowCell)
                {
                    var value =
                        dataGrid.View.GetPropertyAccessProvider().GetValue(cell.RowData, cell.Column.MappingName)
                            as EmployeeResourcePlannerValue;
                    if (value != null && value.IDs.Length != 0)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The same test for a single cell; header cells always count as empty.
        /// </summary>
        private bool HasData(GridCellInfo cell)
        {
            if (!cell.IsDataRowCell)
                return false;
            var value = dataGrid.View.GetPropertyAccessProvider().GetValue(cell.RowData, cell.Column.MappingName) as EmployeeResourcePlannerValue;
            return value != null && value.IDs.Length != 0;
        }
        
        /// <summary>
        /// Clicks on row or column index 0 (headers, and the first column) are marked handled so no
        /// menu opens there; otherwise the menu is rebuilt on every opening.
        /// </summary>
        private void DataGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            var visualContainer = dataGrid.GetVisualContainer();
            var point = Mouse.GetPosition(visualContainer);
            var rowColumnIndex = visualContainer.PointToCellRowColumnIndex(point);

            if (rowColumnIndex.ColumnIndex < 1 || rowColumnIndex.RowIndex < 1)
            {
                e.Handled = true;
                return;
            }

            // Clear the Items collection.
            dataGrid.ContextMenu.Items.Clear();
            
            // Add context menu items here
            var isnodata = !HasData(dataGrid.CurrentCellInfo);
            var hasdata = HasData();
            
            // Job choices appear only when the current cell has no assignments, listing the jobs
            // loaded by the current job filter.
            if (isnodata)
            {
                foreach (var job in _jobs)
                {
                    var menu = new MenuItem { Header = job.Name, Tag = job };
                    menu.Click += AssignJobClick;
                    dataGrid.ContextMenu.Items.Add(menu);
                }
            }

            // The separator is needed only when both job choices and the clear option are shown.
            if (hasdata && isnodata)
            {
                dataGrid.ContextMenu.Items.Add(new Separator());
            }

            if (hasdata)
            {
                var menu = new MenuItem { Header = "Clear Assignments" };
                menu.Click += ClearJobClick;
                dataGrid.ContextMenu.Items.Add(menu);
            }
        }
        
        /// <summary>
        /// Only cells with assignment IDs get the custom template, which lists each of the cell's
        /// assignments with job name, job number when present, and effective start and finish.
        /// </summary>
        private void dataGrid_CellToolTipOpening(object? sender, GridCellToolTipOpeningEventArgs e)
        {
            var value = (e.Record as DataRowView)?[e.Column.MappingName];
            if (value is not EmployeeResourcePlannerValue employeeValue) return;

            if (employeeValue.IDs.Length != 0)
            {
                e.ToolTip.Template = TemplateGenerator.CreateControlTemplate(typeof(ToolTip), () =>
                {
                    Border border = new Border
                    {
                        BorderBrush = new SolidColorBrush(Colors.Gray), BorderThickness = new Thickness(0.75),
                        CornerRadius = new CornerRadius(5),
                        Background = new SolidColorBrush(Colors.LightYellow), Padding = new Thickness(5),
                    };

                    StackPanel stackPanel = new StackPanel();
                    foreach (var assignment in employeeValue.Assignments)
                    {
                        var text = new TextBlock();
                        text.Inlines.Add(new Run
                        {
                            Text = string.IsNullOrWhiteSpace(assignment.JobName) ? "(No Job)" : assignment.JobName,
                            FontWeight = FontWeights.Bold
                        });
                        text.Inlines.Add(new Run
                        {
                            Text = string.IsNullOrWhiteSpace(assignment.JobNumber)
                                ? ""
                                : " (" + assignment.JobNumber + ")",
                            FontWeight = FontWeights.Normal
                        });
                        text.Inlines.Add(new Run
                        {
                            Text =
                                $": {assignment.EffectiveStart():hh\\:mm} - {assignment.EffectiveFinish():hh\\:mm}"
                        });
                        stackPanel.Children.Add(text);
                    }

                    border.Child = stackPanel;
                    return border;
                });
            }
        }

        /// <summary>
        /// Walks the selected cells to collect distinct employee IDs, every assignment ID and a
        /// date span from the earliest selected period start to the latest start plus one period;
        /// in week mode selecting the weeks of the 1st and the 8th gives the 1st to the 15th.
        /// </summary>
        private void GetSelectionData(out DateTime from, out DateTime to, out Guid[] employees, out Guid[] assignments)
        {
            var tempEmployees = new List<Guid>();
            var tempAssignments = new List<Guid>();
            from = DateTime.MaxValue;
            to = DateTime.MinValue;

            var period = GetPeriod();
            
            foreach (var cell in dataGrid.GetSelectedCells())
            {
                var rowdata = cell.RowData as DataRowView;
                var binding = cell.Column.ValueBinding as Binding;
                DateTime date;
                
                if (Settings.DisplayMode == EmployeePlannerDisplayMode.EmployeeColumns)
                {
                    if (Guid.TryParse(binding.Path.Path, out var id))
                    {
                        if (!tempEmployees.Contains(id))
                            tempEmployees.Add(id);
                    }

                    // In employee-columns mode the first item of each row is the period date.
                    date = (DateTime) rowdata.Row.ItemArray.First();

                }
                else
                {
                    if (int.TryParse(binding.Path.Path, out var i))
                    {
                        date = _dates[i];
                    }
                    else
                    {
                        // A column whose name is not a period index, such as the employee column,
                        // gives MinValue and is left out of the date span.
                        date = DateTime.MinValue;
                    }

                    // In employee-rows mode the first item of each row is the employee model.
                    var id = ((EmployeeResourceModel)rowdata.Row.ItemArray.First()).ID;
                    if (!tempEmployees.Contains(id))
                        tempEmployees.Add(id);
                }
                
                if (date != DateTime.MinValue)
                {
                    if (date < from)
                        from = date;
                    if (date + period > to)
                        to = date + period;
                }
                
                foreach (var val in (rowdata[binding.Path.Path] as EmployeeResourcePlannerValue).Assignments)
                {
                    tempAssignments.Add(val.ID);
                }
            }

            employees = tempEmployees.ToArray();
            assignments = tempAssignments.ToArray();
        }
        
        /// <summary>
        /// Creates assignments for every selected employee across every day of the selected span,
        /// so selecting scattered cells fills the whole rectangle of employees and days between
        /// them.
        /// </summary>
        private void AssignJobClick(object sender, RoutedEventArgs e)
        {
            if ((sender as MenuItem)?.Tag is not JobModel job)
                return;

            GetSelectionData(out var from, out var to, out var employees, out _);

            var list = new List<Assignment>();
            
            foreach (var employeeid in employees)
            {
                for (var curdate = from; curdate < to; curdate = curdate.AddDays(1))
                {
                    // Get data needed
                    var employee = _employees.FirstOrDefault(x => x.ID == employeeid);
                    if (employee == null) continue;
                    
                    // Check StandardLeave, LeaveRequest
                    var roster = GetStandardLeave(curdate, _standardleaves) == null && !CheckLeaveRequest(employee, curdate, curdate.AddDays(1), _leaverequests, new EmployeeResourcePlannerValue())
                        ? RosterUtils.GetRoster(employee.Roster, employee.RosterStart, curdate) : null;

                    // Create Assignments
                    if (roster?.Enabled == true && roster.Finish > roster.Start)
                    {
                        // The first shift is booked when the roster is enabled and its finish is
                        // after its start, using the chosen activity and the job's default scope.
                        list.Add(new Assignment
                        {
                            Date = curdate,
                            Booked = { Start = roster.Start, Finish = roster.Finish },
                            Job = { ID = job.ID },
                            Employee = { ID = employeeid },
                            Activity = { ID = Properties.ActivityType },
                            JobScope = { ID = job.DefaultScopeID}

                        });
                    }
                    // The second shift of a split roster is added as its own assignment when its
                    // finish is after its start.
                    if (roster?.SplitShift == true && roster.Finish2 > roster.Start2)
                    {
                        list.Add(new Assignment
                        {
                            Date = curdate,
                            Booked = { Start = roster.Start2, Finish = roster.Finish2 },
                            Job = { ID = job.ID },
                            Employee = { ID = employeeid },
                            Activity = { ID = Properties.ActivityType },
                            JobScope = { ID = job.DefaultScopeID}
                        });
                    }
                } 
            }
            
            // Nothing is saved, and no refresh is made, when no roster produced a shift.
            if (list.Any())
            {
                using (new WaitCursor())
                {
                    new Client<Assignment>().Save(list, "Assigned from Employee Resource Planner");
                    Refresh();
                }
            }
        }

        /// <summary>
        /// Deletes by ID only, after a Yes on the confirmation, and refreshes so the cleared cells
        /// return to leave or roster shading.
        /// </summary>
        private void ClearJobClick(object sender, RoutedEventArgs e)
        {
            GetSelectionData(out var from, out var to, out var employees, out var assignments);
            if (assignments.Any() && MessageBox.Show("Clear Assignments?", "Confirm", MessageBoxButton.YesNo) ==
                MessageBoxResult.Yes)
            {
                var list = assignments.Select(x => new Assignment { ID = x }).ToArray();

                using (new WaitCursor())
                {
                    new Client<Assignment>().Delete(list, "Deleted from Employee Resource Planner");
                    Refresh();
                }
            }
        }

        /// <summary>
        /// Periodic heartbeat calls do nothing here.
        /// </summary>
        public void Heartbeat(TimeSpan time)
        {
        }
        
        /// <summary>
        /// Only the selector's settings change, so they are saved without refreshing the grid.
        /// </summary>
        private void _employees_OnSettingsChanged(object sender, EmployeeSelectorSettingsChangedArgs args)
        {
            Properties.EmployeeSettings = args.Settings;
            
            DoSaveSettings();
        }

        /// <summary>
        /// A different employee selection changes the grid's rows or columns, so it is saved and
        /// the grid rebuilt.
        /// </summary>
        private void _employees_OnSelectionChanged(object sender, EmployeeSelectorSelectionChangedArgs args)
        {
            Properties.EmployeeSelection = args.Selection;
            
            DoSaveSettings();
            
            Refresh();
        }

        /// <summary>
        /// Both date pickers use this handler, and Setup's default dates are ignored by the
        /// suppressor check.
        /// </summary>
        private void DateTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (EventSuppressor.IsSet(Suppress.This)) return;
            
            Refresh();
        }

        private void ViewType_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (EventSuppressor.IsSet(Suppress.This)) return;
            // SelectedValue is the enum value because of the key/value item source set in Setup.
            Properties.ViewType = (EmployeeResourcePlannerViewType)ViewType.SelectedValue; 
            DoSaveSettings();
            Refresh();

        }

        private void LeaveType_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (EventSuppressor.IsSet(Suppress.This)) return;
            
            // Any index above 0 means unapproved leave is included.
            Properties.IncludeUnApprovedLeave = LeaveType.SelectedIndex > 0;
            
            DoSaveSettings();
            Refresh();

        }

        /// <summary>
        /// Only the default activity for new assignments changes, so the setting is saved without a
        /// refresh.
        /// </summary>
        private void ActivityType_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (EventSuppressor.IsSet(Suppress.This)) return;
            
            // A cleared selection is stored as Guid.Empty.
            Properties.ActivityType = (Guid)(ActivityType.SelectedValue ?? Guid.Empty);
            DoSaveSettings();
        }

        /// <summary>
        /// Saves the filter name and reloads only the job list, which feeds the context menu; the
        /// grid itself does not show jobs, so it is not refreshed.
        /// </summary>
        private void JobFilter_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (EventSuppressor.IsSet(Suppress.This))
                return;

            var jobfilter = JobFilter.SelectedValue as CoreFilterDefinition;

            Properties.JobFilter = jobfilter?.Name ?? "";
            using (new WaitCursor())
            {
                DoSaveSettings();

                _jobs = new Client<Job>().Query(GetJobFilter(), Model<JobModel, Job>.Columns, new SortOrder<Job>(x => x.JobNumber)).Rows
                    .Select(r => new JobModel(r)).ToArray();
            }
        }
        
        /// <summary>
        /// The editor works on the loaded filter list; on OK that list is saved back to the global
        /// job filter configuration and the saved filter name is reselected.
        /// </summary>
        private void JobFilterButton_Click(object sender, RoutedEventArgs e)
        {
            var editor = new DynamicGridFilterEditor(_jobfilters, typeof(Job));
            
            if (editor.ShowDialog() == true)
            {
                new GlobalConfiguration<CoreFilterDefinitions>(nameof(Job)).Save(_jobfilters);
                JobFilter.SelectedValue = _jobfilters.FirstOrDefault(x => string.Equals(x.Name, Properties.JobFilter));
            }
        }
    }
}
