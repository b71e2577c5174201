/*
 * A WPF grid for reviewing, approving and un-approving employee timesheets. Init adds the grid's
 * columns and its permission-gated buttons, and restores the user's saved filter selection. Reload
 * adds fixed criteria before every load: unprocessed sheets only, employees still employed, the
 * StartDate/EndDate range, an optional text search and an optional approved-only filter. The
 * Approve and UnApprove buttons group the selected rows by employee and date, query each group's
 * timesheets again from the server, rewrite the approval fields and save everything in one batch.
 * Editor overrides make approval, time and processed fields read-only by permission, and reload
 * digital forms when the activity changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Selnoto.Classes;

using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.Core;
using ObmeLor.WPF;

using PRS.Shared;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor
{
    public class TimesheetGrid : DynamicDataGrid<TimeSheet>
    {
        /// <summary>
        /// Created on the first CreateLeaveRequest call and reused after that.
        /// </summary>
        private LeaveRequestGrid leavegrid;
        /// <summary>
        /// StartDate and EndDate bound the Date filter in Reload; the defaults mean no lower and no
        /// upper bound.
        /// </summary>
        public DateTime StartDate { get; set; } = DateTime.MinValue;
        public DateTime EndDate { get; set; } = DateTime.MaxValue;
        /// <summary>
        /// Empty or whitespace means Reload adds no text search.
        /// </summary>
        public string Search { get; set; } = "";
        
        /// <summary>
        /// Icons shared between the Posted image column, the approval tick column and the
        /// Approve/UnApprove buttons.
        /// </summary>
        private readonly ImageSource leave = PRS.Shared.Lucide.plane_takeoff;
        private readonly ImageSource post = PRS.Shared.Lucide.circle_dollar_sign;
        private readonly ImageSource tick = PRS.Shared.Lucide.check_circle;
        private readonly static ImageSource refresh = PRS.Shared.Lucide.refresh_cw;
        private readonly ImageSource warning = PRS.Shared.Lucide.circle_alert;
        /// <summary>
        /// Loaded once in Init and written back whenever the user picks a filter, so the saved
        /// filters persist per user.
        /// </summary>
        private TimeSheetGridSettings _settings;
        protected override void Init()
        {
            base.Init();

            // The settings must be loaded before the filter component receives them and before the
            // handler that writes into this same object is attached.
            _settings = new UserConfiguration<TimeSheetGridSettings>().Load(true);
            FilterComponent.SetSettings(_settings.Filters, false);
            FilterComponent.OnFiltersSelected += FilterComponent_OnFilterSelected;
            
            // Digital-forms menu column on the left. BuildMenu adds nothing for the header row.
            ActionColumns.Add(new DynamicMenuColumn(BuildMenu)
            {
                Position = DynamicActionColumnPosition.Left
            });

            ActionColumns.Add(new DynamicMapColumn<TimeSheet>(this, ts => ts.StartLocation));
            ActionColumns.Add(new DynamicMapColumn<TimeSheet>(this, ts => ts.FinishLocation));

            // Shows a tick when the Approved timestamp is set; the same image is used for all
            // three states.
            ActionColumns.Add(new DynamicTickColumn<TimeSheet, DateTime>(ts => ts.Approved, tick, tick, tick));

            ActionColumns.Add(new DynamicImageColumn(Posted_Image){ ToolTip = Posted_ToolTip });

            // Each button is added only when the user holds the matching permission, so UnApprove
            // is never offered without Approve.
            if (Security.CanView<Employee>())
                AddButton("Employee", Lucide.clipboard_list, EditEmployee);

            if(Security.IsAllowed<CanApproveTimesheets>())
            {
                AddButton("Approve", tick, ApproveTimeSheet);
                AddButton("UnApprove", warning, UnApproveTimeSheet);
            }

            if(Security.CanView<LeaveRequest>())
                AddButton("Create Leave", leave, CreateLeaveRequest);

            // These fields are read straight from the loaded rows by handlers below, for example
            // Date and Employee.ID for grouping, PostedStatus and PostedNote for the posted
            // column, and LeaveRequest for the delete check.
            HiddenColumns.Add(ts => ts.Date);
            HiddenColumns.Add(ts => ts.Start);
            HiddenColumns.Add(ts => ts.Finish);
            HiddenColumns.Add(ts => ts.Duration);
            HiddenColumns.Add(ts => ts.ApprovedStart);
            HiddenColumns.Add(ts => ts.ApprovedFinish);
            HiddenColumns.Add(ts => ts.ApprovedDuration);
            HiddenColumns.Add(ts => ts.Employee.ID);
            HiddenColumns.Add(ts => ts.LeaveRequest.ID);
            HiddenColumns.Add(ts => ts.Job.ID);
            HiddenColumns.Add(ts => ts.Approved);
            HiddenColumns.Add(ts => ts.PostedNote);
            HiddenColumns.Add(ts => ts.PostedStatus);
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);

            options.SelectColumns = true;
            options.FilterRows = true;
            options.MultiSelect = true;
            options.RecordCount = true;
        }

        /// <summary>
        /// When true, Reload adds a criterion that keeps only timesheets with a non-empty Approved
        /// timestamp.
        /// </summary>
        public bool ApprovedOnly { get; set; }

        /// <summary>
        /// A null row means the column header, which gets a generic caption. Otherwise the text
        /// follows PostedStatus, and the failure and repost cases include PostedNote.
        /// </summary>
        private FrameworkElement Posted_ToolTip(DynamicActionColumn column, CoreRow row)
        {
            if (row != null)
            {
                var status = row.Get<TimeSheet, PostedStatus>(x => x.PostedStatus);
                var note = row.Get<TimeSheet, string>(x => x.PostedNote);

                return column.TextToolTip(status switch
                {
                    PostedStatus.PostFailed => $"Post failed: {note}",
                    PostedStatus.RepostRequired => $"Repost required: {note}",
                    PostedStatus.Processed => $"Processed",
                    _ => "Not posted yet",
                });
            }
            return column.TextToolTip("Timesheet Processed Status");
        }
        
        /// <summary>
        /// The header (null row) shows the post icon. Rows with a status not listed here show no
        /// image at all.
        /// </summary>
        private ImageSource Posted_Image(CoreRow row)
        {
            return row == null ? post : row.Get<TimeSheet, PostedStatus>(x => x.PostedStatus) switch
            {
                PostedStatus.PostFailed => warning,
                PostedStatus.Processed => tick,
                PostedStatus.RepostRequired => refresh,
                _ => null
            };
        }

        /// <summary>
        /// Fills a "Digital Forms" submenu with the forms linked to this timesheet's ID. The row is
        /// turned into a TimeSheet only through the lambda passed in.
        /// </summary>
        private void BuildMenu(DynamicMenuColumn column, CoreRow row)
        {
            if (row == null)
                return;

            DynamicGridUtils.PopulateFormMenu<TimeSheetForm, TimeSheet, TimeSheetLink>(column.AddItem("Digital Forms", PRS.Shared.Lucide.clipboard_list), row.Get<TimeSheet, Guid>(x => x.ID), () => row.ToObject<TimeSheet>(), false, null, null, null, null);
        }

        /// <summary>
        /// New timesheets default to today's date.
        /// </summary>
        public override TimeSheet CreateItem()
        {
            var item = base.CreateItem();
            item.Date = DateTime.Today;
            return item;
        }

        /// <summary>
        /// Reduces the selection to distinct (employee ID, date) pairs, keeping the name from the
        /// first row seen. For example, rows (Bob, Mon), (Bob, Mon), (Ann, Tue) give [(Ann, Tue),
        /// (Bob, Mon)]. Sorting by name then date keeps an employee's days next to each other,
        /// which ApproveTimeSheet relies on to avoid reloading the employee.
        /// </summary>
        private Tuple<Guid, DateTime, string>[] GroupTimeSheets(CoreRow[] rows)
        {
            var groups = new List<Tuple<Guid, DateTime, string>>();

            foreach (var row in rows)
            {
                var date = row.Get<TimeSheet, DateTime>(ts => ts.Date);
                var empID = row.Get<TimeSheet, Guid>(ts => ts.Employee.ID);
                var empName = row.Get<TimeSheet, string>(ts => ts.Employee.Name);

                if (!groups.Any(x => x.Item1.Equals(empID) && x.Item2.Equals(date)))
                    groups.Add(new Tuple<Guid, DateTime, string>(empID, date, empName));
            }
            return groups.OrderBy(x => x.Item3).ThenBy(x => x.Item2).ToArray();
        }

        /// <summary>
        /// Fills the approved times by applying Round with a 15-minute step to Start and Finish,
        /// stamps Approved with the local time, and always returns true.
        /// </summary>
        private bool CheckApproval(TimeSheet time)
        {
            time.ApprovedStart = time.Start.Round(TimeSpan.FromMinutes(15));
            time.ApprovedFinish = time.Finish.Round(TimeSpan.FromMinutes(15));
            time.Approved = DateTime.Now;
            return true;
        }
        
        /// <summary>
        /// Returns every TimeSheet column except those under DayFirstAssignment. or
        /// DayLastAssignment. Both approval handlers query and save with this set.
        /// </summary>
        private static Columns<TimeSheet> TimeSheetColumnsWithoutChildEntities()
        {
            string[] skip = new string[] {"DayFirstAssignment.", "DayLastAssignment."};
            var columns = Columns.All<TimeSheet>();

            var exclude = new List<string>();
            foreach (var column in columns)
            {
                foreach (var skipcol in skip)
                {
                    if (column.Property.StartsWith(skipcol))
                    {
                        exclude.Add(column.Property);
                        break;
                    }
                }
            }

            // Removal happens after the scan so the column collection is not changed while it is
            // being enumerated.
            foreach (var ex in exclude)
            {
                columns.Remove(ex);
            }

            return columns;
        }

        /// <summary>
        /// The selection only decides which employee-days to process. Every unapproved, finished
        /// timesheet on those days is approved, whether or not it was selected.
        /// </summary>
        private bool ApproveTimeSheet(Button sender, CoreRow[] rows)
        {
            if (!rows.Any())
            {
                MessageBox.Show("Please select at least one row to process!");
                return false;
            }

            Progress.Show("");
            Progress.SetMessage("Loading Time Sheets");

            var groups = GroupTimeSheets(rows);
            var saveTS = new List<TimeSheet>();

            // Caches the employee across consecutive groups so it is loaded once per run of dates.
            // If the employee can't be found, all of that employee's groups are skipped.
            var lastemp = Guid.Empty;
            Employee employeeobj = null;

            foreach (var group in groups)
            {
                var date = group.Item2;
                var empID = group.Item1;
                var empName = group.Item3;

                if (empID != lastemp)
                {
                    Progress.SetMessage($"Processing: {empName}");
                    employeeobj = new Client<Employee>().Load(Filter<Employee>.Where(x => x.ID).IsEqualTo(empID)).FirstOrDefault();
                    lastemp = empID;
                }

                if (employeeobj == null)
                    continue;

                // Selects the day's sheets that are not yet approved (Approved still MinValue) and
                // have a non-zero Finish. Open or already-approved sheets are left alone.
                var filter = Filter<TimeSheet>.Where(x => x.Date).IsEqualTo(date)
                    .And(x => x.Employee.ID).IsEqualTo(empID)
                    .And(x => x.Approved).IsEqualTo(DateTime.MinValue)
                    .And(x => x.Finish).IsNotEqualTo(TimeSpan.Zero);

                var columns = TimeSheetColumnsWithoutChildEntities();

                var timesheets = new Client<TimeSheet>().Query(filter, columns).ToObjects<TimeSheet>().ToArray();

                if (!timesheets.Any())
                    continue;

                // The day's span runs from the earliest Start to the latest Finish, each passed
                // through Round with a 15-minute step. These become the approved bounds of the
                // first and last sheets.
                var firstTimesheet = timesheets.OrderBy(x => x.Start).First();
                var first = firstTimesheet.Start.Round(TimeSpan.FromMinutes(15));

                var lastTimesheet = timesheets.OrderBy(x => x.Finish).Last();
                var last = lastTimesheet.Finish.Round(TimeSpan.FromMinutes(15));

                // Starting from ID == Guid.Empty and OR-ing in each sheet's job ID gives a single
                // query for all jobs the day touches, fetching only the fields used below.
                Filter<Job> jobfilter = Filter<Job>.Where(x => x.ID).IsEqualTo(Guid.Empty);
                Array.ForEach(timesheets, t => jobfilter.Ors.Add(Filter<Job>.Where(j => j.ID).IsEqualTo(t.Job.ID)));
                var jobs = new Client<Job>().Query(jobfilter, Columns.None<Job>().Add(x => x.ID, x => x.UsualStart, x => x.UsualFinish, x => x.UsualActivity.ID));

                for (var i = 0; i < timesheets.Length; i++)
                {
                    var time = timesheets[i];

                    // The first sheet always gets the rounded day start, and any sheet starting
                    // before it is clamped up to it. For example, with first = 07:45, a sheet
                    // starting at 07:40 is approved from 07:45 and one starting at 10:00 keeps
                    // 10:00. Finish is clamped the same way against the rounded last finish.
                    time.ApprovedStart = (time == firstTimesheet || time.Start < first) ? first : time.Start;
                    time.ApprovedFinish = (time == lastTimesheet || time.Finish > last) ? last : time.Finish;

                    // Job limits apply only when the job's usual activity is set and equals this
                    // sheet's activity. A UsualStart or UsualFinish of zero means no limit. For
                    // example, UsualStart 07:00 and Start 06:30 give ApprovedStart 07:00,
                    // overriding the rounded value.
                    var job = jobs.Rows.Where(r => r.Get<Job, Guid>(c => c.ID).Equals(time.Job.ID) && r.IsEntityLinkValid<Job, ActivityLink>(x => x.UsualActivity) && r.Get<Job, Guid>(c => c.UsualActivity.ID).Equals(time.Activity.ID)).FirstOrDefault();
                    if (job != null) 
                    {
                        var usualStart = job.Get<Job, TimeSpan>(x => x.UsualStart);
                        if (usualStart > TimeSpan.Zero && time.Start < usualStart) time.ApprovedStart = usualStart;

                        var usualFinish = job.Get<Job, TimeSpan>(x => x.UsualFinish);
                        if (usualFinish > TimeSpan.Zero && time.Finish > usualFinish) time.ApprovedFinish = usualFinish;
                    }

                    // Keeps approved duration from going negative. If a usual finish of 07:30
                    // meets an approved start of 08:00, the finish is raised to 08:00.
                    if (time.ApprovedFinish < time.ApprovedStart)
                        time.ApprovedFinish = time.ApprovedStart;

                    time.Approved = DateTime.Now;
                    saveTS.Add(time);
                }
            }

            // All changes are saved in one call. The progress window is closed and "All Done" is
            // shown even when nothing qualified.
            if (saveTS.Any())
            {
                Progress.SetMessage("Updating Database");
                new Client<TimeSheet>().Save(saveTS, "Approving Time Sheets");
            }
            
            Progress.Close();
            MessageBox.Show("All Done");
            return true;
        }

        /// <summary>
        /// Clears approval from every timesheet of each selected employee-day, selected or not.
        /// Resetting Approved to MinValue makes those sheets eligible for ApproveTimeSheet again.
        /// </summary>
        private bool UnApproveTimeSheet(Button sender, CoreRow[] rows)
        {
            if (!rows.Any())
            {
                MessageBox.Show("Please select at least one row to process!");
                return false;
            }
            
            Progress.Show("");
            Progress.SetMessage("Processing Time Sheets");

            var groups = GroupTimeSheets(rows);
            var saveTS = new List<TimeSheet>();
            
            foreach (var group in groups)
            {
                var date = group.Item2;
                var empID = group.Item1;
                var empName = group.Item3;

                Progress.SetMessage($"Clearing Approvals for {empName}");

                var filter = Filter<TimeSheet>.Where(x => x.Date).IsEqualTo(date).And(x => x.Employee.ID).IsEqualTo(empID);

                var columns = TimeSheetColumnsWithoutChildEntities();

                var query = new Client<TimeSheet>().Query(filter, columns);

                foreach (var ts in query.ToObjects<TimeSheet>().ToArray())
                {
                    ts.ApprovedStart = TimeSpan.Zero;
                    ts.ApprovedFinish = TimeSpan.Zero;
                    ts.Approved = DateTime.MinValue;
                    saveTS.Add(ts);
                }
            }

            if (saveTS.Any())
            {
                Progress.SetMessage("Updating Database");
                new Client<TimeSheet>().Save(saveTS, "Clearing Approvals");
            }

            Progress.Close();
            MessageBox.Show("All Done");
            return true;
        }

        /// <summary>
        /// Needs exactly one selected row. It loads that row's employee by ID and returns the
        /// result of editing it in an EmployeeGrid.
        /// </summary>
        private bool EditEmployee(Button btn, CoreRow[] rows)
        {
            if (rows.Length != 1)
            {
                MessageBox.Show("Please select a single employee!");
                return false;
            }
            
            var timesheet = rows.First();
            var employee = new Client<Employee>().Load(Filter<Employee>.Where(x => x.ID).IsEqualTo(timesheet.Get<TimeSheet, Guid>(ts => ts.Employee.ID))).FirstOrDefault();

            if (employee is null)
            {
                MessageBox.Show("Cannot Locate Employee!");
                return false;
            }

            var grid = new EmployeeGrid();
            return grid.EditItems(new []{employee});
        }

        /// <summary>
        /// Ignores the selection and opens a new one-day leave request for today in the reused
        /// leave grid.
        /// </summary>
        private bool CreateLeaveRequest(Button arg1, CoreRow[] arg2)
        {
            var leave = new LeaveRequest();
            leave.From = DateTime.Today;
            leave.To = DateTime.Today;
            leavegrid ??= new LeaveRequestGrid();
            return leavegrid.EditItems(new[] { leave }, null);
        }

        /// <summary>
        /// A change of activity reloads the digital forms for the first item, using Guid.Empty when
        /// the activity is cleared. A change of employee re-defines the Activity.ID lookup, but
        /// only when that editor is a lookup control.
        /// </summary>
        protected override Dictionary<string, object> EditorValueChanged(IDynamicEditorForm editor, TimeSheet[] items, string name, object value)
        {
            var retVal = base.EditorValueChanged(editor, items, name, value);

            switch (name)
            {
                case "Activity.ID":
                    ReloadForms<TimeSheet, TimeSheetForm, ActivityForm>(editor, items.FirstOrDefault(), x => x.Activity.ID, value != null ? (Guid)value : Guid.Empty);
                    break;

                case "Employee.ID":
                    if (editor.FindEditor("Activity.ID") is ILookupEditorControl control)
                        DefineLookups(control, items, true);
                    break;

                default:
                    break;
            }
            return retVal;
        }

        protected override void AfterLoad(IDynamicEditorForm editor, TimeSheet[] items)
        {
            base.AfterLoad(editor, items);
            // An empty ID marks a new, unsaved item.
            if (items.FirstOrDefault().ID == Guid.Empty) // For new forms, after the items were loaded with NewForm, reload the forms with the selected activity
            {
                ReloadForms<TimeSheet, TimeSheetForm, ActivityForm>(editor, items.FirstOrDefault(), x => x.Activity.ID, items.FirstOrDefault().Activity.ID);
            }
        }

        protected override void Reload(Filters<TimeSheet> criteria,
            Columns<TimeSheet> columns,
            ref SortOrder<TimeSheet> sort, 
            System.Threading.CancellationToken token,
            Action<CoreTable, Exception> action)
        {

            // Only unprocessed sheets (Processed still MinValue) are shown. The search text is
            // matched against employee name, address and notes.
            Filter<TimeSheet> filter = Filter<TimeSheet>.Where(x => x.Processed).IsEqualTo(DateTime.MinValue);
            
            if (!string.IsNullOrWhiteSpace(Search))
                filter = filter.TextSearch(Search, x => x.Employee.Name, x => x.Address, x => x.Notes);
            
            criteria.Add(filter);
            // Keeps employees with no finish date or with a finish date of today or later.
            criteria.Add(Filter<TimeSheet>.Where(x => x.Employee.FinishDate).IsEqualTo(DateTime.MinValue).Or(x => x.Employee.FinishDate).IsGreaterThanOrEqualTo(DateTime.Today));
            // Half-open range from StartDate's date up to EndDate plus one day. With EndDate at
            // midnight of day D, sheets dated on D are included. MaxValue is passed through
            // unchanged because AddDays(1) on it would throw ArgumentOutOfRangeException.
            criteria.Add(Filter<TimeSheet>.Where(x => x.Date).IsGreaterThanOrEqualTo(StartDate.Date));
            criteria.Add(Filter<TimeSheet>.Where(x => x.Date).IsLessThan(EndDate == DateTime.MaxValue ? DateTime.MaxValue : EndDate.AddDays(1)));

            if (ApprovedOnly)
            {
                criteria.Add(Filter<TimeSheet>.Where(ts => ts.Approved).IsNotEqualTo(DateTime.MinValue));
            }

            base.Reload(criteria, columns, ref sort, token, action);
        }

        /// <summary>
        /// A single row linked to a leave request blocks the whole deletion. The message is shown
        /// once, not once per row.
        /// </summary>
        protected override bool CanDeleteItems(params CoreRow[] rows)
        {
            var deletable = true;

            foreach(var row in rows)
                if (row.IsEntityLinkValid<TimeSheet, LeaveRequestLink>(x => x.LeaveRequest))
                    deletable = false;
                
            if (!deletable)
                MessageBox.Show("You cannot delete timesheets linked to Leave Requests!\n\nPlease un-approve or delete the related Leave Request instead.");

            return deletable;
        }

        /// <summary>
        /// Starts from a clone of the base editor, then applies three independent permission
        /// checks. Each one makes its columns read-only: the approval fields, the date and times,
        /// or Processed.
        /// </summary>
        protected override BaseEditor GetEditor(object item, DynamicGridColumn column)
        {
            var retVal = base.GetEditor(item, column)?.CloneEditor();
            if (retVal == null) return null;

            // Only allow to change approved columns via proper permission
            if (!Security.IsAllowed<CanApproveTimesheets>())
            {
                if (column.ColumnName.Equals(nameof(TimeSheet.ApprovedStart)) ||
                    column.ColumnName.Equals(nameof(TimeSheet.ApprovedFinish)) ||
                    column.ColumnName.Equals(nameof(TimeSheet.Approved)))
                    retVal.Editable = Editable.ReadOnly;
            }

            if (!Security.IsAllowed<CanChangeStartFinishTimes>())
            {
                if (column.ColumnName.Equals(nameof(TimeSheet.Date)) ||
                    column.ColumnName.Equals(nameof(TimeSheet.Start)) ||
                    column.ColumnName.Equals(nameof(TimeSheet.Finish)))
                    retVal.Editable = Editable.ReadOnly;
            }

            if (!Security.IsAllowed<CanArchiveTimesheets>())
            {
                if (column.ColumnName.Equals(nameof(TimeSheet.Processed)))
                    retVal.Editable = Editable.ReadOnly;
            }

            return retVal;
        }
        
        /// <summary>
        /// Each new filter selection is saved right away to the user's configuration, so Init
        /// restores it next time.
        /// </summary>
        private void FilterComponent_OnFilterSelected(DynamicGridSelectedFilterSettings settings)
        {
            _settings.Filters = settings;
            new UserConfiguration<TimeSheetGridSettings>().Save(_settings);
        }
    }
}
