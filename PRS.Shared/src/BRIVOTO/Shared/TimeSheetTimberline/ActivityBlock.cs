/*
 * Represents one span of time, held as offsets within a day, that is charged to an activity and
 * tied to a timesheet. Blocks are built from an assignment or from a sheet's approved times,
 * clipped to a sheet's approved window, and tested for overlap.
 */
using System;
using ObmeLor.Core;
using Selnoto.Classes;

namespace PRS.Shared.TimeSheetTimberline
{
    public class ActivityBlock
    {
        public Guid Activity { get; set; }

        public TimeSpan Start { get; set; }
        public TimeSpan Finish { get; set; }

        /// <summary>
        /// Finish minus Start, e.g. 09:00 to 11:30 gives 2:30; a finish before the start gives a
        /// negative span.
        /// </summary>
        public TimeSpan Duration { get { return this.Finish - this.Start; } }

        public TimeSheet TimeSheet { get; set; }

        public ActivityBlock(Assignment assignment, TimeSheet sheet)
        {
            // An assignment whose activity ID is empty takes the timesheet's activity instead.
            this.Activity = assignment.Activity.ID != Guid.Empty ? assignment.Activity.ID : sheet.Activity.ID;
            this.Start = assignment.EffectiveStartTime();
            this.Finish = assignment.EffectiveFinishTime();
            this.TimeSheet = sheet;
        }

        public ActivityBlock(TimeSheet sheet)
        {
            this.Activity = sheet.Activity.ID;
            this.Start = sheet.ApprovedStart;
            this.Finish = sheet.ApprovedFinish;
            this.TimeSheet = sheet;
        }

        public ActivityBlock(TimeSheet sheet, TimeSpan start, TimeSpan finish)
        {
            this.Activity = sheet.Activity.ID;
            this.Start = start;
            this.Finish = finish;
            this.TimeSheet = sheet;
        }

        /// <summary>
        /// Clips this block in place and returns the same instance, so every holder of it sees the
        /// change; e.g. 07:00–12:00 against an approved 08:00–17:00 becomes 08:00–12:00.
        /// </summary>
        public ActivityBlock Chop(TimeSheet sheet)
        {
            if (this.Start < sheet.ApprovedStart)
                this.Start = sheet.ApprovedStart;
            if (this.Finish > sheet.ApprovedFinish)
                this.Finish = sheet.ApprovedFinish;
            return this;
        }

        public bool ContainedInTimeSheet(TimeSheet sheet)
        {
            // Tests for any overlap, not full containment, using open bounds, so a block ending
            // exactly at ApprovedStart returns false.
            return this.Start < sheet.ApprovedFinish && this.Finish > sheet.ApprovedStart;
        }

        public bool IntersectsWith(ActivityBlock other)
        {
            return this.Start < other.Finish && this.Finish > other.Start;
        }
    }
}
