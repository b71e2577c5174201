/*
 * Links a job stage to a calendar of working hours per weekday, and works out dates, hours and
 * crew size from that calendar. The link keeps read-only copies of the calendar's name and its
 * seven day values. Every calculation asks the private per-day lookup for hours, and a day counts
 * as a working day only when its hours are above zero. When the link's ID is empty, the lookup
 * ignores the stored values and uses 8 hours Monday to Friday and 0 at weekends. A new calendar
 * record sets only Monday to Friday to 8 hours.
 */
using System;
using Selnoto.Classes;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class JobStageCalendarLink : EntityLink<JobStageCalendar>
    {
        /// <summary>
        /// An empty ID makes every calculation below use the built-in Monday-to-Friday week,
        /// whatever the day fields hold.
        /// </summary>
        [LookupEditor(typeof(JobStageCalendar))]
        public override Guid ID
        {
            get => GetValue<Guid>("ID");
            set => SetValue("ID", value);
        }

        [TextBoxEditor(Editable = Editable.ReadOnly)]
        public string Name { get => GetValue<string>(nameof(Name)); set => SetValue(nameof(Name), value); }

        /// <summary>
        /// Each day field is that weekday's hours; any value above zero makes the day a working
        /// day.
        /// </summary>
        [DoubleEditor(Editable = Editable.ReadOnly)]
        public double Monday { get => GetValue<double>(nameof(Monday)); set => SetValue(nameof(Monday), value); }
        [DoubleEditor(Editable = Editable.ReadOnly)]
        public double Tuesday { get => GetValue<double>(nameof(Tuesday)); set => SetValue(nameof(Tuesday), value); }
        [DoubleEditor(Editable = Editable.ReadOnly)]
        public double Wednesday { get => GetValue<double>(nameof(Wednesday)); set => SetValue(nameof(Wednesday), value); }
        [DoubleEditor(Editable = Editable.ReadOnly)]
        public double Thursday { get => GetValue<double>(nameof(Thursday)); set => SetValue(nameof(Thursday), value); }
        [DoubleEditor(Editable = Editable.ReadOnly)]
        public double Friday { get => GetValue<double>(nameof(Friday)); set => SetValue(nameof(Friday), value); }
        [DoubleEditor(Editable = Editable.ReadOnly)]
        public double Saturday { get => GetValue<double>(nameof(Saturday)); set => SetValue(nameof(Saturday), value); }
        [DoubleEditor(Editable = Editable.ReadOnly)]
        public double Sunday { get => GetValue<double>(nameof(Sunday)); set => SetValue(nameof(Sunday), value); }

        /// <summary>
        /// Each branch checks the ID separately, so an unlinked calendar returns the defaults even
        /// if the day fields are filled.
        /// </summary>
        private double WorkHours(DateTime date)
        {
            if (date.DayOfWeek.Equals(DayOfWeek.Sunday))
                return ID.Equals(Guid.Empty) ? 0 : Sunday;
            if (date.DayOfWeek.Equals(DayOfWeek.Monday))
                return ID.Equals(Guid.Empty) ? 8 : Monday;
            if (date.DayOfWeek.Equals(DayOfWeek.Tuesday))
                return ID.Equals(Guid.Empty) ? 8 : Tuesday;
            if (date.DayOfWeek.Equals(DayOfWeek.Wednesday))
                return ID.Equals(Guid.Empty) ? 8 : Wednesday;
            if (date.DayOfWeek.Equals(DayOfWeek.Thursday))
                return ID.Equals(Guid.Empty) ? 8 : Thursday;
            if (date.DayOfWeek.Equals(DayOfWeek.Friday))
                return ID.Equals(Guid.Empty) ? 8 : Friday;
            if (date.DayOfWeek.Equals(DayOfWeek.Saturday))
                return ID.Equals(Guid.Empty) ? 0 : Saturday;

            return 0;
        }

        /// <summary>
        /// Counts days with hours from start to finish, both ends included, and returns 0 when
        /// finish is before start. With the default week, Monday to the following Sunday gives 5.
        /// The loop compares full DateTime values, so a finish time earlier in the day than the
        /// start time leaves the finish day out.
        /// </summary>
        public int CalculateWorkDays(DateTime start, DateTime finish)
        {
            var workDays = 0;
            for (var date = start; date <= finish; date = date.AddDays(1))
            {
                if (WorkHours(date) > 0)
                    workDays++;
            }

            return workDays;
        }

        public DateTime CalculateEndDate(DateTime start, int days)
        {
            // Starting one day early lets the first step land on start itself, so start counts
            // when it has hours. With the default week, start Friday and days 3: Friday leaves 2,
            // Saturday and Sunday are skipped, Monday leaves 1, and Tuesday ends it. A positive
            // days value needs at least one weekday with hours, because the loop stops only after
            // it finds that many. Zero or negative days returns the day before start.
            var endDate = start.AddDays(-1);
            var remainingDays = days;

            while (remainingDays > 0)
            {
                endDate = endDate.AddDays(1);

                if (WorkHours(endDate) > 0)
                    remainingDays--;
            }

            return endDate;
        }

        /// <summary>
        /// Adds each day's hours times ratio over start..end inclusive. With the default week,
        /// Monday to Wednesday at ratio 0.5 gives 3 × 8 × 0.5 = 12.
        /// </summary>
        public double CalculateHours(DateTime start, DateTime end, double ratio)
        {
            var hours = 0.0;

            for (var date = start; date <= end; date = date.AddDays(1))
                hours += WorkHours(date) * ratio;

            return hours;
        }

        /// <summary>
        /// Workers needed to put in the given hours over start..end inclusive: the hours divided by
        /// one worker's hours over that span, or 0 when the span has no working hours.
        /// </summary>
        public double CalculateWorkers(DateTime start, DateTime end, double hours)
        {
            // A ratio of 1.0 gives one worker's plain hours. With the default week, 48 hours over
            // Monday to Friday is 48 / 40 = 1.2 workers.
            var available = CalculateHours(start, end, 1.0);
            return available > 0 ? hours / available : 0;
        }
    }

    /// <summary>
    /// Stored calendar: a name plus hours for each weekday, which the link above shows read-only
    /// under the same names.
    /// </summary>
    [UserTracking(typeof(JobStage))]
    public class JobStageCalendar : Entity, IRemotable, IPersistent, ILicense<ProjectManagementLicense>
    {
        public string Name { get => GetValue<string>(nameof(Name)); set => SetValue(nameof(Name), value); }

        public double Monday { get => GetValue<double>(nameof(Monday)); set => SetValue(nameof(Monday), value); }
        public double Tuesday { get => GetValue<double>(nameof(Tuesday)); set => SetValue(nameof(Tuesday), value); }
        public double Wednesday { get => GetValue<double>(nameof(Wednesday)); set => SetValue(nameof(Wednesday), value); }
        public double Thursday { get => GetValue<double>(nameof(Thursday)); set => SetValue(nameof(Thursday), value); }
        public double Friday { get => GetValue<double>(nameof(Friday)); set => SetValue(nameof(Friday), value); }
        public double Saturday { get => GetValue<double>(nameof(Saturday)); set => SetValue(nameof(Saturday), value); }
        public double Sunday { get => GetValue<double>(nameof(Sunday)); set => SetValue(nameof(Sunday), value); }

        /// <summary>
        /// Saturday and Sunday are not set here, so they keep whatever GetValue returns for an
        /// unset double.
        /// </summary>
        public JobStageCalendar()
            : base()
        {
            Friday = 8;
            Thursday = 8;
            Wednesday = 8;
            Tuesday = 8;
            Monday = 8;
        }
    }
}
