/*
 * Records one booking of a piece of equipment on a date, optionally tied to a job, job scope and
 * invoice, with booked and actual time blocks and a processing group for charge and timestamp.
 * Every setter returns early on an equal value, so notifications fire only on real changes;
 * otherwise it reads the old value, stores through SetValue and reports old and new values. Number
 * is filled through the INumericAutoIncrement members, and the Effective* methods merge actual and
 * booked times into one start and finish. A link type carries a subset of fields, and a lookup
 * class sets picker columns and ordering.
 */
using System;
using System.Linq.Expressions;
using ObmeLor.Core;
using ObmeLor.Integration;

namespace Selnoto.Classes
{
    [UserTracking("Assignments")]
    [Caption("EquipmentAssignments")]
    [EntitySecurity(CanView = typeof(CanView<Equipment>), CanEdit = typeof(CanEdit<Equipment>),
        CanDelete = typeof(CanEdit<Equipment>))]
    public class EquipmentAssignment : Entity, IRemotable, IPersistent, IOneToMany<Equipment>, IOneToMany<Job>,
        ILicense<SchedulingControlLicense>, INumericAutoIncrement<EquipmentAssignment>,
        IOneToMany<Invoice>, IJobScopedItem
    {
        /// <summary>
        /// Sequence number named by AutoIncrementField; its editor attribute marks it hidden from
        /// editing.
        /// </summary>
        private int _number;
        [IntegerEditor(Editable = Editable.Hidden)]
        [EditorSequence(1)]
        public int Number
        {
            get => GetValue<int>(nameof(Number), ref _number);
            set
            {
                if (_number == value)
                    return;

                var oldValue = Number;
                SetValue<int>(nameof(Number), ref _number, value);
                OnPropertyChanged("Number", oldValue, Number);
            }
        }

        private DateTime _date;
        [DateEditor]
        [EditorSequence(2)]
        public DateTime Date
        {
            get => GetValue<DateTime>(nameof(Date), ref _date);
            set
            {
                // Date is the base that EffectiveStart and EffectiveFinish add their time offsets
                // to, so any time-of-day stored here shifts both results.
                if (_date.Equals(value))
                    return;

                var oldValue = Date;
                SetValue<DateTime>(nameof(Date), ref _date, value);
                OnPropertyChanged("Date", oldValue, Date);
            }
        }

        /// <summary>
        /// Equipment booked by this record. Its relationship is declared with DeleteAction.Deny,
        /// while Invoice below uses DeleteAction.SetNull.
        /// </summary>
        private EquipmentLink _equipment;
        /// <summary>
        /// Equipment available during this timerange.
        /// </summary>
        [EditorSequence(3)]
        [EntityRelationship(DeleteAction.Deny)]
        public EquipmentLink Equipment
        {
            get => GetValue<EquipmentLink>(nameof(Equipment), ref _equipment);
            set
            {
                if (Equals(_equipment, value))
                    return;

                var oldValue = Equipment;
                SetValue<EquipmentLink>(nameof(Equipment), ref _equipment, value);
                OnPropertyChanged("Equipment", oldValue, Equipment);
            }
        }


        private string _description;

        [MemoEditor]
        [EditorSequence(6)]
        public string Description
        {
            get => GetValue<string>(nameof(Description), ref _description);
            set
            {
                // Ordinal comparison makes the check case-sensitive: changing "pump" to "Pump"
                // counts as a change and raises a notification.
                if (string.Equals(_description, value, StringComparison.Ordinal))
                    return;

                var oldValue = Description;
                SetValue<string>(nameof(Description), ref _description, value);
                OnPropertyChanged("Description", oldValue, Description);
            }
        }

        private JobLink _job;

        [EditorSequence(9)]
        public JobLink Job
        {
            get => GetValue<JobLink>(nameof(Job), ref _job);
            set
            {
                if (Equals(_job, value))
                    return;

                var oldValue = Job;
                SetValue<JobLink>(nameof(Job), ref _job, value);
                OnPropertyChanged("Job", oldValue, Job);
            }
        }

        private JobLink _jobLink;
        /// <summary>
        /// Kept next to Job and marked obsolete with Job named as its replacement, so new code
        /// should read and write Job instead.
        /// </summary>
        [Obsolete("Replaced with Job"), NullEditor]
        [ObsoleteProperty("Job")]
        public JobLink JobLink
        {
            get => GetValue<JobLink>(nameof(JobLink), ref _jobLink);
            set
            {
                if (Equals(_jobLink, value))
                    return;

                var oldValue = JobLink;
                SetValue<JobLink>(nameof(JobLink), ref _jobLink, value);
                OnPropertyChanged("JobLink", oldValue, JobLink);
            }
        }

        /// <summary>
        /// Job scope for this booking; the static constructor below links scope properties for this
        /// type.
        /// </summary>
        private JobScopeLink _jobScope;
        [EditorSequence(10)]
        public JobScopeLink JobScope
        {
            get => GetValue<JobScopeLink>(nameof(JobScope), ref _jobScope);
            set
            {
                if (Equals(_jobScope, value))
                    return;

                var oldValue = JobScope;
                SetValue<JobScopeLink>(nameof(JobScope), ref _jobScope, value);
                OnPropertyChanged("JobScope", oldValue, JobScope);
            }
        }

        /// <summary>
        /// Planned time block. EffectiveStartTime and EffectiveFinishTime fall back to its Start
        /// and Duration when the matching Actual value is zero.
        /// </summary>
        private TimeBlock _booked;
        [EditorSequence(11)]
        [CoreTimeEditor]
        public TimeBlock Booked
        {
            get => GetValue<TimeBlock>(nameof(Booked), ref _booked);
            set
            {
                if (Equals(_booked, value))
                    return;

                var oldValue = Booked;
                SetValue<TimeBlock>(nameof(Booked), ref _booked, value);
                OnPropertyChanged("Booked", oldValue, Booked);
            }
        }

        /// <summary>
        /// Recorded time block. A zero Start or Finish counts as not recorded, so an actual value
        /// of exactly midnight is treated the same as unset.
        /// </summary>
        private TimeBlock _actual;
        [EditorSequence(12)]
        [CoreTimeEditor]
        public TimeBlock Actual
        {
            get => GetValue<TimeBlock>(nameof(Actual), ref _actual);
            set
            {
                if (Equals(_actual, value))
                    return;

                var oldValue = Actual;
                SetValue<TimeBlock>(nameof(Actual), ref _actual, value);
                OnPropertyChanged("Actual", oldValue, Actual);
            }
        }

        private DateTime _completed;
        [TimestampEditor]
        [RequiredColumn]
        [EditorSequence(13)]
        public DateTime Completed
        {
            get => GetValue<DateTime>(nameof(Completed), ref _completed);
            set
            {
                if (_completed.Equals(value))
                    return;

                var oldValue = Completed;
                SetValue<DateTime>(nameof(Completed), ref _completed, value);
                OnPropertyChanged("Completed", oldValue, Completed);
            }
        }

        /// <summary>
        /// Charge and Processed share the "Processing" editor group, ordered 1 and 2 within it.
        /// </summary>
        private ActualCharge _charge;
        [EditorSequence("Processing", 1)]
        public ActualCharge Charge
        {
            get => GetValue<ActualCharge>(nameof(Charge), ref _charge);
            set
            {
                if (Equals(_charge, value))
                    return;

                var oldValue = Charge;
                SetValue<ActualCharge>(nameof(Charge), ref _charge, value);
                OnPropertyChanged("Charge", oldValue, Charge);
            }
        }

        private DateTime _processed;
        [TimestampEditor]
        [EditorSequence("Processing", 2)]
        public DateTime Processed
        {
            get => GetValue<DateTime>(nameof(Processed), ref _processed);
            set
            {
                if (_processed.Equals(value))
                    return;

                var oldValue = Processed;
                SetValue<DateTime>(nameof(Processed), ref _processed, value);
                OnPropertyChanged("Processed", oldValue, Processed);
            }
        }

        private InvoiceLink _invoice;
        [NullEditor]
        [EntityRelationship(DeleteAction.SetNull)]
        public InvoiceLink Invoice
        {
            get => GetValue<InvoiceLink>(nameof(Invoice), ref _invoice);
            set
            {
                if (Equals(_invoice, value))
                    return;

                var oldValue = Invoice;
                SetValue<InvoiceLink>(nameof(Invoice), ref _invoice, value);
                OnPropertyChanged("Invoice", oldValue, Invoice);
            }
        }

        /// <summary>
        /// Names Number as the field the auto-increment interface fills.
        /// </summary>
        public Expression<Func<EquipmentAssignment, int>> AutoIncrementField()
        {
            return x => x.Number;
        }

        /// <summary>
        /// Returns null rather than a filter; AutoIncrementDefault supplies 1, and both are
        /// consumed together with AutoIncrementField.
        /// </summary>
        public Filter<EquipmentAssignment> AutoIncrementFilter()
        {
            return null;
        }

        public int AutoIncrementDefault() => 1;

        /// <summary>
        /// Treats a zero-tick actual as unset. EffectiveTime(0, 08:00) gives 08:00, and
        /// EffectiveTime(09:15, 08:00) gives 09:15. A negative actual is non-zero and is returned
        /// as it is.
        /// </summary>
        public static TimeSpan EffectiveTime(TimeSpan actual, TimeSpan booked)
        {
            if (actual.Ticks == 0)
                return booked;
            return actual;
        }

        public TimeSpan EffectiveStartTime() => EffectiveTime(Actual.Start, Booked.Start);

        /// <summary>
        /// Adds the effective start offset to Date. A Date at midnight plus 08:00 gives 08:00 that
        /// day, and an offset of 24 hours or more rolls into the next day.
        /// </summary>
        public DateTime EffectiveStart() => Date.Add(EffectiveStartTime());

        /// <summary>
        /// Uses Actual.Finish if set; otherwise it adds Booked.Duration to the effective start, not
        /// to Booked.Start. Take Booked 08:00 for 2h with Actual.Start 09:00 and Actual.Finish 0:
        /// the finish is 11:00. With Actual.Start also 0, the finish is 10:00.
        /// </summary>
        public TimeSpan EffectiveFinishTime() =>
            EffectiveTime(Actual.Finish, EffectiveTime(Actual.Start, Booked.Start).Add(Booked.Duration));

        public DateTime EffectiveFinish() => Date.Add(EffectiveFinishTime());

        /// <summary>
        /// Runs once before the type is first used. The call is fully qualified because inside this
        /// class the simple name JobScope refers to the JobScope property, not the type.
        /// </summary>
        static EquipmentAssignment()
        {
            Selnoto.Classes.JobScope.LinkScopeProperties<EquipmentAssignment>();
        }
    }

