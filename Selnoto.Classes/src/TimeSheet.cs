/*
 * Holds one time record for an employee on a date. It keeps links to the employee, job, activity
 * and leave, plus start and finish times of day with approved counterparts. It also carries
 * confirmation, approval and posting data, locations and the day's assignment links. Every stored
 * property reads and writes its backing field through the base class's GetValue and SetValue,
 * passing the field's type and the property name, then raises OnPropertyChanged with the values
 * read before and after the write. Each obsolete property ending in Link reads through to its
 * replacement, and the replacement's setter notifies both names. DoPropertyChanged recomputes
 * Duration and ApprovedDuration whenever a start or finish time changes, so those totals follow
 * the time pairs.
 */
using System;
using System.Linq;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Apart from the per-property attributes, the class's own members are only properties over
    /// private fields, one notification override and a constructor; the interface list names
    /// Employee and Job in IOneToMany and TimeManagementLicense in ILicense.
    /// </summary>
    [UserTracking("Timesheets")]
    public class TimeSheet : Entity, IPersistent, IRemotable, IOneToMany<Employee>, IOneToMany<Job>, ILicense<TimeManagementLicense>, IExportable, IImportable, IPostable, IPostableFragment
    {
        /// <summary>
        /// Backing field for Employee and, through it, for the obsolete EmployeeLink alias; the
        /// alias has no field of its own.
        /// </summary>
        private EmployeeLink employee;
        private DateTime date;
        /// <summary>
        /// Stored separately from the job link field; nothing in this class keeps JobID and Job in
        /// step with each other.
        /// </summary>
        private Guid jobID;
        private JobLink job;
        private TimeSheetActivityLink activity;
        /// <summary>
        /// Times of day held as TimeSpan values; together they determine Duration in
        /// DoPropertyChanged.
        /// </summary>
        private TimeSpan start;
        private TimeSpan finish;
        /// <summary>
        /// Same shape as the start and finish pair; this pair determines ApprovedDuration.
        /// </summary>
        private TimeSpan approvedStart;
        private TimeSpan approvedFinish;
        private string notes;
        /// <summary>
        /// The constructor sets approved and processed explicitly to DateTime.MinValue, the same
        /// value an unassigned DateTime field already holds.
        /// </summary>
        private DateTime confirmed;
        private DateTime approved;
        private DateTime processed;
        private LeaveRequestLink leaveRequest;
        private StandardLeaveLink standardLeave;
        private string softwareVersion;
        private Location startLocation;
        private Location finishLocation;
        /// <summary>
        /// Derived total, written from DoPropertyChanged when ApprovedStart or ApprovedFinish
        /// changes.
        /// </summary>
        private TimeSpan approvedDuration;
        /// <summary>
        /// Backing field for EmployeeID, which is marked obsolete with the error flag.
        /// </summary>
        private Guid employeeID;
        /// <summary>
        /// Derived total, written from DoPropertyChanged when Start or Finish changes.
        /// </summary>
        private TimeSpan duration;
        private string address;
        private string gate;
        private DateTime posted;
        private PostedStatus postedStatus;
        private string postedNote;
        private string postedReference;
        /// <summary>
        /// First and last assignment links for the day; each property declares its own child entity
        /// type.
        /// </summary>
        private LightAssignmentLink dayFirstAssignment;
        private LightAssignmentLink dayLastAssignment;

        [EditorSequence(1)]
        public EmployeeLink Employee
        {
            // SetValue in the setter receives this same triple of type, field and name, so reads
            // and writes address the same stored value.
            get { return GetValue(typeof(EmployeeLink), ref employee, "Employee"); }
            set
            {
                // The static Equals treats two nulls as equal and a null against a non-null as
                // different. Assigning null to an already-null link therefore raises nothing.
                if (Equals(employee, value))
                    return;

                // Both old values are read before SetValue. Since EmployeeLink returns Employee,
                // they hold the same link. The alias is notified first and then Employee, so
                // listeners keyed to either name see the change.
                object
                    oldEmployee = Employee, oldEmployeeLink = EmployeeLink;
                SetValue(typeof(EmployeeLink), ref employee, "Employee", value);
                OnPropertyChanged("EmployeeLink", oldEmployeeLink, EmployeeLink);
                OnPropertyChanged("Employee", oldEmployee, Employee);
            }
        }
        [Obsolete("Replaced by Employee")]
        [ObsoleteProperty("Employee")]
        public EmployeeLink EmployeeLink
        { 
            // Reads forward to Employee, so the alias always reports the current employee link.
            get { return Employee; }
            set
            {
                if (Equals(EmployeeLink, value))
                    return;
                
                object oldEmployeeLink = EmployeeLink, newEmployeeLink = EmployeeLink;
                OnPropertyChanged("EmployeeLink", oldEmployeeLink, newEmployeeLink);
            }
        }
        [SecondaryIndex]
        [DateEditor]
        [LoggableProperty(Format="dd MMM yy")]
        [EditorSequence(2)]
        public DateTime Date
        {
            get { return GetValue(typeof(DateTime), ref date, "Date"); }
            set
            {
                // DateTime.Equals compares ticks only, so a value differing from the stored date
                // just in DateTimeKind counts as unchanged and is not written.
                if (DateTime.Equals(date, value))
                    return;

                object oldDate = Date;
                SetValue(typeof(DateTime), ref date, "Date", value);
                OnPropertyChanged("Date", oldDate, Date);
            }
        }
        [NullEditor]
        public Guid JobID
        {
            get { return GetValue(typeof(Guid), ref jobID, "JobID"); }
            set
            {
                // Guids compare by value; setting the same ID again raises no notification.
                if (jobID == value)
                    return;

                object oldJobID = JobID;
                SetValue(typeof(Guid), ref jobID, "JobID", value);
                OnPropertyChanged("JobID", oldJobID, JobID);
            }
        }
        [EditorSequence(3)]
        public JobLink Job
        {
            get { return GetValue(typeof(JobLink), ref job, "Job"); }
            set
            {
                if (Equals(job, value))
                    return;

                // Same two-name notification as Employee, with JobLink raised before Job.
                object
                    oldJob = Job, oldJobLink = JobLink;
                SetValue(typeof(JobLink), ref job, "Job", value);
                OnPropertyChanged("JobLink", oldJobLink, JobLink);
                OnPropertyChanged("Job", oldJob, Job);
            }
        }
        [Obsolete("Replaced by Job")]
        [ObsoleteProperty("Job")]
        public JobLink JobLink
        {
            // Reads forward to Job.
            get { return Job; }
            set
            {
                if (Equals(JobLink, value))
                    return;

                var oldJobLink = JobLink;
                OnPropertyChanged("JobLink", oldJobLink, JobLink);
            }
        }
        [EntityRelationship(DeleteAction.Cascade)]
        [EditorSequence(4)]
        public TimeSheetActivityLink Activity
        {
            get { return GetValue(typeof(TimeSheetActivityLink), ref activity, "Activity"); }
            set
            {
                if (Equals(activity, value))
                    return;

                object
                    oldActivity = Activity, oldActivityLink = ActivityLink;
                // Notifies ActivityLink and then Activity, so handlers keyed to either name see
                // the new link.
                SetValue(typeof(TimeSheetActivityLink), ref activity, "Activity", value);
                OnPropertyChanged("ActivityLink", oldActivityLink, ActivityLink);
                OnPropertyChanged("Activity", oldActivity, Activity);
            }
        }
        [Obsolete("Replaced by Activity")]
        [ObsoleteProperty("Activity")]
        public TimeSheetActivityLink ActivityLink
        {
            // Reads forward to Activity.
            get { return Activity; }
            set
            {
                if (Equals(ActivityLink, value))
                    return;

                object oldActivityLink = ActivityLink;
                OnPropertyChanged("ActivityLink", oldActivityLink, ActivityLink);
            }
        }
        [TimeOfDayEditor]
        [LoggableProperty(Format = "hh\\:mm")]
        [EditorSequence(5)]
        public TimeSpan Start
        {
            get { return GetValue(typeof(TimeSpan), ref start, "Start"); }
            set
            {
                // TimeSpan.Equals compares ticks. Re-entering the same start time raises no
                // notification and leaves Duration untouched.
                if (TimeSpan.Equals(start, value))
                    return;

                object oldStart = Start;
                SetValue(typeof(TimeSpan), ref start, "Start", value);
                // DoPropertyChanged matches the name Start and recomputes Duration from the after
                // value and the current Finish.
                OnPropertyChanged("Start", oldStart, Start);
            }
        }
        [TimeOfDayEditor]
        [LoggableProperty(Format = "hh\\:mm")]
        [EditorSequence(6)]
        public TimeSpan Finish
        {
            get { return GetValue(typeof(TimeSpan), ref finish, "Finish"); }
            set
            {
                if (TimeSpan.Equals(finish, value))
                    return;

                object oldFinish = Finish;
                SetValue(typeof(TimeSpan), ref finish, "Finish", value);
                // DoPropertyChanged matches the name Finish and recomputes Duration from the after
                // value and the current Start.
                OnPropertyChanged("Finish", oldFinish, Finish);
            }
        }
        [TimeOfDayEditor]
        [LoggableProperty(Format = "hh\\:mm")]
        [EditorSequence(7)]
        public TimeSpan ApprovedStart
        {
            get { return GetValue(typeof(TimeSpan), ref approvedStart, "ApprovedStart"); }
            set
            {
                if (TimeSpan.Equals(approvedStart, value))
                    return;

                object oldApprovedStart = ApprovedStart;
                SetValue(typeof(TimeSpan), ref approvedStart, "ApprovedStart", value);
                // The name ApprovedStart drives the ApprovedDuration recomputation in
                // DoPropertyChanged.
                OnPropertyChanged("ApprovedStart", oldApprovedStart, ApprovedStart);
            }
        }
        [TimeOfDayEditor]
        [LoggableProperty(Format = "hh\\:mm")]
        [EditorSequence(8)]
        public TimeSpan ApprovedFinish
        {
            get { return GetValue(typeof(TimeSpan), ref approvedFinish, "ApprovedFinish"); }
            set
            {
                if (TimeSpan.Equals(approvedFinish, value))
                    return;

                object oldApprovedFinish = ApprovedFinish;
                SetValue(typeof(TimeSpan), ref approvedFinish, "ApprovedFinish", value);
                // The name ApprovedFinish drives the ApprovedDuration recomputation in
                // DoPropertyChanged.
                OnPropertyChanged("ApprovedFinish", oldApprovedFinish, ApprovedFinish);
            }
        }
        [MemoEditor]
        [EditorSequence(9)]
        public string Notes
        {
            get { return GetValue(typeof(string), ref notes, "Notes"); }
            set
            {
                // The comparison is ordinal, so a change only in letter case still counts and is
                // written. Notes starts as an empty string from the constructor, so assigning null
                // is seen as a change.
                if (string.Equals(notes, value, StringComparison.Ordinal))
                    return;

                object oldNotes = Notes;
                SetValue(typeof(string), ref notes, "Notes", value);
                OnPropertyChanged("Notes", oldNotes, Notes);
            }
        }
        [TimestampEditor]
        [LoggableProperty(Format = "dd MMM yy HH:mm")]
        [EditorSequence(10)]
        public DateTime Confirmed
        {
            get { return GetValue(typeof(DateTime), ref confirmed, "Confirmed"); }
            set
            {
                if (DateTime.Equals(confirmed, value))
                    return;

                object oldConfirmed = Confirmed;
                SetValue(typeof(DateTime), ref confirmed, "Confirmed", value);
                OnPropertyChanged("Confirmed", oldConfirmed, Confirmed);
            }
        }
        [TimestampEditor]
        [LoggableProperty(Format = "dd MMM yy HH:mm")]
        [EditorSequence(11)]
        public DateTime Approved
        {
            get { return GetValue(typeof(DateTime), ref approved, "Approved"); }
            set
            {
                if (DateTime.Equals(approved, value))
                    return;

                object oldApproved = Approved;
                SetValue(typeof(DateTime), ref approved, "Approved", value);
                OnPropertyChanged("Approved", oldApproved, Approved);
            }
        }
        [NullEditor]
        [SecondaryIndex]
        [Obsolete("Replaced with Posted")]
        public DateTime Processed
        {
            // Marked obsolete without the error flag, so other code can still use it and only gets
            // a compiler warning.
            get { return GetValue(typeof(DateTime), ref processed, "Processed"); }
            set
            {
                if (DateTime.Equals(processed, value))
                    return;

                object oldProcessed = Processed;
                SetValue(typeof(DateTime), ref processed, "Processed", value);
                OnPropertyChanged("Processed", oldProcessed, Processed);
            }
        }
        [EntityRelationship(DeleteAction.SetNull)]
        [NullEditor]
        public LeaveRequestLink LeaveRequest
        {
            get { return GetValue(typeof(LeaveRequestLink), ref leaveRequest, "LeaveRequest"); }
            set
            {
                if (Equals(leaveRequest, value))
                    return;

                object
                    oldLeaveRequest = LeaveRequest, oldLeaveRequestLink = LeaveRequestLink;
                // Notifies LeaveRequestLink and then LeaveRequest after the single write to the
                // backing field.
                SetValue(typeof(LeaveRequestLink), ref leaveRequest, "LeaveRequest", value);
                OnPropertyChanged("LeaveRequestLink", oldLeaveRequestLink, LeaveRequestLink);
                OnPropertyChanged("LeaveRequest", oldLeaveRequest, LeaveRequest);
            }
        }
        [Obsolete("Replaced by LeaveRequest")]
        [ObsoleteProperty("LeaveRequest")]
        public LeaveRequestLink LeaveRequestLink
        {
            // Reads forward to LeaveRequest.
            get { return LeaveRequest; }
            set
            {
                if (Equals(LeaveRequestLink, value))
                    return;

                object oldLeaveRequestLink = LeaveRequestLink;
                OnPropertyChanged("LeaveRequestLink", oldLeaveRequestLink, LeaveRequestLink);
            }
        }
        [EntityRelationship(DeleteAction.SetNull)]
        [NullEditor]
        public StandardLeaveLink StandardLeave
        {
            get { return GetValue(typeof(StandardLeaveLink), ref standardLeave, "StandardLeave"); }
            set
            {
                if (Equals(standardLeave, value))
                    return;

                object
                    oldStandardLeave = StandardLeave, oldStandardLeaveLink = StandardLeaveLink;
                // Notifies StandardLeaveLink and then StandardLeave after the single write to the
                // backing field.
                SetValue(typeof(StandardLeaveLink), ref standardLeave, "StandardLeave", value);
                OnPropertyChanged("StandardLeaveLink", oldStandardLeaveLink, StandardLeaveLink);
                OnPropertyChanged("StandardLeave", oldStandardLeave, StandardLeave);
            }
        }
        [Obsolete("Replaced by StandardLeave")]
        [ObsoleteProperty("StandardLeave")]
        public StandardLeaveLink StandardLeaveLink
        {
            // Reads forward to StandardLeave.
            get { return StandardLeave; }
            set
            {
                if (Equals(StandardLeaveLink, value))
                    return;

                object oldStandardLeaveLink = StandardLeaveLink;
                OnPropertyChanged("StandardLeaveLink", oldStandardLeaveLink, StandardLeaveLink);
            }
        }
        [TextBoxEditor(Editable=Editable.Hidden)]
        public string SoftwareVersion
        {
            get { return GetValue(typeof(string), ref softwareVersion, "SoftwareVersion"); }
            set
            {
                // Ordinal comparison; values differing only in case are written.
                if (string.Equals(softwareVersion, value, StringComparison.Ordinal))
                    return;

                object oldSoftwareVersion = SoftwareVersion;
                SetValue(typeof(string), ref softwareVersion, "SoftwareVersion", value);
                OnPropertyChanged("SoftwareVersion", oldSoftwareVersion, SoftwareVersion);
            }
        }
        [NullEditor]
        public Location StartLocation
        {
            get { return GetValue(typeof(Location), ref startLocation, "StartLocation"); }
            set
            {
                // The static Equals defers to Location's own Equals override when both sides are
                // non-null, so what counts as a change depends on that type.
                if (Equals(startLocation, value))
                    return;

                object oldStartLocation = StartLocation;
                SetValue(typeof(Location), ref startLocation, "StartLocation", value);
                OnPropertyChanged("StartLocation", oldStartLocation, StartLocation);
            }
        }
        [NullEditor]
        public Location FinishLocation
        {
            get { return GetValue(typeof(Location), ref finishLocation, "FinishLocation"); }
            set
            {
                if (Equals(finishLocation, value))
                    return;

                object oldFinishLocation = FinishLocation;
                SetValue(typeof(Location), ref finishLocation, "FinishLocation", value);
                OnPropertyChanged("FinishLocation", oldFinishLocation, FinishLocation);
            }
        }
        [DurationEditor(Editable=Editable.Hidden, Summary=Summary.Sum)]
        public TimeSpan ApprovedDuration
        {
            // The setter is public, but any value written here is replaced the next time
            // ApprovedStart or ApprovedFinish changes.
            get { return GetValue(typeof(TimeSpan), ref approvedDuration, "ApprovedDuration"); }
            set
            {
                if (TimeSpan.Equals(approvedDuration, value))
                    return;

                object oldApprovedDuration = ApprovedDuration;
                SetValue(typeof(TimeSpan), ref approvedDuration, "ApprovedDuration", value);
                OnPropertyChanged("ApprovedDuration", oldApprovedDuration, ApprovedDuration);
            }
        }
        /// <summary>
        /// The true flag makes compiling a reference to this property from other members an error.
        /// The value is still stored and read through GetValue and SetValue under the name
        /// EmployeeID.
        /// </summary>
        [NullEditor]
        [Obsolete("Replaced with EmployeeLink.ID", true)]
        public Guid EmployeeID
        {
            get { return GetValue(typeof(Guid), ref employeeID, "EmployeeID"); }
            set
            {
                if (employeeID == value)
                    return;

                object oldEmployeeID = EmployeeID;
                SetValue(typeof(Guid), ref employeeID, "EmployeeID", value);
                OnPropertyChanged("EmployeeID", oldEmployeeID, EmployeeID);
            }
        }
        [DurationEditor(Editable=Editable.Hidden, Summary=Summary.Sum)]
        public TimeSpan Duration
        {
            // The setter is public, but any value written here is replaced the next time Start or
            // Finish changes.
            get { return GetValue(typeof(TimeSpan), ref duration, "Duration"); }
            set
            {
                if (TimeSpan.Equals(duration, value))
                    return;

                object oldDuration = Duration;
                SetValue(typeof(TimeSpan), ref duration, "Duration", value);
                OnPropertyChanged("Duration", oldDuration, Duration);
            }
        }
        [TextBoxEditor(Editable=Editable.Hidden)]
        public string Address
        {
            get { return GetValue(typeof(string), ref address, "Address"); }
            set
            {
                // Ordinal comparison, as for the other string properties.
                if (string.Equals(address, value, StringComparison.Ordinal))
                    return;

                object oldAddress = Address;
                SetValue(typeof(string), ref address, "Address", value);
                OnPropertyChanged("Address", oldAddress, Address);
            }
        }
        [TextBoxEditor(Editable=Editable.Hidden)]
        public string Gate
        {
            get { return GetValue(typeof(string), ref gate, "Gate"); }
            set
            {
                if (string.Equals(gate, value, StringComparison.Ordinal))
                    return;

                object oldGate = Gate;
                SetValue(typeof(string), ref gate, "Gate", value);
                OnPropertyChanged("Gate", oldGate, Gate);
            }
        }
        [LoggableProperty(Format = "dd MMM yy HH:mm")]
        [TimestampEditor]
        [EditorSequence(12)]
        public DateTime Posted
        {
            get { return GetValue(typeof(DateTime), ref posted, "Posted"); }
            set
            {
                // DateTime.Equals compares ticks, so only a different instant triggers the write
                // and notification.
                if (DateTime.Equals(posted, value))
                    return;

                object oldPosted = Posted;
                SetValue(typeof(DateTime), ref posted, "Posted", value);
                OnPropertyChanged("Posted", oldPosted, Posted);
            }
        }
        [NullEditor]
        [LoggableProperty]
        [RequiredColumn]
        public PostedStatus PostedStatus
        {
            get { return GetValue(typeof(PostedStatus), ref postedStatus, "PostedStatus"); }
            set
            {
                // Enum values compare by their underlying number; assigning the current status
                // raises nothing.
                if (postedStatus == value)
                    return;

                object oldPostedStatus = PostedStatus;
                SetValue(typeof(PostedStatus), ref postedStatus, "PostedStatus", value);
                OnPropertyChanged("PostedStatus", oldPostedStatus, PostedStatus);
            }
        }
        [NullEditor]
        public string PostedNote
        {
            get { return GetValue(typeof(string), ref postedNote, "PostedNote"); }
            set
            {
                if (string.Equals(postedNote, value, StringComparison.Ordinal))
                    return;

                object oldPostedNote = PostedNote;
                SetValue(typeof(string), ref postedNote, "PostedNote", value);
                OnPropertyChanged("PostedNote", oldPostedNote, PostedNote);
            }
        }
        [NullEditor]
        public string PostedReference
        {
            get { return GetValue(typeof(string), ref postedReference, "PostedReference"); }
            set
            {
                // Ordinal comparison; null and an empty string count as different values.
                if (string.Equals(postedReference, value, StringComparison.Ordinal))
                    return;

                object oldPostedReference = PostedReference;
                SetValue(typeof(string), ref postedReference, "PostedReference", value);
                OnPropertyChanged("PostedReference", oldPostedReference, PostedReference);
            }
        }
        [ChildEntity(typeof(TimeSheetDayFirstAssignment))]
        [Caption("First Assignment")]
        [EditorSequence("Assignments", 1)]
        public LightAssignmentLink DayFirstAssignment
        {
            get { return GetValue(typeof(LightAssignmentLink), ref dayFirstAssignment, "DayFirstAssignment"); }
            set
            {
                if (Equals(dayFirstAssignment, value))
                    return;

                // Unlike the link properties with obsolete aliases, this raises a single
                // notification under its own name.
                object oldDayFirstAssignment = DayFirstAssignment;
                SetValue(typeof(LightAssignmentLink), ref dayFirstAssignment, "DayFirstAssignment", value);
                OnPropertyChanged("DayFirstAssignment", oldDayFirstAssignment, DayFirstAssignment);
            }
        }
        [ChildEntity(typeof(TimeSheetDayLastAssignment))]
        [Caption("Last Assignment")]
        [EditorSequence("Assignments", 2)]
        public LightAssignmentLink DayLastAssignment
        {
            get { return GetValue(typeof(LightAssignmentLink), ref dayLastAssignment, "DayLastAssignment"); }
            set
            {
                if (Equals(dayLastAssignment, value))
                    return;

                // Single notification under DayLastAssignment; there is no alias to notify.
                object oldDayLastAssignment = DayLastAssignment;
                SetValue(typeof(LightAssignmentLink), ref dayLastAssignment, "DayLastAssignment", value);
                OnPropertyChanged("DayLastAssignment", oldDayLastAssignment, DayLastAssignment);
            }
        }
        /// <summary>
        /// Keeps the derived totals consistent after a time changes. The new total is finish minus
        /// start when finish is later, otherwise zero. For example, Start 08:15 with Finish 17:00
        /// gives Duration 08:45. Setting Finish to 08:15 or earlier gives zero, and Start 22:00
        /// with Finish 06:00 also gives zero because the subtraction never wraps past midnight.
        /// </summary>
        protected override void DoPropertyChanged(string name, object before, object after)
        {
            // Base handling runs first, so it sees the original change before the derived total is
            // written and notified.
            base.DoPropertyChanged(name, before, after);
            // The after value is unboxed as TimeSpan for the four matched names, so any other
            // boxed type throws InvalidCastException. A null name throws on name.Equals. Writes to
            // Duration or ApprovedDuration carry names that match no branch, so if they come back
            // here, nothing further is recomputed.
            if (name.Equals("Start"))
                Duration = (Finish > (TimeSpan) after) ? Finish.Subtract((TimeSpan) after) : new TimeSpan();
            else if (name.Equals("Finish"))
                Duration = ((TimeSpan) after > Start) ? ((TimeSpan) after).Subtract(Start) : new TimeSpan();
            else if (name.Equals("ApprovedStart"))
                ApprovedDuration = (ApprovedFinish > (TimeSpan) after) ? ApprovedFinish.Subtract((TimeSpan) after) : new TimeSpan();
            else if (name.Equals("ApprovedFinish"))
                ApprovedDuration = ((TimeSpan) after > ApprovedStart) ? ((TimeSpan)after).Subtract(ApprovedStart)  : new TimeSpan();
        }
        /// <summary>
        /// Fields are assigned directly rather than through the properties, so construction raises
        /// no change notifications and skips SetValue.
        /// </summary>
        public TimeSheet()
        {
            processed = DateTime.MinValue;
            approved = DateTime.MinValue;
            // Notes starts as an empty string rather than null; the other string fields keep their
            // default of null.
            notes = "";
        }
    }
}
