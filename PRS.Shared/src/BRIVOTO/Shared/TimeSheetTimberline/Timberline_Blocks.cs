/*
 * Defines two IBlock kinds with identical properties: PaidWorkBlock takes its task ID and job from
 * the caller, while LeaveBlock starts with an empty task ID and copies its job from the timesheet
 * it is given.
 */
using System;
using Selnoto.Classes;

namespace PRS.Shared.TimeSheetTimberline
{
    /// <summary>
    /// Paid work and leave share one shape; the type alone tells the two kinds of time apart.
    /// </summary>
    public class PaidWorkBlock : IBlock
    {
        public PaidWorkBlock(string taskID, TimeSpan duration, string payrollID, IJob job, TimeSheet timeSheet)
        {
            TaskID = taskID;
            Duration = duration;
            PayrollID = payrollID;
            Job = job;
            TimeSheet = timeSheet;
        }

        public IJob Job { get; set; }
        /// <summary>
        /// Neither constructor sets Extra, so it stays null until a caller assigns it.
        /// </summary>
        public string Extra { get; set; }
        public string TaskID { get; set; }
        public TimeSpan Duration { get; set; }
        public string PayrollID { get; set; }
        public TimeSheet TimeSheet { get; set; }
    }

    public class LeaveBlock : IBlock
    {
        public LeaveBlock(string payrollID, TimeSpan duration, TimeSheet timeSheet)
        {
            TaskID = "";
            PayrollID = payrollID;
            Duration = duration;
            // The job is read through the timesheet, so a null timeSheet throws here, and later
            // changes to timeSheet.Job are not picked up.
            Job = timeSheet.Job;
            TimeSheet = timeSheet;
        }

        public IJob Job { get; set; }
        public string Extra { get; set; }
        public string TaskID { get; set; }
        public TimeSpan Duration { get; set; }
        public string PayrollID { get; set; }
        public TimeSheet TimeSheet { get; set; }
    }
}
