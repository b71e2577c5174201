/*
 * Works out a live in/out status for each employee, with a label, a colour, whether they are
 * clocked on and the shift times, which the shells expose for display. BeforeLoad adds queries for
 * today's timesheets, leave that spans today, roster items and all activities. AfterLoad caches
 * the results in per-employee dictionaries. StatusObject then reads only those caches. Each shell
 * calls StatusObject once, on first use, and keeps the result. Results only change after another
 * load, and then only for shells that have not yet cached a status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;
// ReSharper disable ConditionalAccessQualifierIsNonNullableAccordingToAPIContract

namespace PRS.Avalonia
{
    public class InOutModel : CoreRepository<InOutModel, InOutShell, Employee>
    {
        /// <summary>
        /// Today's timesheets, grouped by employee ID; an employee with no entry has no timesheet
        /// today.
        /// </summary>
        private Dictionary<Guid, TimeSheet[]> _timeSheets = new();
        /// <summary>
        /// Not keyed by employee: every loaded standard-leave row is checked for every shell.
        /// </summary>
        private StandardLeave[] _standardLeave = Array.Empty<StandardLeave>();
        private Dictionary<Guid, LeaveRequest[]> _leaveRequests = new();
        private Dictionary<Guid, Activity> _activities = new();
        /// <summary>
        /// Roster items per employee, in Day order as sorted by the query.
        /// </summary>
        private Dictionary<Guid, EmployeeRosterItem[]> _rosters = new();
        
        public InOutModel(IModelHost host, Func<Filter<Employee>> filter, Func<string>? filename = null) : base(host, filter, filename)
        {
        }

        /// <summary>
        /// Checks sources in a fixed order and returns at the first match: an open timesheet, then
        /// standard leave, then the employee's leave request, then the roster, then a plain
        /// fallback. Only the timesheet case reports ClockedOn true and carries start and finish
        /// times.
        /// </summary>
        public InOutStatus StatusObject(InOutShell shell)
        {
            var now = DateTime.Now.TimeOfDay;
            TimeSheet? lastTimeSheet = null;
            if (_timeSheets.TryGetValue(shell.ID, out var timeSheets))
            {
                // A timesheet still counts as open if its Finish is zero (not yet clocked off) or
                // later than now; with Finish 17:00 and the time now 15:30 it is treated as
                // clocked on.
                var timeSheet = timeSheets.FirstOrDefault(x => x.Finish == TimeSpan.Zero || x.Finish > now);
                if (timeSheet != null)
                {
                    if (_activities.TryGetValue(timeSheet.Activity.ID, out var activity))
                    {
                        // Uses the activity's colour string if it parses, else light green.
                        return new InOutStatus(timeSheet.Address, Color.TryParse(activity.Color, out var colour) ? colour : Colors.LightGreen, true, timeSheet.Start, timeSheet.Finish);
                    }

                    return new InOutStatus(timeSheet.Address, Colors.LightGreen, true, timeSheet.Start, timeSheet.Finish);
                }

                // Reached only when every timesheet today has finished; the one that started
                // latest is kept to tell "Finished" from "Not rostered on" below.
                lastTimeSheet = timeSheets.MaxBy(x => x.Start);
            }

            if (_standardLeave.Length > 0)
            {
                // The From/To dates must be compared with today because the query already limits
                // rows to leave spanning today. On the first day FromTime must have passed, and on
                // the last day ToTime must not have. A single-day leave from 09:00 to 13:00
                // matches at 10:00 but not at 14:00.
                var standardLeave = _standardLeave.FirstOrDefault(x => (x.From < DateTime.Today || x.FromTime <= now) &&
                                                                       (x.To > DateTime.Today ||  x.ToTime >= now));
                if (standardLeave != null)
                {
                    var activity = _activities.GetValueOrDefault(standardLeave.LeaveType.ID);
                    return new InOutStatus(activity?.Description ?? "Leave", activity != null && Color.TryParse(activity.Color, out var colour) ? colour : Colors.Gainsboro, false);
                }
            }
            // Same time-window test as standard leave, but only this employee's requests, and
            // rejected ones are already excluded by the query.
            if (_leaveRequests.TryGetValue(shell.ID, out var leaveRequests))
            {
                var leaveRequest = leaveRequests.FirstOrDefault(x => (x.From < DateTime.Today || x.FromTime <= now) &&
                                                                     (x.To > DateTime.Today ||  x.ToTime >= now));
                if (leaveRequest != null)
                {
                    var activity = _activities.GetValueOrDefault(leaveRequest.LeaveType.ID);
                    return new InOutStatus(activity?.Description ?? "Leave", activity != null && Color.TryParse(activity.Color, out var colour) ? colour : Colors.Gainsboro, false);
                }
            }

            // An employee with roster items but nothing rostered right now is shown as finished or
            // not rostered, depending on whether they worked today.
            if (_rosters.TryGetValue(shell.ID, out var rosters))
            {
                var roster = RosterUtils.GetRoster(rosters, shell.RosterStart, DateTime.Today);
                if (roster == null)
                {
                    return lastTimeSheet != null 
                        ? new InOutStatus("Finished", Colors.Gainsboro, false)
                        : new InOutStatus("Not rostered on", Colors.Gainsboro, false);
                }

                // Asks for every block of today's roster (min to max bounds) and picks the one
                // that contains the current time, ends included.
                var block = RosterUtils.GetBlocks(roster, DateTime.Today, TimeSpan.MinValue, TimeSpan.MaxValue)
                    .FirstOrDefault(x => x.Start <= now && now <= x.Finish);
                if (block == null)
                {
                    return lastTimeSheet != null 
                        ? new InOutStatus("Finished", Colors.Gainsboro, false)
                        : new InOutStatus("Not rostered on", Colors.Gainsboro, false);
                }

                // The employee should be working but isn't clocked on. A last timesheet ending at
                // or after the block start means they worked in this block and left. With a block
                // of 08:00–16:00 and a finish at 12:00 the result is "Finished early"; a finish at
                // 07:30 gives "Overdue".
                if (lastTimeSheet != null)
                {
                    if (lastTimeSheet.Finish >= block.Start)
                        return new InOutStatus("Finished early", Colors.LightSalmon, false);
                    else
                        return new InOutStatus("Overdue", Colors.LightSalmon, false);
                }
                return new InOutStatus("Overdue", Colors.LightSalmon, false);
            }

            // No roster data at all for this employee, so only today's timesheets decide the
            // label.
            if (lastTimeSheet != null)
                return new InOutStatus("Finished", Colors.Gainsboro, false);
            
            return new InOutStatus("Not rostered on", Colors.Gainsboro, false);

        }

        /// <summary>
        /// Each query here feeds one cache in AfterLoad; their column lists cover exactly the
        /// fields StatusObject and the grouping read.
        /// </summary>
        protected override void BeforeLoad(MultiQuery query)
        {
            base.BeforeLoad(query);
            
            query.Add<TimeSheet>(FilterBuilder.IsEqualTo(Filter<TimeSheet>.Where(x => x.Date), DateTime.Today),
                new Columns<TimeSheet>()
                    .Add(x => x.Employee.ID)
                    .Add(x => x.Start)
                    .Add(x => x.Finish)
                    .Add(x => x.Address)
                    .Add(x => x.Activity.ID));

            // Keeps standard leave whose From is on or before today and whose To is on or after
            // today.
            query.Add<StandardLeave>(
                FilterBuilder.IsGreaterThanOrEqualTo(
                    FilterBuilder.IsLessThanOrEqualTo(Filter<StandardLeave>.Where(x => x.From), DateTime.Today).And(x => x.To),DateTime.Today),
                Columns.None<StandardLeave>().Add(x => x.From)
                                              .Add(x => x.FromTime)
                                              .Add(x => x.To)
                                              .Add(x => x.ToTime)
                                              .Add(x => x.LeaveType.ID));

            // Same date-span filter as standard leave, with rejected requests removed.
            query.Add<LeaveRequest>(
                FilterBuilder.IsNotEqualTo(
                    FilterBuilder.IsGreaterThanOrEqualTo(
                        FilterBuilder.IsLessThanOrEqualTo(Filter<LeaveRequest>.Where(x => x.From), DateTime.Today)
                                                     .And(x => x.To), DateTime.Today)
                                 .And(x => x.Status), LeaveRequestStatus.Rejected),
                Columns.None<LeaveRequest>()
                                     .Add(x => x.Employee.ID)
                                     .Add(x => x.From)
                                     .Add(x => x.FromTime)
                                     .Add(x => x.To)
                                     .Add(x => x.ToTime)
                                     .Add(x => x.LeaveType.ID));

            // Limits roster items to employees matching this model's effective filter, sorted by
            // Day. No column list is given here.
            query.Add<EmployeeRosterItem>(FilterBuilder.InQuery<EmployeeRosterItem, Guid, Employee>(
                Filter<EmployeeRosterItem>.Where(x => x.Employee.ID), EffectiveFilter(), x => x.ID), null, 
                new SortOrder<EmployeeRosterItem>(x => x.Day));
            
            // All activities, unfiltered, since a timesheet or leave type can point at any of them
            // for its colour and description.
            query.Add<Activity>(null, Columns.None<Activity>().Add(x => x.ID).Add(x => x.Color).Add(x => x.Description));
        }

        /// <summary>
        /// The caches are rebuilt from scratch on each load and filled before the base step runs.
        /// </summary>
        protected override void AfterLoad(MultiQuery query)
        {
            _timeSheets = query.Get<TimeSheet>()
                               .ToObjects<TimeSheet>()
                               .GroupBy(x => x.Employee.ID)
                               .ToDictionary(x => x.Key, x => x.ToArray());

            _standardLeave = query.Get<StandardLeave>().ToObjects<StandardLeave>().ToArray();
            _leaveRequests = query.Get<LeaveRequest>().ToObjects<LeaveRequest>().GroupBy(x => x.Employee.ID)
                                  .ToDictionary(x => x.Key, x => x.ToArray());
            _rosters = query.Get<EmployeeRosterItem>().ToObjects<EmployeeRosterItem>().GroupBy(x => x.Employee.ID)
                            .ToDictionary(x => x.Key, x => x.ToArray());

            // ToDictionary throws if two activities share an ID.
            _activities = query.Get<Activity>().ToObjects<Activity>().ToDictionary(x => x.ID);
            
            base.AfterLoad(query);
        }

        /// <summary>
        /// Start and Finish stay zero unless the status came from an open timesheet.
        /// </summary>
        public class InOutStatus
        {
            public InOutStatus(string status, Color colour, bool clockedOn, TimeSpan start = default, TimeSpan finish = default)
            {
                Status = status;
                Colour = colour;
                ClockedOn = clockedOn;
                Start = start;
                Finish = finish;
            }

            public string Status { get; set; }
            public Color Colour { get; set; }
            public bool ClockedOn { get; set; }
            public TimeSpan Start { get; set; }
            public TimeSpan Finish { get; set; }
        }
    }

    public class InOutShell : Shell<InOutModel, Employee>
    {
        public string Name => Get<string>("Name");

        public string Mobile => Get<string>("Mobile");

        /// <summary>
        /// Filled on first access to any status property and never cleared here, so a shell keeps
        /// the status it first computed.
        /// </summary>
        private InOutModel.InOutStatus? _statusObject;
        public string Status => StatusObject.Status; 
        public Color Colour => StatusObject.Colour;
        
        /// <summary>
        /// A phone icon is shown only when a non-blank mobile number exists.
        /// </summary>
        public IImage? Call => !string.IsNullOrWhiteSpace(Mobile) ? Images.phone : null;
        public bool IsClockedOn => StatusObject.ClockedOn;

        /// <summary>
        /// A red circle means not clocked on, which covers every non-timesheet status.
        /// </summary>
        public IImage? In => !StatusObject.ClockedOn ? Images.circle_red : Images.circle_green;

        
        public DateTime RosterStart => Get<DateTime>("RosterStart");

        private InOutModel.InOutStatus StatusObject => _statusObject ??= Parent.StatusObject(this);
        
        public TimeSpan Start => StatusObject.Start;
        public TimeSpan Finish => StatusObject.Finish;

        protected override void ConfigureColumns(ShellColumns<InOutModel, Employee> columns)
        {
            columns.Map("Name", x => x.Name)
                   .Map("Mobile", x => x.Mobile)
                   .Map("RosterStart", x => x.RosterStart);
        }
    }
}
