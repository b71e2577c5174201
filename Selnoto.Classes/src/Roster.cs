/*
 * Turns an employee's repeating roster into concrete working blocks and uses them to build leave
 * timesheets that are already approved. GetRoster picks the roster entry for a date by counting
 * days from the roster start modulo the roster length, and falls back to a built-in five-day
 * roster when none is given. GetBlocks clips an entry's first shift, and its second one when
 * SplitShift is set, to a requested time window. CreateLeaveTimesheets walks a date range, skips
 * days outside the employee's start and finish dates and days whose entry is missing or disabled,
 * and emits one timesheet for each block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObmeLor.Core;
using static ObmeLor.Core.CoreUtils;

namespace Selnoto.Classes
{
    /// <summary>
    /// Fixed span of time on one date; Start and Finish are offsets into that day.
    /// </summary>
    public class RosterBlock
    {
        public DateTime Date { get; }
        public TimeSpan Start { get; }
        public TimeSpan Finish { get; }
        public TimeSpan Duration { get; }

        public RosterBlock(DateTime date, TimeSpan start, TimeSpan finish)
        {
            Date = date;
            Start = start;
            Finish = finish;
            // Clamped at zero, so a finish earlier than the start (17:00 to 09:00) gives zero
            // rather than a negative length.
            Duration = TimeSpan.FromTicks(Math.Max(0, finish.Ticks - start.Ticks));
        }
    }

    public static class RosterUtils
    {
        /// <summary>
        /// Returns zero, one or two blocks. For example, a shift of 08:00–16:30 clipped to the
        /// window 12:00–24:00 gives 12:00–16:30. Because the test is Start &lt;= finish, a shift
        /// starting exactly at the window's end gives a zero-length block.
        /// </summary>
        public static RosterBlock[] GetBlocks(this EmployeeRosterItem roster, DateTime date, TimeSpan start, TimeSpan finish)
        {
            var result = new List<RosterBlock>();

            if (roster.Enabled && roster.Finish > start && roster.Start <= finish)
                result.Add(new RosterBlock(date,
                    (start < roster.Start) ? roster.Start : start,
                    (finish > roster.Finish) ? roster.Finish : finish));

            if (roster.Enabled && roster.SplitShift && roster.Finish2 > start && roster.Start2 <= finish)
                result.Add(new RosterBlock(date,
                    (start < roster.Start2) ? roster.Start2 : start,
                    (finish > roster.Finish2) ? roster.Finish2 : finish));

            return result.ToArray();
        }

        /// <summary>
        /// Returns null for dates before startdate. A null or empty roster is replaced by the
        /// default roster, and an empty startdate becomes the Monday of currentdate's week.
        /// </summary>
        public static EmployeeRosterItem? GetRoster(IList<EmployeeRosterItem> roster, DateTime startdate, DateTime currentdate)
        {
            if (startdate > currentdate)
                return null;

            if (roster == null || !roster.Any())
                roster = DefaultRoster();

            if (IsEmpty(startdate)) startdate = StartOfWeek(currentdate, DayOfWeek.Monday);

            // Jumps whole cycles forward. With 7 entries, a start on day 0 and a current date of
            // day 16, the start moves to day 14 and the index is 2, the third entry.
            while (startdate.AddDays(roster.Count) <= currentdate)
                startdate = startdate.AddDays(roster.Count);

            // The loop has already made the gap smaller than Count, and only whole calendar days
            // are counted.
            var rosterIdx = (int)(currentdate.Date - startdate.Date).TotalDays % roster.Count;

            return roster[rosterIdx];
        }

        /// <summary>
        /// Seven entries: the first five are enabled, 08:00–16:30 with a half-hour break; the last
        /// two are disabled. With the Monday default start, index 0 falls on a Monday.
        /// </summary>
        private static readonly EmployeeRosterItem[] DEFAULT_ROSTER = new[]
        {
            new EmployeeRosterItem { Day = 1, Start = TimeSpan.FromHours(8), Finish = TimeSpan.FromHours(16.5), Break = TimeSpan.FromHours(0.5), Enabled = true },
            new EmployeeRosterItem { Day = 2, Start = TimeSpan.FromHours(8), Finish = TimeSpan.FromHours(16.5), Break = TimeSpan.FromHours(0.5), Enabled = true },
            new EmployeeRosterItem { Day = 3, Start = TimeSpan.FromHours(8), Finish = TimeSpan.FromHours(16.5), Break = TimeSpan.FromHours(0.5), Enabled = true },
            new EmployeeRosterItem { Day = 4, Start = TimeSpan.FromHours(8), Finish = TimeSpan.FromHours(16.5), Break = TimeSpan.FromHours(0.5), Enabled = true },
            new EmployeeRosterItem { Day = 5, Start = TimeSpan.FromHours(8), Finish = TimeSpan.FromHours(16.5), Break = TimeSpan.FromHours(0.5), Enabled = true },
            new EmployeeRosterItem { Day = 6, Enabled = false },
            new EmployeeRosterItem { Day = 7, Enabled = false },
        };

        /// <summary>
        /// Returns the same array instance on every call.
        /// </summary>
        public static EmployeeRosterItem[] DefaultRoster() => DEFAULT_ROSTER;

        public static TimeSheet[] CreateLeaveTimesheets(Employee employee, EmployeeRosterItem[] roster, DateTime from, TimeSpan fromtime, DateTime to, TimeSpan totime, Guid activityid, Action<TimeSheet>? customise)
        {
            var result = new List<TimeSheet>();
            // Both ends of the range are included; each day gets its own roster entry.
            for (var day = from; day <= to; day = day.AddDays(1))
            {
                // Empty start or finish dates leave that side of the employment period open.
                if (!IsEmpty(employee.StartDate) && employee.StartDate > day)
                    continue;
                if (!IsEmpty(employee.FinishDate) && employee.FinishDate < day)
                    continue;
                var rosterItem = GetRoster(roster, employee.RosterStart, day);
                // Covers both a null entry (day before RosterStart) and a disabled one.
                if (rosterItem?.Enabled != true)
                    continue;
                // Only the first day is cut at fromtime and only the last at totime; days between
                // use the full 0–24h window, so they get whole shifts.
                var fromToday = (day.Date == from.Date) ? fromtime : TimeSpan.Zero;
                var toToday = (day.Date == to.Date) ? totime : TimeSpan.FromDays(1);
                var blocks = rosterItem.GetBlocks(day, fromToday, toToday);
                foreach (var block in blocks)
                {
                    // Confirmed and Approved share one timestamp, taken once for each block.
                    var claimed = DateTime.Now;
                    // The approved times copy the block's times, so each sheet is created as
                    // already approved for the whole block.
                    var ts = new TimeSheet
                    {
                        Employee =
                        {
                            ID = employee.ID
                        },
                        Date = day,
                        Start = block.Start,
                        Finish = block.Finish,
                        ApprovedStart = block.Start,
                        ApprovedFinish = block.Finish,
                        Confirmed = claimed,
                        Approved = claimed,
                        Activity =
                        {
                            ID = activityid
                        }
                    };

                    // Runs after the defaults are set, so it can overwrite any of them before the
                    // sheet is added.
                    customise?.Invoke(ts);

                    result.Add(ts);
                }
            }

            return result.ToArray();

        }
    }

}
