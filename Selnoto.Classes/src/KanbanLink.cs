/*
 * A link to a Kanban that carries its ID along with a set of Kanban fields. Every stored property
 * uses one guarded setter: it returns early when the value equals the backing field, reads the old
 * value through the getter, stores through SetValue, reads the new value, then raises
 * OnPropertyChanged under the property's name. Job, Employee and Manager each have an obsolete
 * twin whose getter forwards to them, and their setters raise change events under both names.
 * KanbanLookups lists Kanbans for selection: only those with no Closed date, showing ID, Number
 * and Title, ordered by Number.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class KanbanLink : EntityLink<Kanban>, IKanban
    {
        [NullEditor]
        public TimeSpan EstimatedTime
        {
            // The backing field is passed by ref so GetValue works on this property's own storage.
            get => GetValue<TimeSpan>(typeof(TimeSpan), ref _estimatedTime);
            set
            {
                // Assigning an equal TimeSpan returns here, so no change event is raised for a
                // no-op assignment.
                if (_estimatedTime == value)
                    return;

                // Old and new values are read through the getter rather than the field, so the
                // event carries whatever the getter reports before and after SetValue.
                object oldValue = EstimatedTime;
                SetValue(typeof(TimeSpan), ref _estimatedTime, value);
                object newValue = EstimatedTime;

                OnPropertyChanged(nameof(EstimatedTime), oldValue, newValue);
            }
        }
        /// <summary>
        /// Holds TimeSpan.Zero until assigned.
        /// </summary>
        private TimeSpan _estimatedTime;
        
        [NullEditor]
        public TimeSpan ActualTime
        {
            get => GetValue<TimeSpan>(typeof(TimeSpan), ref _actualTime);
            set
            {
                // Same early exit as EstimatedTime: an equal TimeSpan stores nothing and raises
                // nothing.
                if (_actualTime == value)
                    return;

                object oldValue = ActualTime;
                SetValue(typeof(TimeSpan), ref _actualTime, value);
                object newValue = ActualTime;

                OnPropertyChanged(nameof(ActualTime), oldValue, newValue);
            }
        }
        private TimeSpan _actualTime;
        
        /// <summary>
        /// The lookup editor on ID is bound to Kanban, with the paths Job.ID, Job.JobNumber and
        /// Job.Name passed as they stand.
        /// </summary>
        [LookupEditor(typeof(Kanban), "Job.ID", "Job.JobNumber", "Job.Name")]
        public override Guid ID
        {
            get => GetValue<Guid>(typeof(Guid), ref _id);
            set
            {
                // Guid equality guard. A link that was never assigned holds Guid.Empty.
                if (_id == value)
                    return;

                object oldValue = ID;
                SetValue(typeof(Guid), ref _id, value);
                object newValue = ID;

                OnPropertyChanged(nameof(ID), oldValue, newValue);
            }
        }
        private Guid _id;

        /// <summary>
        /// Read-only in the editor. KanbanLookups also shows Title in its columns.
        /// </summary>
        [TextBoxEditor(Editable = Editable.ReadOnly)]
        public string Title
        {
            get => GetValue<string>(typeof(string), ref _title);
            set
            {
                // Static string.Equals is ordinal and accepts nulls. Setting null over null exits
                // here, but null and the empty string differ, so swapping one for the other raises
                // a change.
                if (string.Equals(_title,value))
                    return;

                object oldValue = Title;
                SetValue(typeof(string), ref _title, value);
                object newValue = Title;

                OnPropertyChanged(nameof(Title), oldValue, newValue);
            }
        }
        private string _title;

        [NullEditor]
        public JobLink Job
        {
            get => GetValue<JobLink>(typeof(JobLink), ref _job);
            set
            {
                // Equals(object, object) returns true when both are null and otherwise defers to
                // JobLink's own Equals.
                if (Equals(_job, value))
                    return;

                // Both olds are captured before SetValue. Because the JobLink getter returns Job,
                // oldJob and oldValue hold the same link.
                object oldJob = Job;
                object oldValue = JobLink;
                SetValue(typeof(JobLink), ref _job, value);
                object newValue = JobLink;

                // The JobLink event is raised before the Job event, so listeners bound to the
                // obsolete name are notified first.
                OnPropertyChanged(nameof(JobLink), oldValue, newValue);
                OnPropertyChanged(nameof(Job), oldJob, Job);
            }
        }
        private JobLink _job;
        
        [NullEditor]
        [Obsolete("Replaced with Job")]
        [ObsoleteProperty("Job")]
        public JobLink JobLink
        {
            // The getter has no field of its own; it reads Job, so both names expose one stored
            // link.
            get => Job;
            set
            {
                if (Equals(JobLink, value))
                    return;

                object oldValue = JobLink;
                object newValue = JobLink;

                OnPropertyChanged(nameof(JobLink), oldValue, newValue);
            }
        }

        [NullEditor]
        public int Attachments
        {
            // An int defaulting to 0 until assigned.
            get => GetValue<int>(typeof(int), ref _attachments);
            set
            {
                if (_attachments == value)
                    return;

                object oldValue = Attachments;
                SetValue(typeof(int), ref _attachments, value);
                object newValue = Attachments;

                OnPropertyChanged(nameof(Attachments), oldValue, newValue);
            }
        }
        private int _attachments;

        [NullEditor]
        public KanbanStatus Status
        {
            get => GetValue<KanbanStatus>(typeof(KanbanStatus), ref _status);
            set
            {
                // Status uses == on the stored value. Equal values store nothing.
                if (_status == value)
                    return;

                object oldValue = Status;
                SetValue(typeof(KanbanStatus), ref _status, value);
                object newValue = Status;

                OnPropertyChanged(nameof(Status), oldValue, newValue);
            }
        }
        private KanbanStatus _status;
        
        [NullEditor]
        public bool Private
        {
            // Defaults to false until assigned.
            get => GetValue<bool>(typeof(bool), ref _private);
            set
            {
                if (_private == value)
                    return;

                object oldValue = Private;
                SetValue(typeof(bool), ref _private, value);
                object newValue = Private;

                OnPropertyChanged(nameof(Private), oldValue, newValue);
            }
        }
        private bool _private;

        [NullEditor]
        public DateTime Closed
        {
            // Holds DateTime.MinValue until assigned. KanbanLookups treats that value as "not
            // closed".
            get => GetValue<DateTime>(typeof(DateTime), ref _closed);
            set
            {
                if (_closed == value)
                    return;

                object oldValue = Closed;
                SetValue(typeof(DateTime), ref _closed, value);
                object newValue = Closed;

                OnPropertyChanged(nameof(Closed), oldValue, newValue);
            }
        }
        private DateTime _closed;

        /// <summary>
        /// Read-only in the editor, like DueDate and Number.
        /// </summary>
        [DateTimeEditor(Editable = Editable.ReadOnly)]
        public DateTime Completed
        {
            get => GetValue<DateTime>(typeof(DateTime), ref _completed);
            set
            {
                if (_completed == value)
                    return;

                object oldValue = Completed;
                SetValue(typeof(DateTime), ref _completed, value);
                object newValue = Completed;

                OnPropertyChanged(nameof(Completed), oldValue, newValue);
            }
        }
        private DateTime _completed;

        [NullEditor]
        public string Description
        {
            // The backing field is _descriptionEx, not _description; the getter, setter and guard
            // all use it consistently.
            get => GetValue<string>(typeof(string), ref _descriptionEx);
            set
            {
                if (string.Equals(_descriptionEx, value))
                    return;

                object oldValue = Description;
                SetValue(typeof(string), ref _descriptionEx, value);
                object newValue = Description;

                OnPropertyChanged(nameof(Description), oldValue, newValue);
            }
        }
        private string _descriptionEx;

        [DateTimeEditor(Editable = Editable.ReadOnly)]
        public DateTime DueDate
        {
            // Read-only in the editor. It holds DateTime.MinValue until assigned.
            get => GetValue<DateTime>(typeof(DateTime), ref _dueDate);
            set
            {
                if (_dueDate == value)
                    return;

                object oldValue = DueDate;
                SetValue(typeof(DateTime), ref _dueDate, value);
                object newValue = DueDate;

                OnPropertyChanged(nameof(DueDate), oldValue, newValue);
            }
        }
        private DateTime _dueDate;
        
        /// <summary>
        /// Carries no editor attribute, unlike most properties here.
        /// </summary>
        public EmployeeLink Employee
        {
            get => GetValue<EmployeeLink>(typeof(EmployeeLink), ref _employee);
            set
            {
                if (Equals(_employee, value))
                    return;

                // Same two-name pattern as Job. EmployeeLink reads through Employee, so
                // oldEmployee and oldValue are the same link. The EmployeeLink event is raised
                // before the Employee event.
                object oldEmployee = Employee;
                object oldValue = EmployeeLink;
                SetValue(typeof(EmployeeLink), ref _employee, value);
                object newValue = EmployeeLink;

                OnPropertyChanged(nameof(EmployeeLink), oldValue, newValue);
                OnPropertyChanged(nameof(Employee), oldEmployee, Employee);
            }
        }
        private EmployeeLink _employee;
        
        [NullEditor]
        [Obsolete("Replaced with Employee")]
        [ObsoleteProperty("Employee")]
        public EmployeeLink EmployeeLink
        {
            // The getter forwards to Employee and keeps no field of its own.
            get => Employee;
            set
            {
                if (Equals(EmployeeLink, value))
                    return;

                object oldValue = EmployeeLink;
                object newValue = EmployeeLink;

                OnPropertyChanged(nameof(EmployeeLink), oldValue, newValue);
            }
        }

        public EmployeeLink Manager
        {
            get => GetValue<EmployeeLink>(typeof(EmployeeLink), ref _manager);
            set
            {
                if (Equals(_manager, value))
                    return;

                // Same two-name pattern as Job and Employee: ManagerLink is notified first, then
                // Manager.
                object oldManager = Manager;
                object oldValue = ManagerLink;
                SetValue(typeof(EmployeeLink), ref _manager, value);
                object newValue = ManagerLink;

                OnPropertyChanged(nameof(ManagerLink), oldValue, newValue);
                OnPropertyChanged(nameof(Manager), oldManager, Manager);
            }
        }
        private EmployeeLink _manager;

        [NullEditor]
        [Obsolete("Replaced with Manager")]
        [ObsoleteProperty("Manager")]
        public EmployeeLink ManagerLink
        {
            // The getter forwards to Manager.
            get => Manager;
            set
            {
                if (Equals(ManagerLink, value))
                    return;

                object oldValue = ManagerLink;
                object newValue = ManagerLink;

                OnPropertyChanged(nameof(ManagerLink), oldValue, newValue);
            }
        }

        [NullEditor]
        public string[] Notes
        {
            get => GetValue(typeof(string[]), ref _notes);
            set
            {
                // Arrays compare by reference here. A new array with the same strings still counts
                // as a change and raises an event, while mutating the stored array in place raises
                // none.
                if (Equals(_notes, value))
                    return;

                object oldValue = Notes;
                SetValue(typeof(string[]), ref _notes, value);
                object newValue = Notes;

                OnPropertyChanged(nameof(Notes), oldValue, newValue);
            }
        }
        /// <summary>
        /// Starts as an empty array rather than null.
        /// </summary>
        private string[] _notes = Array.Empty<string>();

        [IntegerEditor(Editable = Editable.ReadOnly)]
        public int Number
        {
            get => GetValue<int>(typeof(int), ref _number);
            set
            {
                if (_number == value)
                    return;

                object oldValue = Number;
                SetValue(typeof(int), ref _number, value);
                object newValue = Number;

                OnPropertyChanged(nameof(Number), oldValue, newValue);
            }
        }
        private int _number;

        [NullEditor]
        public string Summary
        {
            get => GetValue<string>(typeof(string), ref _summary);
            set
            {
                // Same ordinal, null-aware comparison as Title.
                if (string.Equals(_summary, value))
                    return;

                object oldValue = Summary;
                SetValue(typeof(string), ref _summary, value);
                object newValue = Summary;

                OnPropertyChanged(nameof(Summary), oldValue, newValue);
            }
        }
        private string _summary;

        [NullEditor]
        public KanbanTypeLink Type
        {
            get => GetValue<KanbanTypeLink>(typeof(KanbanTypeLink), ref _type);
            set
            {
                // Compared with Equals, so two null types are equal and store nothing.
                if (Equals(_type, value))
                    return;

                object oldValue = Type;
                SetValue(typeof(KanbanTypeLink), ref _type, value);
                object newValue = Type;

                OnPropertyChanged(nameof(Type), oldValue, newValue);
            }
        }
        private KanbanTypeLink _type;

        [NullEditor]
        public bool Locked
        {
            get => GetValue<bool>(typeof(bool), ref _locked);
            set
            {
                // Equal bool values exit before SetValue.
                if (_locked == value)
                    return;

                object oldValue = Locked;
                SetValue(typeof(bool), ref _locked, value);
                object newValue = Locked;

                OnPropertyChanged(nameof(Locked), oldValue, newValue);
            }
        }
        private bool _locked;


        [NullEditor]
        [Obsolete]
        public string Category
        {
            get => GetValue<string>(typeof(string), ref _category);
            set
            {
                if (string.Equals(_category, value))
                    return;

                object oldValue = Category;
                SetValue(typeof(string), ref _category, value);
                object newValue = Category;

                OnPropertyChanged(nameof(Category), oldValue, newValue);
            }
        }
        private string _category;

        [NullEditor]
        public KanbanPriorityLink Priority
        {
            get => GetValue<KanbanPriorityLink>(typeof(KanbanPriorityLink), ref _priority);
            set
            {
                // Same Equals guard as Type: an equal or both-null priority link exits early.
                if (Equals(_priority, value))
                    return;

                object oldValue = Priority;
                SetValue(typeof(KanbanPriorityLink), ref _priority, value);
                object newValue = Priority;

                OnPropertyChanged(nameof(Priority), oldValue, newValue);
            }
        }
        private KanbanPriorityLink _priority;
    }

    public class KanbanLookups : EntityLookup<Kanban>
    {
        /// <summary>
        /// Columns shown when choosing a Kanban: ID, Number and Title.
        /// </summary>
        public override Columns<Kanban> DefineColumns()
        {
            return Columns.None<Kanban>().Add(x => x.ID, x => x.Number, x => x.Title);
        }

        public override Filter<Kanban> DefineFilter()
        {
            // DateTime.MinValue is the default DateTime, so a Kanban whose Closed was never set
            // appears here. Setting Closed to any real date drops it from the lookup.
            return Filter<Kanban>.Where(x => x.Closed).IsEqualTo(DateTime.MinValue);
        }

        public override SortOrder<Kanban> DefineSortOrder()
        {
            // Sorted by Number, so Kanbans appear in numbering order.
            return new SortOrder<Kanban>(x => x.Number);
        }
    }
}
