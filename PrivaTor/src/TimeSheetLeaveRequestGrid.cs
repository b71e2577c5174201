/*
 * Lists approved, not yet processed leave requests that overlap a date range, and lets the user
 * tick rows into a set of IDs. Process turns each ticked request into timesheets. It loads the
 * requests' employees and roster items, builds the timesheets from them, and saves them. It then
 * stamps each ticked request as processed and saves all of them in one batch, so they no longer
 * match the grid's filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor;

public class TimeSheetLeaveRequestGrid : DynamicDataGrid<LeaveRequest>
{
    public DateTime From { get; set; }
    public DateTime To { get; set; }

    private ImageSource tick = PRS.Shared.Lucide.check_circle;

    /// <summary>
    /// Holds LeaveRequest IDs; public so the owning dialog can count ticks before calling Process.
    /// </summary>
    public HashSet<Guid> SelectedIDs = new HashSet<Guid>();
    
    public TimeSheetLeaveRequestGrid()
    {
        
        ColumnsTag = "TimeSheetLeaveRequest";
        
        ActionColumns.Add(new DynamicImageColumn(SelectedImage, SelectedAction));
        
        // These fields are loaded but not shown, because Process rebuilds each LeaveRequest from
        // the row and needs them to create timesheets.
        HiddenColumns.Add(x => x.Employee.ID);
        HiddenColumns.Add(x => x.LeaveType.ID);
        HiddenColumns.Add(x => x.From);
        HiddenColumns.Add(x => x.FromTime);
        HiddenColumns.Add(x => x.To);
        HiddenColumns.Add(x => x.ToTime);
        HiddenColumns.Add(x => x.Notes);
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        // Clears the inherited options so that column selection is the only one left enabled.
        options.Clear();
        options.SelectColumns = true;
    }

    public override DynamicGridColumns GenerateColumns()
    {
        DynamicGridColumns cols = new DynamicGridColumns();
        cols.Add<LeaveRequest>(x => x.Employee.Name, 0, "Employee", "", Alignment.MiddleCenter);
        cols.Add<LeaveRequest>(x => x.LeaveType.Description, 200, "Type", "", Alignment.MiddleRight);
        cols.Add<LeaveRequest>(x => x.From, 80, "", "dd MMM yy", Alignment.MiddleRight);
        cols.Add<LeaveRequest>(x => x.To, 80, "", "dd MMM yy", Alignment.MiddleRight);
        return cols;
    }

    private bool SelectedAction(CoreRow arg)
    {
        // A null row comes from the column header and toggles every row instead of selecting all:
        // with A ticked and B not, a header click leaves only B ticked.
        if(arg == null) {
            foreach (var arg2 in Data.Rows) {
                ToggleRow(arg2);
            }
        } else {
            ToggleRow(arg);
        }
        return false;
    }

    private void ToggleRow(CoreRow row)
    {
        var id = row.Get<LeaveRequest, Guid>(x => x.ID);
        // HashSet.Add returns false when the ID is already present, so a second click removes it.
        if (!SelectedIDs.Add(id))
        {
            SelectedIDs.Remove(id);
        }
        InvalidateRow(row);
    }

    private ImageSource SelectedImage(CoreRow arg)
    {
        // A null row fails the pattern match and falls through, so the header always shows the
        // tick.
        if(arg is CoreRow csr) {
            if (!SelectedIDs.Contains(csr.Get<LeaveRequest, Guid>(x => x.ID)))
                return null;
        }
        return tick;
    }
    
    protected override void Reload(Filters<LeaveRequest> criteria, Columns<LeaveRequest> columns, ref SortOrder<LeaveRequest>? sort, CancellationToken token,
        Action<CoreTable, Exception?> action)
    {
        // Overlap test: a request from 28 Feb to 2 Mar matches a range of 1 to 7 Mar because it
        // starts on or before To and ends on or after From. Processed equal to DateTime.MinValue
        // means the request has not been stamped by Process yet.
        criteria.Add(FilterBuilder.Where<LeaveRequest, DateTime>(x => x.From).IsLessThanOrEqualTo(To)
            .And<DateTime>(x => x.To).IsGreaterThanOrEqualTo(From)
            .And<LeaveRequestStatus>(x => x.Status).IsEqualTo(LeaveRequestStatus.Approved)
            .And<DateTime>(x => x.Processed).IsEqualTo(DateTime.MinValue)
        );
        
        base.Reload(criteria, columns, ref sort, token, action);
    }

    public void Process(IProgress<string> progress)
    {
        if (SelectedIDs.Count == 0)
            return;
        
        // Maps each loaded request ID to its employee ID, so only the employees behind ticked rows
        // are queried.
        var dict = Data.ToDictionary<LeaveRequest, Guid, Guid>(a => a.ID, a => a.Employee.ID);
        
        var empIDs = dict.Where(x => SelectedIDs.Contains(x.Key)).Select(x => x.Value).Distinct().ToArray();
        progress.Report("Loading Leave Requests");
        var employees = Client.Query<Employee>(FilterBuilder.Where<Employee, Guid>(x => x.ID).InList(empIDs),
                Columns.None<Employee>().Add(x => x.ID).Add(x => x.Name).Add(x => x.RosterStart).Add(x => x.StartDate).Add(x => x.FinishDate), null)
            .ToArray<Employee>();
        
        // Roster items are sorted by Day before grouping, and GroupBy keeps that order, so each
        // employee's array is in day order.
        var schedules = Client.Query<EmployeeRosterItem>(
            FilterBuilder.Where<EmployeeRosterItem, Guid>(x => x.Employee.ID).InList(empIDs), null, new SortOrder<EmployeeRosterItem>(x => x.Day, SortDirection.Ascending))
            .ToObjects<EmployeeRosterItem>().GroupBy(x => x.Employee.ID)
            .ToDictionary(x => x.Key, x => x.ToArray());

        int i = 0;
        List<LeaveRequest> leaves = new List<LeaveRequest>();
        foreach (CoreRow tmLeave in Data.Rows)
        {
            if (SelectedIDs.Contains(tmLeave.Get<LeaveRequest, Guid>(x => x.ID)))
            {
                var leave = tmLeave.ToObject<LeaveRequest>()!;
                var employee = employees.FirstOrDefault(x => x.ID == leave.Employee.ID);
                if (employee != null)
                {
                    // Null when the employee has no roster items.
                    var sched = schedules.GetValueOrDefault(employee.ID);

                    // i counts requests already handled, so the first report is 0.00 and the third
                    // of eight reads 25.00.
                    progress.Report($"Processing Leave Request {(double)i * 100 / SelectedIDs.Count:F2}");
                    var timesheets =
                        RosterUtils.CreateLeaveTimesheets(employee, sched, leave.From, leave.FromTime,
                            leave.To, leave.ToTime, leave.LeaveType.ID,
                            (timesheet) =>
                            {
                                // Links each generated timesheet back to its request and carries
                                // the request's notes onto it.
                                timesheet.Notes = leave.Notes;
                                timesheet.LeaveRequest.ID = leave.ID;
                            });
                    new Client<TimeSheet>().Save(timesheets, "Updated from TimeSheet leave Processor");
                }

                // Runs even when the employee was not found, so that request is still stamped and
                // saved without timesheets.
                i++;
                leave.Processed = DateTime.Now;
                leaves.Add(leave);
            }
        }

        // Requests are saved only after all timesheet saves have finished.
        if (leaves.Any())
        {
            progress.Report("Saving Leave Requests");
            new Client<LeaveRequest>().Save(leaves, "Updated from TimeSheet leave Processor");
        }
    }
    
}
