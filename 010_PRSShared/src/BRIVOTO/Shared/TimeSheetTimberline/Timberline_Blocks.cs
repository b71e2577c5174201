using System;
using Selnoto.Classes;

namespace BRIVOTO.Shared.TimeSheetTimberline
{
    /// <summary>
    /// Paid work and leave share one shape; the type alone tells the two kinds of time apart.
    /// </summary>
    public class PaidWorkBlock : IBlock
    {
        public IJob Job { get; set; }
        public string Extra { get; set; }
        public string TaskID { get; set; }
        public TimeSpan Duration { get; set; }
        public string PayrollID { get; set; }
        public TimeSheet TimeSheet { get; set; }
    }

    public class LeaveBlock : IBlock
    {
        public IJob Job { get; set; }
        public string Extra { get; set; }
        public string TaskID { get; set; }
        public TimeSpan Duration { get; set; }
        public string PayrollID { get; set; }
        public TimeSheet TimeSheet { get; set; }
    }
}