    /// <summary>
    /// Reference to an EquipmentAssignment by ID that also carries Number, Date, Booked and Job.
    /// Each setter follows the same equal-value skip and notify pattern as the entity.
    /// </summary>
    public class EquipmentAssignmentLink : EntityLink<EquipmentAssignment>
    {
        private Guid _id;
        /// <summary>
        /// The ID is chosen through a lookup editor over EquipmentAssignment records.
        /// </summary>
        [EditorSequence(1)]
        [LookupEditor(typeof(EquipmentAssignment))]
        public override Guid ID
        {
            get => GetValue<Guid>(nameof(ID), ref _id);
            set
            {
                if (_id == value)
                    return;

                var oldValue = ID;
                SetValue<Guid>(nameof(ID), ref _id, value);
                OnPropertyChanged("ID", oldValue, ID);
            }
        }

        private int _number;

        [EditorSequence(2)]
        [IntegerEditor(Editable = Editable.Hidden)]
        public int Number
        {
            get => GetValue<int>(nameof(Number), ref _number);
            set
            {
                if (_number == value)
                    return;

                var oldValue = Number;
                SetValue<int>(nameof(Number), ref _number, value);
                OnPropertyChanged("Number", oldValue, Number);
            }
        }

        private DateTime _date;

        [EditorSequence(3)]
        [DateTimeEditor(Editable = Editable.Hidden)]
        public DateTime Date
        {
            get => GetValue<DateTime>(nameof(Date), ref _date);
            set
            {
                if (_date.Equals(value))
                    return;

                var oldValue = Date;
                SetValue<DateTime>(nameof(Date), ref _date, value);
                OnPropertyChanged("Date", oldValue, Date);
            }
        }

