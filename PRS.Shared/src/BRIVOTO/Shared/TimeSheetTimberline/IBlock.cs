using System;
using Selnoto.Classes;

namespace PRS.Shared.TimeSheetTimberline
{
    /// <summary>
    /// A length of paid time on a job, task and pay code, taken from one timesheet.
    /// </summary>
    public interface IBlock
    {
        IJob Job { get; }
        string TaskID { get; }
        TimeSpan Duration { get; }
        string PayrollID { get; }
        TimeSheet TimeSheet { get; }
    }
}
