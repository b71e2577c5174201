using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using CsvHelper;
using ObmeLor.Core;
using Selnoto.Classes;
using ObmeLor.Poster.Timberline;
using ObmeLor.Scripting;
using Microsoft.Win32;
using PRS.Shared.TimeSheetTimberline;

namespace PRS.Shared;

/// <summary>
/// Calculates the actual activity hours according to the option selected in settings
/// </summary>
public enum TimesheetTimberlineActivityCalculation
{
    /// <summary>
    /// Activity blocks created from timesheet only - ignores any assignments for that day.
    /// </summary>
    TimesheetOnly,
    /// <summary>
    /// Activity blocks from timesheet take priority - assignments are only used for that part of the timesheet where the timesheet activity is blank
    /// </summary>
    TimesheetPriority,
    /// <summary>
    /// Assignments take priority - timesheets are only used if there are no assignments for the employee / date.
    /// </summary>
    AssignmentPriority,
}

public class TimesheetTimberlinePoster : 
    ITimberlinePoster<TimeSheet, TimesheetTimberlineSettings>
{
    private Dictionary<Guid, Activity> _activities;
    private Dictionary<Guid, OvertimeInterval[]> _overtimeIntervals;
    public ScriptDocument? Script { get; set; }
    public TimesheetTimberlineSettings Settings { get; set; }
    public bool BeforePost(IDataModel<TimeSheet> model)
    {
        // These tables are not used by the export, and removing them keeps the loaded data small.
        model.RemoveTable<Document>("CompanyLogo");
        model.RemoveTable<CoreTable>("CompanyInformation");
        
        // Remove navigation tables 
        model.RemoveTable<Selnoto.Classes.Employee>();
        model.RemoveTable<User>();
        
        // Restrict the root table to the columns we care about.
        model.SetColumns<TimeSheet>(Columns
            .None<TimeSheet>()
            .Add(x => x.ID)
            .Add(x => x.Approved)
            .Add(x => x.Employee.ID)
            .Add(x => x.Employee.Code)
            .Add(x => x.Date)
            .Add(x => x.ApprovedDuration)
            .Add(x => x.ApprovedStart)
            .Add(x => x.ApprovedFinish)
            .Add(x => x.Activity.ID)
            .Add(x => x.Job.ID)
            .Add(x => x.Job.JobNumber));
        
        // Edit activity table to only the items we care about - reduces data required to be sent
        model.AddTable<Activity>(
            null,
            Columns
                .None<Activity>()
                .Add(x => x.ID)
                .Add(x => x.Code)
                .Add(x => x.PayrollID)
                .Add(x => x.IsLeave),
            null,
            true,
            null,
            true);
        
        // Employee data
        model.AddLookupTable<TimeSheet, Selnoto.Classes.Employee>
            (
                x => x.Employee.ID,
                x => x.ID,
                Filter<Selnoto.Classes.Employee>
                    .Where(x => x.PayrollID)
                    .IsNotEqualTo(""),
                Columns.None<Selnoto.Classes.Employee>()
                    .Add(x => x.ID)
                    .Add(x => x.Code)
                    .Add(x => x.PayrollID)
                    .Add(x => x.RosterStart),
                null,
                true,
                null,
                "Employees"
            );
        // Employee roster
        model.AddChildTable<Selnoto.Classes.Employee, EmployeeRosterItem>(
            x => x.ID,
            x => x.Employee.ID,
            null,
            Columns.None<EmployeeRosterItem>()
                .Add(x => x.ID)
                .Add(x => x.Overtime.ID)
                .Add(x => x.Employee.ID),
            null,
            true,
            "Employees",
            "Rosters"
        );
        // Employee roster OT links 
        model.AddChildTable<EmployeeRosterItem, OvertimeInterval>(
            x => x.Overtime.ID,
            x => x.Overtime.ID,
            null,
            Columns.None<OvertimeInterval>()
                .Add(x => x.ID)
                .Add(x => x.Overtime.ID)
                .Add(x => x.Sequence)
                .Add(x => x.IntervalType)
                .Add(x => x.Interval)
                .Add(x => x.PayrollID)
                .Add(x => x.IsPaid),
            null,
            true,
            "Rosters"
        );
        
        // Assignment table
        model.AddLookupTable<TimeSheet, Assignment>(
            x => x.Date,
            x => x.Date,
            null,
            Columns.None<Assignment>()
                .Add(x => x.ID)
                .Add(x => x.Date)
                .Add(x => x.Employee.ID)
                .Add(x => x.Actual.Start)
                .Add(x => x.Actual.Duration)
                .Add(x => x.Actual.Finish)
                .Add(x => x.Booked.Start)
                .Add(x => x.Booked.Duration)
                .Add(x => x.Booked.Finish)
                .Add(x => x.Activity.ID),
            null,
            true
        );
        // The script runs after all tables are set up, so it can change columns, filters or tables
        // before the data is loaded.
        Script?.Execute("Module", "BeforePost", new object[] {model}, false);
        return true;
    }

    private void ProcessRawData(ProcessRawDataArgs args)
    {
        Script?.Execute("Module", "ProcessRawData", new object[] {args}, false);
    }

    private void ProcessActivityBlocks(ProcessActivityBlocksArgs args)
    {
        Script?.Execute("Module", "ProcessActivityBlocks", new object[] { args }, false);
    }

    private void ProcessTimeBlocks(ProcessTimeBlocksArgs args)
    {
        Script?.Execute("Module", "ProcessTimeBlocks", new object[] { args }, false);
    }

    private void ProcessItem(ProcessItemArgs args)
    {
        Script?.Execute("Module", "ProcessItem", new object[] { args }, false);
    }

    /// <summary>
    /// Returns Activity Blocks accounting for approved TimeSheet for leave activities or masking the timesheet times with assignment data for a date.
    /// </summary>
    /// <param name="assignments">List of assignments for the timesheet employee and date</param>
    private IEnumerable<ActivityBlock> GetMaskedActivityBlocks(IEnumerable<Assignment> assignments, TimeSheet sheet)
    {
        // A leave timesheet is never masked by assignments, even under AssignmentPriority.
        if (sheet.Activity.ID != Guid.Empty && _activities.TryGetValue(sheet.Activity.ID, out var activity) && activity.IsLeave)
        {
            // If the timesheet has a leave activity, the whole timesheet becomes a single activity block.
            yield return new ActivityBlock(sheet);
            yield break;
        }
        // Only assignments that fall inside the timesheet are kept, each cut to the approved start
        // and finish, then sorted so that the gap filling below can walk forward in time.
        var blocks = assignments.Select(x =>
        {
            return new ActivityBlock(x, sheet);
        }).Where(x => x.ContainedInTimeSheet(sheet)).Select(x => x.Chop(sheet))
                .OrderBy(x => x.Start).ToList();

        // Blocks that overlap the current one are merged into a run from i up to j. Their combined
        // length is squeezed into the span from the first start to the latest finish, in
        // proportion to each block's own length. For example, 8:00–10:00 (2h) and 9:00–12:00 (3h)
        // give a total of 5h over a 4h span, so they become 8:00–9:36 (1.6h) and 9:36–12:00
        // (2.4h).
        for (var i = 0; i < blocks.Count; i++)
        {
            var block = blocks[i];
            var totalDur = block.Duration;
            var maxFinish = block.Finish;
            var j = i + 1;
            while (j < blocks.Count && block.IntersectsWith(blocks[j]))
            {
                // any adjacent blocks that intersect combine them.
                totalDur += blocks[j].Duration;

                // we want the widest to be the total block, so we know where the workday started and finished.
                if (blocks[j].Finish > maxFinish)
                {
                    maxFinish = blocks[j].Finish;
                }
                j++;
            }

            // The span runs from this block's start, which is the earliest in the run because the
            // list is ordered by Start, to the latest finish.
            var widestSection = maxFinish - block.Start;
            var prevFinish = block.Start;
            for (var k = i; k < j; k++)
            {
                var block2 = blocks[k];
                // A block's share of the span is its duration over the run's total, so the shares
                // add up to 1 and the last block ends at maxFinish.
                var scale = block2.Duration.TotalHours / totalDur.TotalHours;
                var scaledTime = widestSection.Multiply(scale);

                // ie. reduce timesheet block to fit
                block2.Start = prevFinish;
                block2.Finish = prevFinish + scaledTime;
                prevFinish = block2.Finish;
            }
        }

        // Any time between blocks that no assignment covers is given back to the timesheet, so the
        // blocks together span from ApprovedStart to ApprovedFinish.
        var pos = sheet.ApprovedStart;
        foreach (var block in blocks)
        {
            // fill any gap before the assignment block with a timesheet block.
            if (block.Start > pos)
            {
                yield return new ActivityBlock(sheet, pos, block.Start);
            }
            yield return block;
            pos = block.Finish;
        }

        if (pos < sheet.ApprovedFinish)
        {
            yield return new ActivityBlock(sheet, pos, sheet.ApprovedFinish);
        }
    }

    /// <summary>
    /// Gets Activity blocks according to the option selected in settings:
    /// - Timesheet only
    /// - Timesheet priority
    /// - Assignment priority
    /// </summary>
    /// <exception cref="Exception"></exception>
    private List<ActivityBlock> GetActivityBlocks(IEnumerable<Assignment> assignments, IList<TimeSheet> sheets)
    {
        switch (Settings.ActivityCalculation)
        {
            case TimesheetTimberlineActivityCalculation.TimesheetOnly:
                return sheets.Select(x => new ActivityBlock(x)).OrderBy(x => x.Start).ToList();
            case TimesheetTimberlineActivityCalculation.TimesheetPriority:
                // The key is true for timesheets with no activity. Only those are masked by
                // assignments, and sheets with an activity are used as they are.
                var timesheets = sheets.ToLookup(x => x.Activity.ID == Guid.Empty);
                return
                    timesheets[false].Select(x => new ActivityBlock(x))
                        .Concat(timesheets[true].SelectMany(x => GetMaskedActivityBlocks(assignments, x)))
                        .OrderBy(x => x.Start).ToList();

            case TimesheetTimberlineActivityCalculation.AssignmentPriority:
                return sheets.SelectMany(x => GetMaskedActivityBlocks(assignments, x))
                        .OrderBy(x => x.Start).ToList();
            default:
                // Any enum value not handled above stops the whole post rather than exporting
                // guessed hours.
                throw new Exception($"Invalid Activity calculation {Settings.ActivityCalculation}");
        }
    }

    /// <summary>
    /// Evaluate Overtime against daily slots, sets hours that count towards overtime.
    /// </summary>
    /// <param name="time">List of mixed type blocks.</param>
    /// <param name="overtimeID">The EmployeeRoster Overtime ID</param>
    private List<IBlock> EvaluateOvertime(IEnumerable<IBlock> time, Guid overtimeID)
    {
        // When the roster has no overtime, or there is no roster, an empty interval list is passed
        // on.
        var intervals = (_overtimeIntervals.GetValueOrDefault(overtimeID) as IEnumerable<OvertimeInterval>)?.ToArray() ?? Array.Empty<OvertimeInterval>();
        var newItems = new List<IBlock>();
        OvertimeUtils.EvaluateOvertime(
            time,
            intervals,
            x => x.Duration,
            (block, interval, duration) =>
            {
                // A null interval means the block was given no overtime band. Work blocks then get
                // an empty pay code in that position.
                if (interval == null)
                {
                    switch (block)
                    {
                        case PaidWorkBlock paidWork:
                            // The first argument keeps the value that pass one put in that
                            // position, which is the activity's pay code.
                            newItems.Add(new PaidWorkBlock(
                                paidWork.TaskID,
                                duration,
                                "",
                                paidWork.Job,
                                paidWork.TimeSheet));
                            break;
                        case LeaveBlock leave:
                            newItems.Add(new LeaveBlock(
                                leave.PayrollID,
                                duration,
                                leave.TimeSheet));
                            break;
                    }
                }
                else if (interval.IsPaid)
                {
                    // paid
                    switch (block)
                    {
                        case PaidWorkBlock paidWork:
                            newItems.Add(new PaidWorkBlock(
                                paidWork.TaskID,
                                duration,
                                interval.PayrollID,
                                paidWork.Job,
                                paidWork.TimeSheet));
                            break;
                        // Leave keeps its own payroll ID inside a paid band, and only work takes
                        // the interval's PayrollID.
                        case LeaveBlock leave:
                            newItems.Add(new LeaveBlock(
                                leave.PayrollID,
                                duration,
                                leave.TimeSheet));
                            break;
                    }
                }
            }
        );
        return newItems;
    }
    

    private TimeSheetTimberlineResult DoProcess(IDataModel<TimeSheet> model)
    {
        var result = new TimeSheetTimberlineResult();
        
        // all timesheets to be processed
        var sheets = model.GetTable<TimeSheet>().ToObjects<TimeSheet>().ToList();
        
        // stop if unapproved timesheets in the selected timesheets.
        if (sheets.Any(x => CoreUtils.IsEmpty(x.Approved)))
        {
            // something bad has happened - one of the selected timesheets is not approved.
            throw new Exception("Unapproved Timesheets detected");
        }
        if (sheets.Any() == false)
        {
            throw new Exception("No approved timesheets found");
        }
        
        _activities = model.GetTable<Activity>().ToObjects<Activity>().ToDictionary(x => x.ID, x => x);
        // Intervals are ordered by Sequence so the overtime evaluation sees the bands in roster
        // order.
        _overtimeIntervals = model.GetTable<OvertimeInterval>()
            .ToObjects<OvertimeInterval>()
            .GroupBy(x => x.Overtime.ID)
            .ToDictionary(
                x => x.Key,
                x => x.OrderBy(a => a.Sequence).ToArray());

        var rosters = model.GetTable<EmployeeRosterItem>("Rosters")
            .ToObjects<EmployeeRosterItem>()
            .GroupBy(x => x.Employee.ID)
            .ToDictionary(x => x.Key, x => x.ToArray());
        
        var employees = model.GetTable<Selnoto.Classes.Employee>("Employees")
            .ToObjects<Selnoto.Classes.Employee>()
            .ToDictionary(x => x.ID, x => x);
        
        // grouped by employee and date
        var assignments = model.GetTable<Assignment>()
            .ToObjects<Assignment>()
            .GroupBy(x => new { x.Date, Employee = x.Employee.ID })
            .ToDictionary(x => x.Key, x => x.ToList());
        
        
        // group timesheets by Date and Employee
        var grouped = sheets.GroupBy(x => new { x.Date, Employee = x.Employee.ID }).ToDictionary(x => x.Key, x => x.ToList());
        foreach (var (key, timesheets) in grouped)
        {
            var date = key.Date;
            var employeeID = key.Employee;

            // get all assignments for this employee and date
            var timesheetAssignments = assignments.GetValueOrDefault(new {Date = date, Employee = employeeID}, new List<Assignment>());
            
            // allow custom logic here on the group
            var rawArgs = new ProcessRawDataArgs(model, employeeID, date, timesheets, timesheetAssignments);
            ProcessRawData(rawArgs);
            if (rawArgs.Cancel)
            {
                // mark all timesheets of the group as failed
                foreach (var sheet in timesheets)
                {
                    result.AddFailed(sheet, "Post cancelled by script.");
                }
                continue;
            }
            
            // get Activity Blocks according to the activity calculation setting
            var activityBlocks = GetActivityBlocks(rawArgs.Assignments, rawArgs.TimeSheets);
            var actitivyArgs = new ProcessActivityBlocksArgs(model, employeeID, date, activityBlocks);
            ProcessActivityBlocks(actitivyArgs);
            if (actitivyArgs.Cancel)
            {
                // mark all timesheets of the group as failed
                foreach (var sheet in timesheets)
                {
                    result.AddFailed(sheet, "Post cancelled by script.");
                }
                continue;
            }

            // This check uses the script's timesheet list and comes after the activity-block
            // script, so groups with a total approved duration of zero are still shown to both
            // scripts before they are failed.
            if (rawArgs.TimeSheets.Aggregate(TimeSpan.Zero, (x, y) => x + y.ApprovedDuration) == TimeSpan.Zero)
            {
                // do not export this group - nothing worked
                foreach (var sheet in timesheets)
                {
                    result.AddFailed(sheet, "Zero Approved Duration");
                }
                continue;
            }

            // convert activities to blocks
            var passOne = new List<IBlock>();
            foreach (var item in actitivyArgs.ActivityBlocks)
            {
                string payCode;
                bool leaveBlock;
                // An activity ID that is missing from the activity table is logged, and its hours
                // are then treated as paid work with no pay code.
                if (item.Activity == Guid.Empty || _activities.TryGetValue(item.Activity, out var actData) == false)
                {
                    if (item.Activity != Guid.Empty)
                    {
                        Logger.Send(LogType.Error, "", $"Error in Timesheet Timberline export: Activity {item.Activity} does not exist!");
                    }
                    payCode = "";
                    leaveBlock = false;
                }
                else
                {
                    leaveBlock = actData.IsLeave;
                    payCode = actData.PayrollID;
                }
                if (leaveBlock)
                {
                    passOne.Add(new LeaveBlock(payCode, item.Finish - item.Start, item.TimeSheet));
                }
                else
                {
                    passOne.Add(new PaidWorkBlock(payCode, item.Finish - item.Start,"", item.TimeSheet.Job, item.TimeSheet));
                }
            }
            
            // do overtime processing according to employee roster
            var employee = employees.GetValueOrDefault(employeeID);
            // An employee without a payroll ID is filtered out of the Employees table, so employee
            // is null here. The roster lookup then uses Guid.Empty and DateTime.MinValue.
            var roster = RosterUtils.GetRoster(rosters.GetValueOrDefault(employee?.ID ?? Guid.Empty), employee?.RosterStart ?? DateTime.MinValue, date);
            var overtime = roster?.Overtime.ID ?? Guid.Empty;
            var blocks = EvaluateOvertime(passOne, overtime);
            
            var timeBlockArgs = new ProcessTimeBlocksArgs(model, employeeID, date, blocks);
            ProcessTimeBlocks(timeBlockArgs);
            if (timeBlockArgs.Cancel)
            {
                // mark all timesheets of the group as failed
                foreach (var sheet in timesheets)
                {
                    result.AddFailed(sheet, "Post cancelled by script.");
                }
                continue;
            }

            // assume success for all of them - except ones that are cancelled in item processing..... 
            foreach (var sheet in timesheets)
            {
                result.AddSuccess(sheet);
            }

            var items = new List<Tuple<TimesheetTimberlineItem, List<TimeSheet>>>();
            
            // Consolidate blocks by job, task and pay code
            foreach (var assignYearBlocks in blocks.GroupBy(x => new { JobID = x.Job.ID, TaskID = x.TaskID, PayrollID = x.PayrollID }))
            {
                var yearBlocks = assignYearBlocks.ToArray();
                var sample = yearBlocks[0];
                var item = new TimesheetTimberlineItem
                {
                    Employee = employee?.PayrollID ?? "",
                    InDate = DateOnly.FromDateTime(date),
                    Job = sample.Job.JobNumber,
                    Extra = "",
                    Task = assignYearBlocks.Key.TaskID,
                    Hours = Math.Round(yearBlocks.Sum(x => x.Duration.TotalHours), 2), // round to two places
                    PayID = assignYearBlocks.Key.PayrollID
                };

                var itemArgs = new ProcessItemArgs(model, employeeID, date, sample.Job, item);
                ProcessItem(itemArgs);
                var relatedSheets = yearBlocks.Select(x => x.TimeSheet).ToList();
                if (itemArgs.Cancel == false)
                {
                    items.Add(new (itemArgs.Item, relatedSheets));    
                }
                else
                {
                    // mark all timesheets of the group as failed
                    foreach (var sheet in relatedSheets)
                    {
                        ((IPostable)sheet).FailPost("Post cancelled by script.");
                    }
                }
            }
            // only export items whose timesheets are all still marked as posted
            foreach (var item in items.Where(
                         item => item.Item2.All(x => x.PostedStatus == PostedStatus.Posted)))
            {
                result.AddItem(item.Item1);
            }
            
        }
        
        result.Sort();
        return result;
    }
    
    public IPostResult<TimeSheet> Process(IDataModel<TimeSheet> model)
    {
        // All processing, including the script hooks, runs before the file prompt, so cancelling
        // the prompt throws PostCancelledException after that work is done.
        var result = DoProcess(model);
        
        // prompt for a file location
        var dlg = new SaveFileDialog();
        dlg.Filter = "CSV Files (*.csv)|*.csv";
        if (dlg.ShowDialog() == true)
        {
            // write the data to the file
            var fileName = dlg.FileName;
            using var writer = new StreamWriter(fileName);
            // The last argument is leaveOpen set to false. WriteHeader is never called, so the
            // file holds only data rows.
            using var csv = new CsvWriter(writer, CultureInfo.InvariantCulture, false);
            foreach (var item in result.Items)
            {
                csv.WriteRecord(item);
                csv.NextRecord();
            }
            return result;
        }
        throw new ObmeLor.Core.Postable.PostCancelledException();
    }
    
    public void AfterPost(IDataModel<TimeSheet> model, IPostResult<TimeSheet> result)
    {
        Script?.Execute("Module", "AfterPost", new object[] {model}, false);
    }
}
