/*
 * Defines the Assignment record, which places an employee's work on one date with booked and
 * actual time, plus optional links to a job, kanban task, ITP, job stage, job scope, leave
 * request, delivery, invoice and meeting. Every stored property uses the same pattern: the getter
 * reads through the base class's GetValue, and the setter returns early if the value is unchanged,
 * captures the old value, stores the new one with SetValue, and raises OnPropertyChanged. Nested
 * lookup generators narrow the records offered for a link, using the employee or job of the
 * assignment being edited. The Effective* methods combine the Actual and Booked time blocks with
 * Date, preferring actual values. A static constructor registers linked-property and job-scope
 * wiring once per type. AssignmentDocument is the many-to-many record that attaches documents to
 * an assignment.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using ObmeLor.Core;
using ObmeLor.Integration;

namespace Selnoto.Classes
{
    /// <summary>
    /// The INumericAutoIncrement&lt;Assignment&gt; contract is met by the three AutoIncrement
    /// members near the end of the class, which name Number as the counted field.
    /// </summary>
    [UserTracking("Assignments")]
    [Caption("Assignments")]
    
    public class Assignment : Entity, IPersistent, IRemotable, INumericAutoIncrement<Assignment>, IOneToMany<Employee>, IOneToMany<Job>, IOneToMany<Kanban>, ILicense<SchedulingControlLicense>, IJobActivity, IOneToMany<Invoice>, IJobScopedItem, IInvoiceable
    {
        /// <summary>
        /// Instance construction does no setup; type-wide registration happens in the static
        /// constructor below.
        /// </summary>
        public Assignment()
        {
        }

        #region DSS Properties
        
        #region ID
        
        /// <summary>
        /// Number is hidden from editing, and AutoIncrementField names it as the counter column.
        /// </summary>
        private int FNumber;

        [IntegerEditor(Editable = Editable.Hidden)]
        [EditorSequence(1)]
        public int Number
        {
            // The getter passes an expression that names the backing field to GetValue rather than
            // returning the field directly.
            get => GetValue( () => FNumber );
            set
            {
                // The early return means assigning the current value raises no change
                // notification. The old value is read before SetValue so the notification can
                // carry both values.
                if (FNumber == value)
                    return;
                var OldValue = Number;
                SetValue(value, () => FNumber);
                OnPropertyChanged(nameof(Number), OldValue, Number);
            }
        }
        
        #endregion
        
        #region Date & Employee
        
        /// <summary>
        /// Date supplies the day that EffectiveStart and EffectiveFinish add their time-of-day
        /// offsets to.
        /// </summary>
        private DateTime FDate;
        
        [DateEditor]
        [EditorSequence(2)]
        [RequiredColumn]
        public DateTime Date
        {
            get => GetValue(() => FDate);
            set
            {
                // DateTime equality compares ticks only, so a value that differs only in Kind
                // counts as unchanged and is not stored.
                if (FDate == value)
                    return;
                var OldValue = Date;
                SetValue(value, () => FDate);
                OnPropertyChanged(nameof(Date), OldValue, Date);
            }
        }
        
        private EmployeeLink FEmployee;
        /// <summary>
        /// This relationship is declared DeleteCascade, whereas Task and Invoice are declared
        /// SetToNull.
        /// </summary>
        [EntityRelationship(DeleteAction.DeleteCascade)]
        [EditorSequence(3)]
        [RequiredColumn]
        public EmployeeLink Employee
        {
            get => GetValue(() => FEmployee);
            set
            {
                // The static object.Equals accepts nulls on either side, so clearing or setting a
                // null link does not throw here.
                if (Equals(FEmployee, value))
                    return;
                // Old and new values are captured for both Employee and the EmployeeLink alias.
                // Because the alias reads the same field, both notifications are raised so
                // listeners bound to either name see the change.
                var OldEmployee = Employee;
                var OldEmployeeLink = EmployeeLink;
                SetValue(value, () => FEmployee);
                var NewEmployeeLink = EmployeeLink;
                var NewEmployee = Employee;
                OnPropertyChanged(nameof(EmployeeLink), OldEmployeeLink, NewEmployeeLink);
                OnPropertyChanged(nameof(Employee), OldEmployee, NewEmployee);
            }
        }

        [Obsolete("Replaced by Employee")]
        [ObsoleteProperty(nameof(Employee))]
        public EmployeeLink EmployeeLink
        {
            // The alias has no field of its own; reading it returns Employee.
            get => Employee;
            set
            {
                // The setter stores nothing. Assigning through this alias leaves Employee
                // unchanged, and any notification it raises has the same object as its old and new
                // value.
                if (Equals(EmployeeLink, value))
                    return;
                var OldValue = EmployeeLink;
                OnPropertyChanged(nameof(EmployeeLink), OldValue, EmployeeLink);
            }
        }
        #endregion
        
        #region Title & Description
        
        private string FTitle;
        
        [TextBoxEditor]
        [EditorSequence(5)]
        public string Title
        {
            get => GetValue( () => FTitle);
            set
            {
                // Ordinal comparison is case-sensitive, so a change of letter case alone counts as
                // a change. Two nulls compare equal.
                if( string.Equals(FTitle, value, StringComparison.Ordinal) )
                    return;
                var OldValue = Title;
                SetValue(value, () => FTitle );
                OnPropertyChanged(nameof(Title), OldValue, Title);
            }
        }
        
        private string FDescription;
        
        [MemoEditor]
        [EditorSequence(6)]
        public string Description
        {
            get => GetValue( () => FDescription);
            set
            {
                if( string.Equals(FDescription, value, StringComparison.Ordinal) )
                    return;
                var OldValue = Description;
                SetValue(value, () => FDescription );
                OnPropertyChanged(nameof(Description), OldValue, Description);
            }
        }
        
        #endregion
        
        #region Activity
        /// <summary>
        /// Activity is set up like Employee: ActivityLink is a read-through alias of this field.
        /// </summary>
        private AssignmentActivityLink FActivity;
        [EditorSequence(7)]
        public AssignmentActivityLink Activity
        {
            get
            {
                return GetValue(() => FActivity);
            }
            set
            {
                // Both Activity and ActivityLink are notified, in the same order as for Employee.
                if (Equals(FActivity, value))
                    return;
                var OldActivity = Activity;
                var OldActivityLink = ActivityLink;
                SetValue(value, () => FActivity);
                var NewActivityLink = ActivityLink;
                var NewActivity = Activity;
                OnPropertyChanged(nameof(ActivityLink), OldActivityLink, NewActivityLink);
                OnPropertyChanged(nameof(Activity), OldActivity, NewActivity);
            }
        }
        
        [Obsolete("Replaced by Activity")]
        [ObsoleteProperty(nameof(Activity))]
        public AssignmentActivityLink ActivityLink
        {
            get => Activity;
            set
            {
                // Like EmployeeLink, this setter raises at most a notification and never writes
                // the Activity field.
                if (Equals(ActivityLink, value))
                    return;
                var OldActivity = ActivityLink;
                OnPropertyChanged(nameof(ActivityLink), OldActivity, ActivityLink);
            }
        }
        #endregion
        
        #region Kanban
        
        /// <summary>
        /// Offers kanbans for Task that are open (Closed equals DateTime.MinValue) and that the
        /// employee of the first selected assignment subscribes to. Subscription is checked with an
        /// InQuery subquery on KanbanSubscriber. When several assignments are selected, only the
        /// first one's employee is used.
        /// </summary>
        private class KanbanLookup : LookupDefinitionGenerator<Kanban, Assignment>
        {
            public override Filter<Kanban> DefineFilter(Assignment[] items)
            {
                // With a null or empty selection, the LookupFactory default filter is returned
                // instead.
                if (items == null || !items.Any())
                    return LookupFactory.DefineFilter<Kanban>();
                
                var Employee = items.First().Employee.ID;
                return Filter<Kanban>.Where( x => x.Closed).IsEqualTo(DateTime.MinValue).And(x => x.ID)
                    .InQuery(Filter<KanbanSubscriber>.Where( x => x.Employee.ID ).IsEqualTo(Employee), x => x.Kanban.ID);
            }
            
            /// <summary>
            /// Lists Employee.ID, the only Assignment column that DefineFilter reads.
            /// </summary>
            public override Columns<Assignment> DefineFilterColumns()
            {
                return Columns.None<Assignment>().Add(x => x.Employee.ID);
            }
        }
        
        private KanbanLink FTask;
        
        /// <summary>
        /// Task draws its candidates from KanbanLookup and is declared SetToNull.
        /// </summary>
        [LookupDefinition(typeof(KanbanLookup))]
        [EditorSequence(8)]
        [EntityRelationship(DeleteAction.SetToNull)]
        public KanbanLink Task
        {
            get => GetValue( () => FTask);
            set
            {
                if( Equals(FTask, value) )
                    return;
                var OldValue = Task;
                SetValue(value, () => FTask );
                OnPropertyChanged(nameof(Task), OldValue, Task);
            }
        }
        
        #endregion
        
        #region Job
        
        /// <summary>
        /// Job and the obsolete JobLink have separate backing fields, unlike the Employee alias
        /// pair, so setting one leaves the other unchanged.
        /// </summary>
        private JobLink FJob;
        
        [EditorSequence(9)]
        public JobLink Job
        {
            get => GetValue( () => FJob);
            set
            {
                if( Equals(FJob, value) )
                    return;
                var OldValue = Job;
                SetValue(value, () => FJob );
                OnPropertyChanged(nameof(Job), OldValue, Job);
            }
        }

        private JobLink FJobLink;

        /// <summary>
        /// JobLink has its own storage and setter that raises its own notification. Values written
        /// to it are not copied into Job.
        /// </summary>
        [NullEditor]        
        [Obsolete("Replaced with Job")]
        [ObsoleteProperty(nameof(Job))]
        public JobLink JobLink
        {
            get => GetValue( () => FJobLink);
            set
            {
                if( Equals(FJobLink, value) )
                    return;
                var OldValue = JobLink;
                SetValue(value, () => FJobLink );
                OnPropertyChanged(nameof(JobLink), OldValue, JobLink);
            }
        }
        #endregion

                
        #region ITP
        /// <summary>
        /// When exactly one assignment is selected, offers only the ITPs of that assignment's job.
        /// For any other count, the LookupFactory default is returned. There is no null check, so a
        /// null array throws at items.Length.
        /// </summary>
        private class JobITPLookup : LookupDefinitionGenerator<JobITP, Assignment>
        {
            public override Filter<JobITP> DefineFilter(Assignment[] items)
            {
                if (items.Length == 1)
                    return Filter<JobITP>.Where( x => x.Job.ID ).IsEqualTo(items.First().Job.ID);
                return LookupFactory.DefineFilter<JobITP>();
            }

            /// <summary>
            /// Job.ID is the only Assignment column that DefineFilter reads.
            /// </summary>
            public override Columns<Assignment> DefineFilterColumns()
            {
                return Columns.None<Assignment>().Add(x => x.Job.ID);
            }
        }
        
        private JobITPLink FITP;
                
        [LookupDefinition(typeof(JobITPLookup))]
        [EditorSequence(10)]
        public JobITPLink ITP
        {
            get => GetValue( () => FITP);
            set
            {
                if( Equals(FITP, value) )
                    return;
                var OldValue = ITP;
                SetValue(value, () => FITP );
                OnPropertyChanged(nameof(ITP), OldValue, ITP);
            }
        }
        #endregion
        
        #region JobStage
        /// <summary>
        /// Follows the same rule as JobITPLookup, applied to job stages: one selected assignment
        /// limits candidates to its job, and any other count falls back to the default.
        /// </summary>
        private class JobStageLookup : LookupDefinitionGenerator<JobStage, Assignment>
        {
            public override Filter<JobStage> DefineFilter(Assignment[] items)
            {
                if (items.Length == 1)
                    return Filter<JobStage>.Where(x => x.Job.ID).IsEqualTo(items.First().Job.ID);
                return LookupFactory.DefineFilter<JobStage>();
            }

            public override Columns<Assignment> DefineFilterColumns()
            {
                return Columns.None<Assignment>().Add(x => x.Job.ID);
            }
        }
        
        private JobStageLink FJobStage;
        
        [LookupDefinition(typeof(JobStageLookup))]
        [EditorSequence(11)]
        public JobStageLink JobStage
        {
            get => GetValue( () => FJobStage);
            set
            {
                if( Equals(FJobStage, value) )
                    return;
                var OldValue = JobStage;
                SetValue(value, () => FJobStage );
                OnPropertyChanged(nameof(JobStage), OldValue, JobStage);
            }
        }
        #endregion
        
        #region Time
        
        /// <summary>
        /// Obsolete with error set to true, so any C# reference to Start, Duration or Finish fails
        /// to compile. Code must use the Actual time block instead.
        /// </summary>
        private TimeSpan FStart;
        
        [NullEditor]
        [Obsolete("Replaced with Actual.Start", true)]
        public TimeSpan Start
        {
            get => GetValue( () => FStart);
            set
            {
                // The static TimeSpan.Equals compares tick counts.
                if( TimeSpan.Equals(FStart, value) )
                    return;
                var OldValue = Start;
                SetValue(value, () => FStart );
                OnPropertyChanged(nameof(Start), OldValue, Start);
            }
        }
        
        
        
        private TimeSpan FDuration;
        
        [NullEditor]
        [Obsolete("Replaced with Actual.Duration", true)]
        public TimeSpan Duration
        {
            get => GetValue( () => FDuration);
            set
            {
                if( TimeSpan.Equals(FDuration, value) )
                    return;
                var OldValue = Duration;
                SetValue(value, () => FDuration );
                OnPropertyChanged(nameof(Duration), OldValue, Duration);
            }
        }
        
        
        
        private TimeSpan FFinish;
        
        [NullEditor]
        [Obsolete("Replaced with Actual.Finish", true)]
        public TimeSpan Finish
        {
            get => GetValue( () => FFinish);
            set
            {
                if( TimeSpan.Equals(FFinish, value) )
                    return;
                var OldValue = Finish;
                SetValue(value, () => FFinish );
                OnPropertyChanged(nameof(Finish), OldValue, Finish);
            }
        }
        
        /// <summary>
        /// Booked holds the planned Start and Duration that the Effective* methods fall back to
        /// when the matching Actual part is zero.
        /// </summary>
        private TimeBlock FBooked;
        
        [EditorSequence(12)]
        [CoreTimeEditor]
        public TimeBlock Booked
        {
            get => GetValue( () => FBooked);
            set
            {
                if( Equals(FBooked, value) )
                    return;
                var OldValue = Booked;
                SetValue(value, () => FBooked );
                OnPropertyChanged(nameof(Booked), OldValue, Booked);
            }
        }
        
        private TimeBlock FActual;
        
        [EditorSequence(13)]
        [CoreTimeEditor]
        public TimeBlock Actual
        {
            get => GetValue( () => FActual);
            set
            {
                if( Equals(FActual, value) )
                    return;
                var OldValue = Actual;
                SetValue(value, () => FActual );
                OnPropertyChanged(nameof(Actual), OldValue, Actual);
            }
        }

        /// <summary>
        /// A zero Actual value is treated as unset. For example, actual 00:00 with booked 09:00
        /// gives 09:00, while actual 08:30 gives 08:30. An actual time of exactly midnight is
        /// therefore indistinguishable from no actual time and yields the booked time.
        /// </summary>
        public static TimeSpan EffectiveTime(TimeSpan actual, TimeSpan booked)
        {
            return actual.Ticks == 0 
                ? booked 
                : actual;
        }
        
        public TimeSpan EffectiveStartTime()
        {
            // Returns Actual.Start if it is non-zero, otherwise Booked.Start.
            return EffectiveTime(Actual.Start, Booked.Start);
        }

        /// <summary>
        /// Adds the effective start offset to Date, keeping any time part Date already has. A Date
        /// at midnight plus 09:00 gives 09:00 that day.
        /// </summary>
        public DateTime EffectiveStart()
        {
            return Date.Add(EffectiveStartTime());
        }

        public TimeSpan EffectiveFinishTime()
        {
            // If Actual.Finish is set, it wins. Otherwise the finish is the effective start plus
            // Booked.Duration, and Booked.Finish is never read. For example, Actual.Start 10:00,
            // Actual.Finish zero, Booked.Start 09:00 and Booked.Duration 2h give 10:00 + 2h =
            // 12:00.
            return EffectiveTime(Actual.Finish, EffectiveTime(Actual.Start, Booked.Start).Add(Booked.Duration));
        }

        public DateTime EffectiveFinish()
        {
            // Because this is DateTime.Add, a finish offset of 24h or more lands on a later
            // calendar day.
            return Date.Add(EffectiveFinishTime());
        }
        #endregion
        
        #region Completed
        
        /// <summary>
        /// Completed is a required column edited as a timestamp. Unset means DateTime's default
        /// value.
        /// </summary>
        private DateTime FCompleted;
        
        [TimestampEditor]
        [RequiredColumn]
        [EditorSequence(14)]
        public DateTime Completed
        {
            get => GetValue( () => FCompleted);
            set
            {
                if( DateTime.Equals(FCompleted, value) )
                    return;
                var OldValue = Completed;
                SetValue(value, () => FCompleted );
                OnPropertyChanged(nameof(Completed), OldValue, Completed);
            }
        }
        
        #endregion
        
        #region Processing Status

        /// <summary>
        /// Read-only in the editor and grouped with the other Processing fields by
        /// EditorSequence("Processing", n).
        /// </summary>
        private double FCostedHours;
        [Editable(Editable.ReadOnly)]
        [Comment(
            "The duration this Assignment was treated as having for costing purposes"
            )]
        [EditorSequence("Processing", 1)]
        public double CostedHours
        {
            get => GetValue( () => FCostedHours ); 
            set {
                // The exact double comparison means any difference in value counts as a change.
                // NaN never equals itself, so assigning NaN always stores it and raises a
                // notification.
                if(FCostedHours == value)
                    return;
                var OldValue = CostedHours;
                SetValue(value, () => FCostedHours );
                OnPropertyChanged(nameof(CostedHours), OldValue, CostedHours);
            }
        }

        /// <summary>
        /// Cost follows the same read-only, exact-comparison pattern as CostedHours.
        /// </summary>
        private double FCost;
        [CurrencyEditor]
        [Editable(Editable.ReadOnly)]
        [Comment("Cost of the Assignment; calculated from duration, overtime rules and the employee's hourly rate.")]
        [EditorSequence("Processing", 2)]
        public double Cost
        {
            get => GetValue( () => FCost ); 
            set {
                if(FCost == value)
                    return;
                var OldValue = Cost;
                SetValue(value, () => FCost );
                OnPropertyChanged(nameof(Cost), OldValue, Cost);
            }
        }

        /// <summary>
        /// The Chargeable part of Charge is tied in the static constructor to
        /// ActivityCharge.Chargeable, reached through Activity.Charge.
        /// </summary>
        private ActualCharge FCharge;
        [EditorSequence("Processing", 3)]
        public ActualCharge Charge
        {
            get => GetValue( () => FCharge ); 
            set {
                if(Equals(FCharge, value))
                    return;
                var OldValue = Charge;
                SetValue(value, () => FCharge );
                OnPropertyChanged(nameof(Charge), OldValue, Charge);
            }
        }

        /// <summary>
        /// Processed is a timestamp in the Processing group. Its default DateTime value is what an
        /// unset timestamp holds.
        /// </summary>
        private DateTime FProcessed;
        [TimestampEditor]
        [EditorSequence("Processing", 4)]
        public DateTime Processed
        {
            get => GetValue( () => FProcessed ); 
            set {
                if(FProcessed == value)
                    return;
                var OldValue = Processed;
                SetValue(value, () => FProcessed );
                OnPropertyChanged(nameof(Processed), OldValue, Processed);
            }
        }

        #endregion
        
        #region Automatic Creation
        
        /// <summary>
        /// LeaveRequest keeps an alias pair like Employee, so both LeaveRequest and
        /// LeaveRequestLink are notified. The relationship is declared DeleteCascade.
        /// </summary>
        private LeaveRequestLink FLeaveRequest;
        [NullEditor]
        [EntityRelationship(DeleteAction.DeleteCascade)]
        public LeaveRequestLink LeaveRequest
        {
            get => GetValue( () => FLeaveRequest);
            set
            {
                if( Equals(FLeaveRequest, value) )
                    return;
                var OldLeaveRequest = LeaveRequest;
                var OldLeaveRequestLink = LeaveRequestLink;
                SetValue(value, () => FLeaveRequest);
                var NewLeaveRequestLink = LeaveRequestLink;
                var NewLeaveRequest = LeaveRequest;
                OnPropertyChanged(nameof(LeaveRequestLink), OldLeaveRequestLink, NewLeaveRequestLink);
                OnPropertyChanged(nameof(LeaveRequest), OldLeaveRequest, NewLeaveRequest);
            }
        }
        
        [Obsolete("Replaced by LeaveRequest")]
        [ObsoleteProperty(nameof(LeaveRequest))]
        public LeaveRequestLink LeaveRequestLink
        {
            get => LeaveRequest;
            set
            {
                // The alias setter does not write the LeaveRequest field.
                if (Equals(LeaveRequestLink, value))
                    return;
                var OldValue = LeaveRequestLink;
                OnPropertyChanged(nameof(LeaveRequestLink), OldValue, LeaveRequestLink);
            }
        }

        /// <summary>
        /// Delivery is declared DeleteCascade.
        /// </summary>
        private DeliveryLink FDelivery;
        [NullEditor]
        [EntityRelationship(DeleteAction.DeleteCascade)]
        public DeliveryLink Delivery
        {
            get => GetValue( () => FDelivery);
            set
            {
                if( Equals(FDelivery, value) )
                    return;
                var OldValue = Delivery;
                SetValue(value, () => FDelivery );
                OnPropertyChanged(nameof(Delivery), OldValue, Delivery);
            }
        }

        /// <summary>
        /// Invoice is declared SetToNull, in contrast to the cascading Delivery and LeaveRequest
        /// links.
        /// </summary>
        private InvoiceLink FInvoice;
        [NullEditor]
        [EntityRelationship(DeleteAction.SetToNull)]
        public InvoiceLink Invoice
        {
            get => GetValue( () => FInvoice);
            set
            {
                if( Equals(FInvoice, value) )
                    return;
                var OldValue = Invoice;
                SetValue(value, () => FInvoice );
                OnPropertyChanged(nameof(Invoice), OldValue, Invoice);
            }
        }
        
        /// <summary>
        /// Meeting carries no EntityRelationship attribute, unlike the link properties around it.
        /// </summary>
        private MeetingDetails FMeeting;
        [NullEditor]
        public MeetingDetails Meeting
        {
            get => GetValue( () => FMeeting);
            set
            {
                if( Equals(FMeeting, value) )
                    return;
                var OldValue = Meeting;
                SetValue(value, () => FMeeting );
                OnPropertyChanged(nameof(Meeting), OldValue, Meeting);
            }
        }
        #endregion
        
        #region Job Scope

        /// <summary>
        /// Null-safe: only a selection of exactly one assignment yields a filter, namely approved
        /// scopes of that assignment's job. Every other case returns Filter.None rather than the
        /// LookupFactory default used by the other lookups.
        /// </summary>
        private class JobScopeLookup : LookupDefinitionGenerator<JobScope, Assignment>
        {
            public override Filter<JobScope> DefineFilter(Assignment[] items)
            {
                var item = (items != null && items.Length == 1) ? items[0] : null;
                
                if(item != null)
                    return Filter<JobScope>.Where(x => x.Job.ID).IsEqualTo(item.Job.ID).And(x => x.Status.Approved).IsEqualTo(true);
                else
                    return Filter.None<JobScope>();
            }

            /// <summary>
            /// Job.ID is the only Assignment column the filter depends on.
            /// </summary>
            public override Columns<Assignment> DefineFilterColumns()
            {
                return Columns.None<Assignment>().Add(x => x.Job.ID);
            }
        }
        
        private JobScopeLink FJobScope;
        [LookupDefinition(typeof(JobScopeLookup))]
        public JobScopeLink JobScope
        {
            get => GetValue( () => FJobScope);
            set
            {
                if( Equals(FJobScope, value) )
                    return;
                var OldValue = JobScope;
                SetValue(value, () => FJobScope );
                OnPropertyChanged(nameof(JobScope), OldValue, JobScope);
            }
        }
        #endregion
        
        #endregion

        /// <summary>
        /// Together these three members tell the auto-increment contract that Number is the counted
        /// field, that no filter is supplied (null), and that the default value is 1.
        /// </summary>
        public Expression<Func<Assignment, int>> AutoIncrementField() => x => x.Number;
        
        public Filter<Assignment> AutoIncrementFilter() => null;

        public int AutoIncrementDefault() => 1;
        
        /// <summary>
        /// Runs once for the type before its first use. It registers ActivityCharge.Chargeable as
        /// the linked property between Activity.Charge and Charge.Chargeable; the final argument is
        /// passed as null.
        /// </summary>
        static Assignment()
        {
            LinkedProperties.Register<Assignment, ActivityCharge, bool>(
                ass => ass.Activity.Charge, chg => chg.Chargeable,
                ass => ass.Charge.Chargeable, null);
            
            // The type name is fully qualified because, inside Assignment, the bare name JobScope
            // resolves to the instance property, whose type is JobScopeLink, and cannot be used
            // from this static context.
            Selnoto.Classes.JobScope.LinkScopeProperties<Assignment>();
        }
    }
    
    /// <summary>
    /// Links assignments to documents. Delete permission reuses CanEdit&lt;Assignment&gt;, so
    /// anyone allowed to edit an assignment may also remove its documents. The body is empty, so
    /// all storage and behaviour come from EntityDocument&lt;AssignmentLink&gt;.
    /// </summary>
    [EntitySecurity(CanView = typeof(CanView<Assignment>), CanEdit = typeof(CanEdit<Assignment>), CanDelete = typeof(CanEdit<Assignment>))]    
    [UserTracking(typeof(Assignment))]
    public class AssignmentDocument : EntityDocument<AssignmentLink>, IManyToMany<Assignment, Document>, ILicense<SchedulingControlLicense>
    {
        
    }
}
