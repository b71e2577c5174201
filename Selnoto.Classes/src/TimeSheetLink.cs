/*
 * Link to a time sheet that carries its ID, job and duration. It also keeps an obsolete JobLink
 * alias that forwards to Job.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class TimeSheetLink : EntityLink<TimeSheet>
    {
        private Guid id;
        private JobLink job;
        private TimeSpan duration;

        [NullEditor]
        public override Guid ID
        {
            get => GetValue(ref id);
            set => SetValue(ref id, value);
        }

        [NullEditor]
        public JobLink? Job
        {
            get => GetValue(ref job);
            set => SetValue(ref job, value, nameof(JobLink));
        }

        [NullEditor]
        [Obsolete("Replaced with Job")]
        [ObsoleteProperty(nameof(TimeSheetLink.Job))]
        public JobLink? JobLink
        {
            // Reads and writes pass straight through Job, so both names always hold the same
            // value.
            get => Job;
            set => Job = value;
        }

        [TimeOfDayEditor(Editable = Editable.Hidden)]
        public TimeSpan Duration
        {
            get => GetValue(ref duration);
            set => SetValue(ref duration, value);
        }
    }
}
