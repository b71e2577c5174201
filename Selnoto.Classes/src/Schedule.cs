/*
 * Holds a recurring schedule record and works out when it next fires. Every value lives in the
 * entity's value store through GetValue and SetValue, and each setter raises OnPropertyChanged
 * with the old and new value. GetNextDate is the entry point: it starts from DueDate or the last
 * trigger, depending on Rollover. It then adds Frequency units of Period through ApplyPeriod until
 * the date passes the last trigger, and finally passes the result through ApplyOffsets, which
 * walks Offsets in list order. The constructor seeds the defaults: every 1 month, due tomorrow,
 * with an empty offset list.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTracking("Task Scheduler")]
    public class Schedule : Entity, IPersistent, IRemotable, IOneToMany<Employee>, ILicense<ScheduleEngineLicense>
    {
        /// <summary>
        /// The <see cref="Type"/> of the <see cref="Document"/> that's being tracked. May be null, should be ignored if <see cref="DocumentID"/> is null.
        /// </summary>
        [NullEditor]
        public string DocumentClass { get => GetValue<string>(nameof(DocumentClass)); 
            // Every setter here follows the same pattern. It returns early when the value is
            // unchanged, so no change event fires. Otherwise it reads the old value, stores the
            // new one with SetValue, and passes both to OnPropertyChanged. The old value must be
            // read before SetValue, or it would already equal the new one.
            set {
                // Ordinal comparison is case-sensitive, so a change in letter case alone counts as
                // a change.
                if (string.Equals(DocumentClass, value, StringComparison.Ordinal)) return;
                var Previous = DocumentClass; 
                SetValue(nameof(DocumentClass), value); 
                OnPropertyChanged(nameof(DocumentClass), Previous, DocumentClass); 
            }
        }

        /// <summary>
        /// Resolves DocumentClass to a Type with CoreUtils.GetEntityOrNull. Any exception from the
        /// lookup is swallowed, so callers only ever get a Type or null.
        /// </summary>
        public Type? DocumentType()
        {
            try
            {
                return CoreUtils.GetEntityOrNull(DocumentClass);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The <see cref="Document.ID"/> of the <see cref="Document"/> being tracked. May be null if the tracker isn't attached to a <see cref="Document"/>.
        /// </summary>
        [NullEditor]
        public Guid DocumentID { get => GetValue<Guid>(nameof(DocumentID)); 
            set { 
                if (DocumentID == value) return; 
                var Previous = DocumentID; 
                SetValue(nameof(DocumentID), value); 
                OnPropertyChanged(nameof(DocumentID), Previous, DocumentID); 
            } 
        }

        /// <summary>
        /// A unique title for this task
        /// </summary>
        [TextBoxEditor, EditorSequence(0)]
        public string Title { get => GetValue<string>(nameof(Title)); 
            set { 
                if (string.Equals(Title, value, StringComparison.Ordinal)) return; 
                var Previous = Title; 
                SetValue(nameof(Title), value); 
                OnPropertyChanged(nameof(Title), Previous, Title); 
            } 
        }

        /// <summary>
        /// A description of what this schedule is for
        /// </summary>
        [MemoEditor, EditorSequence(1)]
        public string Description { get => GetValue<string>(nameof(Description)); 
            set { 
                if (string.Equals(Description, value, StringComparison.Ordinal)) return; 
                var Previous = Description; 
                SetValue(nameof(Description), value); 
                OnPropertyChanged(nameof(Description), Previous, Description); 
            } 
        }

        /// <summary>
        /// How often to run the schedule
        /// </summary>
        [IntegerEditor, EditorSequence(2)]
        [Caption("Schedule Frequency")]
        /// @Title:Schedule Frequency
        public int Frequency { get => GetValue<int>(nameof(Frequency)); 
            // Gives the number of Period units per step in ApplyPeriod; for example, 3 with Month
            // means every third month. GetNextDate's loop only advances past last when this is
            // positive.
            set { 
                if (Frequency == value) return; 
                var Previous = Frequency; 
                SetValue(nameof(Frequency), value); 
                OnPropertyChanged(nameof(Frequency), Previous, Frequency); 
            } 
        }

        /// <summary>
        /// How often schedule recurs
        /// </summary>
        [EnumLookupEditor(typeof(SchedulePeriod))]
        [EditorSequence(3)]
        [Caption("Schedule Type")]
        /// @Title:Schedule Type
        public SchedulePeriod Period { get => GetValue<SchedulePeriod>(nameof(Period)); 
            // Sets the unit for each ApplyPeriod step. Offsets entries carry their own unit and do
            // not read this one.
            set { 
                if (Period == value) return; 
                var Previous = Period; 
                SetValue(nameof(Period), value); 
                OnPropertyChanged(nameof(Period), Previous, Period); 
            } 
        }

        /// <summary>
        /// Date to being the schedule
        /// </summary>
        [DateTimeEditor, EditorSequence(4)]
        [Caption("Schedule Due")]
        /// @Title:Schedule Due
        public DateTime DueDate { get => GetValue<DateTime>(nameof(DueDate)); 
            // Returned as is by GetNextDate when there is no last trigger, and used as the
            // stepping origin when Rollover is FromDueDate.
            set { 
                if (DateTime.Equals(DueDate, value)) return; 
                var Previous = DueDate; 
                SetValue(nameof(DueDate), value); 
                OnPropertyChanged(nameof(DueDate), Previous, DueDate); 
            } 
        }

        /// <summary>
        /// How long before the task is due to warn the user about it.
        /// </summary>
        [IntegerEditor, EditorSequence(5)]
        [Caption("Trigger Frequency")]
        public int Threshold { get => GetValue<int>(nameof(Threshold)); 
            set { 
                if (Threshold == value) return; 
                var Previous = Threshold; 
                SetValue(nameof(Threshold), value); 
                OnPropertyChanged(nameof(Threshold), Previous, Threshold); 
            } 
        }

        /// <summary>
        /// How the trigger date is calculated
        /// </summary>
        [EnumLookupEditor(typeof(ScheduleTrigger))]
        [Caption("Trigger Type")]
        [EditorSequence(6)]
        public ScheduleTrigger Trigger { get => GetValue<ScheduleTrigger>(nameof(Trigger)); 
            set { 
                if (Trigger == value) return; 
                var Previous = Trigger; 
                SetValue(nameof(Trigger), value); 
                OnPropertyChanged(nameof(Trigger), Previous, Trigger); 
            } 
        }

        [IntegerEditor, EditorSequence(7)]
        [Caption("Trigger Level")]
        /// @Title:Trigger Level
        public int DueThreshold
        {
            get => GetValue<int>(nameof(DueThreshold));
            set
            {
                if (DueThreshold == value) return;
                var Previous = DueThreshold;
                SetValue(nameof(DueThreshold), value);
                OnPropertyChanged(nameof(DueThreshold), Previous, DueThreshold);
            }
        }

        /// <summary>
        /// The type of schedule
        /// </summary>
        [EnumLookupEditor(typeof(ScheduleType))]
        [EditorSequence(8)]
        [Caption("Scheduled Action")]
        /// @Title:Scheduled Action
        public ScheduleType ScheduleType { get => GetValue<ScheduleType>(nameof(ScheduleType)); 
            set { 
                if (ScheduleType == value) return; 
                var Previous = ScheduleType; 
                SetValue(nameof(ScheduleType), value); 
                OnPropertyChanged(nameof(ScheduleType), Previous, ScheduleType); 
            } 
        }

        /// <summary>
        /// What Kanban type is to be attached to the task
        /// </summary>
        [EditorSequence(9)]
        [Caption("Task Type")]
        /// @Title:Task Type
        public KanbanTypeLink KanbanType { get => GetValue<KanbanTypeLink>(nameof(KanbanType)); 
            set { 
                if (Object.Equals(KanbanType, value)) return; 
                var Previous = KanbanType; 
                SetValue(nameof(KanbanType), value); 
                OnPropertyChanged(nameof(KanbanType), Previous, KanbanType); 
            } 
        }

        /// <summary>
        /// How long in advance to start Kanban and send notifications
        /// </summary>
        [IntegerEditor, EditorSequence(10)]
        [Caption("Lead Time")]
        /// @Title:Lead Time
        public int LeadTime { get => GetValue<int>(nameof(LeadTime)); 
            set { 
                if (LeadTime == value) return; 
                var Previous = LeadTime; 
                SetValue(nameof(LeadTime), value); 
                OnPropertyChanged(nameof(LeadTime), Previous, LeadTime); 
            } 
        }

        /// <summary>
        /// A Collection of Offsets allowing a schedule to be specific with times and days.
        /// </summary>
        public ScheduleOffsetList Offsets
        {
            // Read in list order by ApplyOffsets. A Week entry followed by a Day, Hour or Minute
            // entry uses that entry as its weekday instead of adding it.
            get => GetValue<ScheduleOffsetList>(nameof(Offsets));
            set
            {
                if (Object.Equals(Offsets, value)) return;
                var Previous = Offsets;
                SetValue(nameof(Offsets), value);
                OnPropertyChanged(nameof(Offsets), Previous, Offsets);
            }
        }

        /// <summary>
        /// The employee to be notified about this scheduled task.
        /// </summary>
        [Caption("Assigned To")]
        [EditorSequence(11)]
        /// @Title:Assigned To
        public EmployeeLink Employee { get => GetValue<EmployeeLink>(nameof(Employee)); 
            set { 
                if (Object.Equals(Employee, value)) return;

                // EmployeeLink reads Employee, so both previous values are captured before
                // SetValue and are the same link. Events are then raised for the obsolete
                // EmployeeLink name and for Employee, so listeners bound to either name see the
                // change.
                var PreviousEmployee = Employee;
                var PreviousEmployeeLink = EmployeeLink;
                SetValue(nameof(Employee), value);
                OnPropertyChanged(nameof(EmployeeLink), PreviousEmployeeLink, EmployeeLink);
                OnPropertyChanged(nameof(Employee), PreviousEmployee, Employee);
            } 
        }
        /// <summary>
        /// Obsolete alias whose getter reads Employee; change events under this name come from
        /// Employee's setter.
        /// </summary>
        [Obsolete("Replaced with Employee"), ObsoleteProperty(nameof(Employee))]
        public EmployeeLink EmployeeLink
        {
            get => Employee;
            set
            {
                if (Object.Equals(EmployeeLink, value)) return;
                var Previous = EmployeeLink;
                OnPropertyChanged(nameof(EmployeeLink), Previous, EmployeeLink);
            }
        }

        /// <summary>
        /// The employee who should be notified if the Task is overdue.
        /// </summary>
        [Caption("Managed By")]
        [EditorSequence(12)]
        public EmployeeLink Manager
        {
            get => GetValue<EmployeeLink>(nameof(Manager));
            set
            {
                if (Object.Equals(Manager, value)) return;

                // Uses the same dual notification as Employee: ManagerLink reads Manager, so its
                // previous value is captured before the store changes.
                var PreviousManager = Manager;
                var PreviousManagerLink = ManagerLink;
                base.SetValue(nameof(Manager), value);
                OnPropertyChanged(nameof(ManagerLink), PreviousManagerLink, ManagerLink);
                OnPropertyChanged(nameof(Manager), PreviousManager, Manager);
            }
        }

        [Obsolete("Replaced by Manager"), ObsoleteProperty(nameof(Manager))]
        public EmployeeLink ManagerLink
        {
            get => Manager;
            set
            {
                if (Object.Equals(ManagerLink, value)) return;
                var Previous = ManagerLink;
                OnPropertyChanged(nameof(ManagerLink), Previous, ManagerLink);
            }
        }

        /// <summary>
        /// Which document template to be mailed to the defined employee.
        /// </summary>
        [Caption("Report Type")]
        [EditorSequence(13)]
        public DocumentLink Report { get => GetValue<DocumentLink>(nameof(Report)); 
            set { 
                if (Object.Equals(Report, value)) return; 
                var Previous = Report; 
                SetValue(nameof(Report), value); 
                OnPropertyChanged(nameof(Report), Previous, Report); 
            } 
        }

        /// <summary>
        /// When to start this task if the scheduled time is missed (looking at you <see cref="ScheduleEngine"/>)
        /// </summary>
        [EnumLookupEditor(typeof(ScheduleRollover))]
        [EditorSequence(14)]
        public ScheduleRollover Rollover
        {
            // Only FromDueDate changes GetNextDate's starting point; any other value steps from
            // the last trigger.
            get => GetValue<ScheduleRollover>(nameof(Rollover));
            set
            {
                if (Rollover == value) return;
                var Previous = Rollover;
                SetValue(nameof(Rollover), value);
                OnPropertyChanged(nameof(Rollover), Previous, Rollover);
            }
        }

        /// <summary>
        /// When the last notification was sent for this item
        /// </summary>
        [TimestampEditor(Editable = Editable.ReadOnly)]
        public DateTime Completed
        {
            // GetNextDate does not read this; it takes the last trigger as its parameter.
            get => GetValue<DateTime>(nameof(Completed));
            set
            {
                if (DateTime.Equals(Completed, value)) return;
                var Previous = Completed;
                SetValue(nameof(Completed), value);
                OnPropertyChanged(nameof(Completed), Previous, Completed);
            }
        }

        [NullEditor]
        public bool Active
        {
            get => GetValue<bool>(nameof(Active));
            set
            {
                if (Active == value) return;
                var Previous = Active;
                SetValue(nameof(Active), value);
                OnPropertyChanged(nameof(Active), Previous, Active);
            }
        }

        [CheckBoxEditor, EditorSequence(15)]
        [Comment("Include this schedule in the 'NextSchedule' aggregate and the Planned Maintenance screen.")]
        public bool IncludeInAggregate
        {
            get => GetValue<bool>(nameof(IncludeInAggregate));
            set
            {
                if (IncludeInAggregate == value) return;
                var Previous = IncludeInAggregate;
                SetValue(nameof(IncludeInAggregate), value);
                OnPropertyChanged(nameof(IncludeInAggregate), Previous, IncludeInAggregate);
            }
        }
        

        /// <summary>
        /// Moves date forward by one step of Frequency units of Period. A Week step is 7*Frequency
        /// days, so Week with Frequency 2 adds 14 days. A Period outside the handled cases returns
        /// date unchanged. AddMonths and AddYears clamp to the last valid day, so the 31st plus one
        /// month can become the 30th, and later steps continue from there.
        /// </summary>
        private DateTime ApplyPeriod(DateTime date)
        {
            DateTime result = date;
            switch (Period)
            {
                case SchedulePeriod.Year:
                    return date.AddYears(Frequency);
                case SchedulePeriod.Month:
                    return date.AddMonths(Frequency);
                case SchedulePeriod.Week:
                    return date.AddDays(7*Frequency);
                case SchedulePeriod.Day:
                    return date.AddDays(Frequency);
                case SchedulePeriod.Hour:
                    return date.AddHours(Frequency);
                case SchedulePeriod.Minute:
                    return date.AddMinutes(Frequency);
            }
            return result;
        }

        /// <summary>
        /// Applies Offsets[index] to date and recurses on the rest, so each entry works on the
        /// result of the one before. Recursion stops once index reaches Offsets.Count. Year, Month,
        /// Day, Hour and Minute entries add Offset units, and negative values move back. factor is
        /// normally 1; a Week entry sets it to 2 when it takes the following entry as its weekday.
        /// </summary>
        private DateTime ApplyOffsets(DateTime date, int index)
        {
            if (index >= Offsets.Count) return date;
            var offset = Offsets[index];
            DateTime result = date;
            int factor = 1;
            switch (offset.Period)
            {
                case SchedulePeriod.Year:
                    result = date.AddYears(offset.Offset);
                    break;
                case SchedulePeriod.Month:
                    result = date.AddMonths(offset.Offset);
                    break;
                // Picks the Nth given weekday of date's month. Example: the month's 1st is a
                // Wednesday (3) and the next entry is Day 1. The Sunday before the 1st plus 1 day
                // is the Monday before it. Because 3 > 1, 7 days are added, giving the first
                // Monday of the month, and Offset 2 then adds 14 days, giving the third Monday.
                case SchedulePeriod.Week:
                    // Going back date.Day-1 days from date.Date gives the 1st of date's month at
                    // midnight. The time of day and the day within the month are discarded.
                    var startDay = date.Date.AddDays(1-date.Day);
                    int startDayOfWeek = (int)startDay.DayOfWeek;
                    int reference = 0;
                    // Only a following Day, Hour or Minute entry counts as the weekday (0 =
                    // Sunday, as in DayOfWeek). Hour and Minute values become whole days by
                    // integer division, so Hour 30 gives 1 and the part below a day is dropped.
                    // With no such entry, reference stays 0, which selects Sundays.
                    if (index < Offsets.Count - 1)
                    {
                        factor ++;
                        if (Offsets[index + 1].Period == SchedulePeriod.Day)
                        {
                            reference = Offsets[index + 1].Offset;
                        }
                        else if (Offsets[index + 1].Period == SchedulePeriod.Hour)
                        {
                            reference = Offsets[index + 1].Offset / 24;
                        }
                        else if (Offsets[index + 1].Period == SchedulePeriod.Minute)
                        {
                            reference = Offsets[index + 1].Offset / (24 * 60);
                        }
                        else factor--;
                    }
                    // Steps back to the Sunday on or before the 1st, then forward reference days
                    // to the wanted weekday.
                    result = startDay
                        .AddDays(0-startDayOfWeek)
                        .AddDays(reference);
                    // When the 1st falls later in the week than the wanted weekday, the result
                    // lies in the previous month, so a week is added. When they are equal, the 1st
                    // itself is kept.
                    if (startDayOfWeek > reference)
                    {
                        result = result.AddDays(7);
                    }
                    // Adds whole weeks after the first occurrence: Offset 0 keeps it and Offset 2
                    // gives the third.
                    result = result.AddDays(Offsets[index].Offset * 7);
                    break;
                case SchedulePeriod.Day:
                    result = date.AddDays(offset.Offset);
                    break;
                case SchedulePeriod.Hour:
                    result = date.AddHours(offset.Offset);
                    break;
                case SchedulePeriod.Minute:
                    result = date.AddMinutes(offset.Offset);
                    break;
            }
            // Moves past one entry, or two when a Week entry used its successor as the weekday.
            return ApplyOffsets(result, index + factor);
        }


        /// <param name="last">The last date that this schedule was triggered</param>
        public DateTime GetNextDate(DateTime last)
        {
            // With no previous trigger, the schedule fires at DueDate itself, with no stepping and
            // no offsets.
            if (CoreUtils.IsEmpty(last))
            {
                return DueDate;
            }

            // With FromDueDate rollover the steps stay on the DueDate grid. Otherwise they count from
            // the last trigger.
            DateTime result = Rollover == ScheduleRollover.FromDueDate ? DueDate : last;

            // The do-while takes at least one step, so result ends strictly after last. Example:
            // Period Week, Frequency 2, and last five weeks after DueDate. FromDueDate steps to
            // DueDate plus 2, 4 and then 6 weeks, while the other rollover gives last plus 2
            // weeks. The loop only ends when each ApplyPeriod call moves the date forward.
            do
            {
                result = ApplyPeriod(result);
            } 
            while (result <= last);

            // Guards ApplyOffsets, which reads Offsets.Count without a null check. Offsets apply
            // after the loop, so a negative offset can move the result back to or before last.
            if (Offsets?.Any() ?? false)
            {
                result = ApplyOffsets(result, 0);
            }
            
            return result;
        }

        /// <summary>
        /// Seeds the defaults through the setters: included in aggregates, an empty offset list so
        /// ApplyOffsets has a list, a Task type, due at midnight tomorrow by local date, and every
        /// 1 month.
        /// </summary>
        public Schedule() : base()
        {
            IncludeInAggregate = true;
            Offsets = new ScheduleOffsetList();
            ScheduleType = ScheduleType.Task;
            DueDate = DateTime.Today.AddDays(1);
            Period = SchedulePeriod.Month;
            Frequency = 1;
        }
    }
}
