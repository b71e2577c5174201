/*
 * Holds references to an assignment that other entities embed, in a full form and a read-only
 * light form. Every setter returns early when the value is unchanged, reads the old value, stores
 * the new one through SetValue and then raises a change event with the old and new values. The
 * full link keeps the obsolete LeaveRequestLink and JobLink names as read-through aliases of
 * LeaveRequest and Job. The real LeaveRequest and Job setters raise change events under both
 * names.
 */
using System;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Full assignment reference: the ID is chosen through an Assignment popup, while number, date,
    /// start and duration are hidden editors carried alongside it.
    /// </summary>
    public class AssignmentLink : EntityLink<Assignment>
    {
        private Guid fId;
        [PopupEditor(typeof(Assignment))]
        public override Guid ID
        {
            get { return GetValue<Guid>(nameof(ID), ref fId); }
            set
            {
                // Guid equality is by value, so writing the same ID again raises no change event.
                if (fId == value) return;
                // The old value is read before SetValue so the event can report both sides of the
                // change.
                var oldValue = ID;
                SetValue(nameof(ID), ref fId, value);
                OnPropertyChanged(nameof(ID), oldValue, ID);
            }
        }

        private int fNumber;
        [IntegerEditor(Editable = Editable.Hidden)]
        public int Number
        {
            get { return GetValue<int>(nameof(Number), ref fNumber); }
            set
            {
                if (fNumber == value) return;
                var oldValue = Number;
                SetValue(nameof(Number), ref fNumber, value);
                OnPropertyChanged(nameof(Number), oldValue, Number);
            }
        }

        private DateTime fDate;
        [DateTimeEditor(Editable = Editable.Hidden)]
        public DateTime Date
        {
            get { return GetValue<DateTime>(nameof(Date), ref fDate); }
            set
            {
                if (fDate == value) return;
                var oldValue = Date;
                SetValue(nameof(Date), ref fDate, value);
                OnPropertyChanged(nameof(Date), oldValue, Date);
            }
        }

        private TimeSpan fStart;
        [TimeOfDayEditor(Editable = Editable.Hidden)]
        public TimeSpan Start
        {
            get { return GetValue<TimeSpan>(nameof(Start), ref fStart); }
            set
            {
                // TimeSpan compares by ticks, so writing 90 minutes over an existing 01:30 counts
                // as unchanged and raises no event.
                if (fStart == value) return;
                var oldValue = Start;
                SetValue(nameof(Start), ref fStart, value);
                OnPropertyChanged(nameof(Start), oldValue, Start);
            }
        }

        private TimeSpan fDuration;
        [TimeOfDayEditor(Editable = Editable.Hidden)]
        public TimeSpan Duration
        {
            get { return GetValue<TimeSpan>(nameof(Duration), ref fDuration); }
            set
            {
                if (fDuration == value) return;
                var oldValue = Duration;
                SetValue(nameof(Duration), ref fDuration, value);
                OnPropertyChanged(nameof(Duration), oldValue, Duration);
            }
        }

        private LeaveRequestLink fLeaveRequest;
        [NullEditor]
        public LeaveRequestLink LeaveRequest
        {
            get { return GetValue<LeaveRequestLink>(nameof(LeaveRequest), ref fLeaveRequest); }
            set
            {
                // Static Equals handles null: Equals(null, null) is true and returns early, while
                // Equals(null, link) is false and goes on to store the link.
                if (Equals(fLeaveRequest, value)) return;
                
                // LeaveRequestLink reads LeaveRequest, so both are captured before and after the
                // store to give each name its own old and new value.
                var oldLeaveRequestLinkValue = LeaveRequestLink;
                var oldLeaveRequestValue = LeaveRequest;
                SetValue(nameof(LeaveRequest), ref fLeaveRequest, value);
                var newLeaveRequestLinkValue = LeaveRequestLink;
                var newLeaveRequestValue = LeaveRequest;
                // The alias event fires before the LeaveRequest event, so listeners on the
                // obsolete name see the change first.
                OnPropertyChanged(nameof(LeaveRequestLink), oldLeaveRequestLinkValue, newLeaveRequestLinkValue);
                OnPropertyChanged(nameof(LeaveRequest), oldLeaveRequestValue, newLeaveRequestValue);
                
            }
        }
        
        /// <summary>
        /// Obsolete alias that ObsoleteProperty maps to LeaveRequest; it has no backing field of
        /// its own.
        /// </summary>
        [NullEditor]
        [Obsolete("Replaced with LeaveRequest")]
        [ObsoleteProperty(nameof(LeaveRequest))]
        public LeaveRequestLink LeaveRequestLink
        {
            // Reads through LeaveRequest, so both names return the same link.
            get => LeaveRequest;
            set
            {
                if (Equals(LeaveRequestLink, value)) return;
                var oldValue = LeaveRequestLink;
                OnPropertyChanged(nameof(LeaveRequestLink), oldValue, LeaveRequestLink);
                
            }
        }
        
        /// <summary>
        /// Backs Job despite its name; JobLink has no field and reads this value through Job.
        /// </summary>
        private JobLink fJobLink;
        [NullEditor]
        public JobLink Job
        {
            get { return GetValue<JobLink>(nameof(Job), ref fJobLink); }
            set
            {
                if (Equals(fJobLink, value)) return;
                
                // Same two-name pattern as LeaveRequest: JobLink mirrors Job, so both events carry
                // matching old and new links.
                var oldJobLinkValue = JobLink;
                var oldJobValue = Job;
                SetValue(nameof(Job), ref fJobLink, value);
                var newJobLinkValue = JobLink;
                var newJobValue = Job;
                OnPropertyChanged(nameof(JobLink), oldJobLinkValue, newJobLinkValue);
                OnPropertyChanged(nameof(Job), oldJobValue, newJobValue);
                
            }
        }
        
        [NullEditor]
        [Obsolete("Replaced with Job")]
        [ObsoleteProperty(nameof(Job))]
        public JobLink JobLink
        {
            get => Job;
            set
            {
                if (Equals(JobLink, value)) return;
                var oldValue = JobLink;
                OnPropertyChanged(nameof(JobLink), oldValue, JobLink);
                
            }
        }

        private JobScopeLink fJobScope;
        [NullEditor]
        public JobScopeLink JobScope
        {
            get { return GetValue<JobScopeLink>(nameof(JobScope), ref fJobScope); }
            set
            {
                // JobScope has no alias, so only one change event is raised.
                if (Equals(fJobScope, value)) return;
                var oldValue = JobScope;
                SetValue(nameof(JobScope), ref fJobScope, value);
                OnPropertyChanged(nameof(JobScope), oldValue, JobScope);
            }
        }
    }
    
    /// <summary>
    /// Read-only assignment reference for display: ID uses a NullEditor, and the shown fields are
    /// disabled editors ordered by EditorSequence from Number (1) to Completed (6).
    /// </summary>
    public class LightAssignmentLink : EntityLink<Assignment>
    {
        private Guid fId;
        [NullEditor]
        public override Guid ID
        {
            get { return GetValue<Guid>(nameof(ID), ref fId); }
            set
            {
                if (fId == value) return;
                var oldValue = ID;
                SetValue(nameof(ID), ref fId, value);
                OnPropertyChanged(nameof(ID), oldValue, ID);
            }
        }

        private int fNumber;

        [IntegerEditor(Editable = Editable.Disabled)]
        [EditorSequence(1)]
        public int Number
        {
            get { return GetValue<int>(nameof(Number), ref fNumber); }
            set
            {
                if (fNumber == value) return;
                var oldValue = Number;
                SetValue(nameof(Number), ref fNumber, value);
                OnPropertyChanged(nameof(Number), oldValue, Number);
            }
        }

        private DateTime fDate;
        /// <summary>
        /// Uses a date-only editor, unlike the hidden DateTimeEditor on the full link; Completed at
        /// sequence 6 uses a timestamp editor instead.
        /// </summary>
        [DateEditor(Editable = Editable.Disabled)]
        [EditorSequence(2)]
        public DateTime Date
        {
            get { return GetValue<DateTime>(nameof(Date), ref fDate); }
            set
            {
                if (fDate == value) return;
                var oldValue = Date;
                SetValue(nameof(Date), ref fDate, value);
                OnPropertyChanged(nameof(Date), oldValue, Date);
            }
        }
        
        private string fTitle;
        [TextBoxEditor(Editable = Editable.Disabled)]
        [EditorSequence(3)]
        public string Title
        {
            get { return GetValue<string>(nameof(Title), ref fTitle); }
            set
            {
                // String == compares text, so writing the same text again, or null over null,
                // raises no event.
                if (fTitle == value) return;
                var oldValue = Title;
                SetValue(nameof(Title), ref fTitle, value);
                OnPropertyChanged(nameof(Title), oldValue, Title);
            }
        }

        /// <summary>
        /// Booked and Actual are TimeBlock values compared with Equals, so change detection follows
        /// TimeBlock's own equality.
        /// </summary>
        private TimeBlock fBooked;

        [CoreTimeEditor(Editable = Editable.Disabled)]
        [EditorSequence(4)]
        public TimeBlock Booked
        {
            get { return GetValue<TimeBlock>(nameof(Booked), ref fBooked); }
            set
            {
                if (Equals(fBooked, value)) return;
                var oldValue = Booked;
                SetValue(nameof(Booked), ref fBooked, value);
                OnPropertyChanged(nameof(Booked), oldValue, Booked);
            }
        }
        
        
        private TimeBlock fActual;

        [CoreTimeEditor(Editable = Editable.Disabled)]
        [EditorSequence(5)]
        public TimeBlock Actual
        {
            get { return GetValue<TimeBlock>(nameof(Actual), ref fActual); }
            set
            {
                if (Equals(fActual, value)) return;
                var oldValue = Actual;
                SetValue(nameof(Actual), ref fActual, value);
                OnPropertyChanged(nameof(Actual), oldValue, Actual);
            }
        }
        
        private DateTime fCompleted;

        [TimestampEditor(Editable = Editable.Disabled)]
        [EditorSequence(6)]
        public DateTime Completed
        {
            get { return GetValue<DateTime>(nameof(Completed), ref fCompleted); }
            set
            {
                // DateTime == compares ticks only, not Kind, so a UTC and a local value with equal
                // ticks count as unchanged.
                if (fCompleted == value) return;
                var oldValue = Completed;
                SetValue(nameof(Completed), ref fCompleted, value);
                OnPropertyChanged(nameof(Completed), oldValue, Completed);
            }
        }

        /// <summary>
        /// Job, JobScope and Activity use NullEditor and have no EditorSequence, unlike the six
        /// ordered display fields.
        /// </summary>
        private JobLink fJob;
        [NullEditor]
        public JobLink Job
        {
            get { return GetValue<JobLink>(nameof(Job), ref fJob); }
            set
            {
                if (Equals(fJob, value)) return;
                var oldValue = Job;
                SetValue(nameof(Job), ref fJob, value);
                OnPropertyChanged(nameof(Job), oldValue, Job);
            }
        }
        
        private JobScopeLink fJobScope;
        [NullEditor]
        public JobScopeLink JobScope
        {
            get { return GetValue<JobScopeLink>(nameof(JobScope), ref fJobScope); }
            set
            {
                if (Equals(fJobScope, value)) return;
                var oldValue = JobScope;
                SetValue(nameof(JobScope), ref fJobScope, value);
                OnPropertyChanged(nameof(JobScope), oldValue, JobScope);
            }
        }

        /// <summary>
        /// Unlike the full link, the light link carries the assignment's activity but no leave
        /// request.
        /// </summary>
        private AssignmentActivityLink fActivity;
        [NullEditor]
        public AssignmentActivityLink Activity
        {
            get { return GetValue<AssignmentActivityLink>(nameof(Activity), ref fActivity); }
            set
            {
                if (Equals(fActivity, value)) return;
                var oldValue = Activity;
                SetValue(nameof(Activity), ref fActivity, value);
                OnPropertyChanged(nameof(Activity), oldValue, Activity);
            }
        }
    }
}