        private TimeBlock _booked;
        [EditorSequence(4)]
        [CoreTimeEditor(Editable = Editable.Hidden)]
        public TimeBlock Booked
        {
            get => GetValue<TimeBlock>(nameof(Booked), ref _booked);
            set
            {
                if (Equals(_booked, value))
                    return;

                var oldValue = Booked;
                SetValue<TimeBlock>(nameof(Booked), ref _booked, value);
                OnPropertyChanged("Booked", oldValue, Booked);
            }
        }

        private JobLink _job;
        [EditorSequence(5)]
        [CoreTimeEditor(Editable = Editable.Hidden)]
        public JobLink Job
        {
            get => GetValue<JobLink>(nameof(Job), ref _job);
            set
            {
                if (Equals(_job, value))
                    return;

                var oldValue = Job;
                SetValue<JobLink>(nameof(Job), ref _job, value);
                OnPropertyChanged("Job", oldValue, Job);
            }
        }
    }

    /// <summary>
    /// Picker definition. Its columns add the equipment's ID, code and description to the
    /// assignment's number, date, booked start and duration.
    /// </summary>
    public class EquipmentAssignmentLookups : EntityLookup<EquipmentAssignment>
    {
        public override Columns<EquipmentAssignment> DefineColumns()
        {
            return Columns.None<EquipmentAssignment>()
                .Add(
                    x => x.ID,
                    x => x.Number,
                    x => x.Equipment.ID,
                    x => x.Equipment.Code,
                    x => x.Equipment.Description,
                    x => x.Date,
                    x => x.Booked.Start,
                    x => x.Booked.Duration);
        }

        /// <summary>
        /// Returns null, adding no filter of its own.
        /// </summary>
        public override Filter<EquipmentAssignment> DefineFilter()
        {
            return null;
        }

        /// <summary>
        /// Orders by Date, then Booked.Start, then Equipment.Code. Two bookings on one date at
        /// 07:00 and 08:00 list 07:00 first; two at 08:00 then sort by equipment code.
        /// </summary>
        public override SortOrder<EquipmentAssignment> DefineSortOrder()
        {
            return new SortOrder<EquipmentAssignment>(x => x.Date)
                .ThenBy(x => x.Booked.Start)
                .ThenBy(x => x.Equipment.Code);
        }
    }
}
