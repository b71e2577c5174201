/*
 * Defines the picking list record. It holds the job and scope, the requester, the due date, the
 * destination and notes, and fulfilment details such as assignee, boxes, taker, and stock-update
 * and archive times. Every setter follows one pattern: return if the backing field already equals
 * the value, read the old value through the getter, store through SetValue, and raise
 * OnPropertyChanged only if the getter now returns something different. The static constructor
 * ties JobScope to the job's default scope. JobScopeLookup limits scope choices to approved scopes
 * of the list's job, and Documents is a formula that counts linked PickingListDocument rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ObmeLor.Core;
using System.Linq.Expressions;



namespace Selnoto.Classes
{
    [UserTracking(typeof(StockMovement))]
    [Caption("Picking List")]
    public class PickingList : Entity, IPickingList, IRemotable, IPersistent, INumericAutoIncrement<PickingList>, ILicense<ProjectManagementLicense>, IJobScopedItem
    {
        private DeliveryLink _Delivery;
        private int _Documents;
        private int _Number;
        private string _Title;
        private JobLink _Job;
        private JobScopeLink _JobScope;
        private EmployeeLink _RequestedBy;
        private string _Request;
        private DateTime _Due;
        private PickingListDestinationLink _Destination;
        private string[] _Notes;
        private EmployeeLink _Employee;
        private DateTime _Filled;
        private int _Boxes;
        private EmployeeLink _TakenBy;
        private DateTime _StockUpdated;
        private DateTime _Archived;

        /// <summary>
        /// Runs once, before the type is first used, and registers a linked property that pairs
        /// Job.DefaultScope, matched on its ID, with this list's JobScope.ID.
        /// </summary>
        static PickingList()
        {
            LinkedProperties.Register<PickingList, JobScopeLink, Guid>(x => x.Job.DefaultScope, x => x.ID, x => x.JobScope.ID, null);
        }

        /// <summary>
        /// Starts Archived at DateTime.MinValue and Notes at an empty array, so a new list has no
        /// null Notes to guard against; the Notes setter can still assign null later.
        /// </summary>
        public PickingList()
        {
            Archived = DateTime.MinValue;
            Notes = Array.Empty<string>();
        }

        /// <summary>
        /// Builds the formula behind Documents: a count of PickingListDocument IDs whose Entity.ID
        /// equals this list's ID, so a list with three linked documents yields 3.
        /// </summary>
        private class DocumentsAggregate : ComplexFormulaGenerator<PickingList, int>
        {
            public override IComplexFormulaNode<PickingList, int> GetFormula()
            {
                return Count<PickingListDocument, Guid>(x => x.Property(x => x.ID))
                    .WithLink(x => x.Entity.ID, x => x.ID);
            }
        }

        /// <summary>
        /// Filled by DocumentsAggregate rather than typed in, since NullEditor gives it no editor.
        /// </summary>
        [ComplexFormula(typeof(DocumentsAggregate))]
        [NullEditor]
        public int Documents
        {
            get => GetValue(ref _Documents);
            set
            {
                // Compares the backing field, not the getter, before doing any work; an equal
                // value returns at once and raises no change event.
                if (_Documents == value)
                    return;
                // Reads the old value through the getter and compares it again after SetValue, so
                // the event fires only if the value the getter returns has actually changed.
                var old = Documents;
                SetValue(ref _Documents, value);
                if (old != Documents)
                    OnPropertyChanged("Documents", old, Documents);
            }
        }

        /// <summary>
        /// The auto-increment contract: Number is the field it drives, no filter is supplied, and
        /// AutoIncrementDefault returns 1.
        /// </summary>
        public Expression<Func<PickingList, int>> AutoIncrementField() => x => x.Number;

        public Filter<PickingList> AutoIncrementFilter() => null;

        public int AutoIncrementDefault() => 1;

        /// <summary>
        /// Disabled in the editor, so users see the auto-incremented number but cannot type it.
        /// </summary>
        [EditorSequence(1), IntegerEditor(Editable = Editable.Disabled)]
        public int Number
        {
            get { return GetValue(ref _Number); }
            set
            {
                if (_Number == value)
                    return;
                var old = Number;
                SetValue(ref _Number, value);
                if (old != Number)
                    OnPropertyChanged("Number", old, Number);
            }
        }
        /// <summary>
        /// Overridden only to attach editor attributes: it keeps the base value, places Created
        /// second and hides it.
        /// </summary>
        [EditorSequence(2), DateEditor(Editable = Editable.Hidden)]
        public override DateTime Created => base.Created;

        [EditorSequence(3), TextBoxEditor]
        public string Title
        {
            get { return GetValue(ref _Title); }
            set
            {
                // Strings compare by value, so assigning equal text raises no event.
                if (Equals(_Title, value))
                    return;
                var old = Title;
                SetValue(ref _Title, value);
                if (old != Title)
                    OnPropertyChanged("Title", old, Title);
            }
        }

        /// <summary>
        /// Required, with DeleteAction.SetNull, unlike JobScope and Delivery, which use Cascade.
        /// </summary>
        [EditorSequence(4)]
        [RequiredColumn]
        [EntityRelationship(DeleteAction.SetNull)]
        public JobLink Job
        {
            get { return GetValue(ref _Job); }
            set
            {
                if (Equals(_Job, value))
                    return;
                var old = Job;
                SetValue(ref _Job, value);
                if (old != Job)
                    OnPropertyChanged("Job", old, Job);
            }
        }

        /// <summary>
        /// Supplies the lookup for JobScope, narrowed by the picking list's job.
        /// </summary>
        private class JobScopeLookup : LookupDefinitionGenerator<JobScope, PickingList>
        {
            public override Filter<JobScope> DefineFilter(PickingList[] items)
            {
                // Builds a filter only when exactly one list is passed; a null array, an empty
                // array or a multi-selection all fall back to Filter.None. For a single list on
                // job X, the filter keeps only scopes of job X whose Status.Approved is true.
                var picking = items is { Length: 1 } ? items[0] : null;
                return picking != null ? Filter<JobScope>.Where(x => x.Job.ID).IsEqualTo(picking.Job.ID).And(x => x.Status.Approved).IsEqualTo(true) : Filter.None<JobScope>();
            }

            /// <summary>
            /// Declares Job.ID as the column DefineFilter reads, so that value is loaded on the
            /// items it receives.
            /// </summary>
            public override Columns<PickingList> DefineFilterColumns() => Columns.None<PickingList>().Add(x => x.Job.ID);
        }
        [LookupDefinition(typeof(JobScopeLookup))]
        [EditorSequence(5)]
        [EntityRelationship(DeleteAction.Cascade)]
        public JobScopeLink JobScope
        {
            get { return GetValue(ref _JobScope); }
            set
            {
                if (Equals(_JobScope, value))
                    return;
                var old = JobScope;
                SetValue(ref _JobScope, value);
                if (old != JobScope)
                    OnPropertyChanged("JobScope", old, JobScope);
            }
        }

        [EditorSequence(6)]
        public EmployeeLink RequestedBy
        {
            get { return GetValue(ref _RequestedBy); }
            set
            {
                if (Equals(_RequestedBy, value))
                    return;
                var old = RequestedBy;
                SetValue(ref _RequestedBy, value);
                if (old != RequestedBy)
                    OnPropertyChanged("RequestedBy", old, RequestedBy);
            }
        }

        [EditorSequence(7)]
        [MemoEditor()]
        public string Request
        {
            get { return GetValue(ref _Request); }
            set
            {
                if (Equals(_Request, value))
                    return;
                var old = Request;
                SetValue(ref _Request, value);
                if (old != Request)
                    OnPropertyChanged("Request", old, Request);
            }
        }

        [EditorSequence(8)]
        [DateTimeEditor]
        public DateTime Due
        {
            get { return GetValue(ref _Due); }
            set
            {
                if (Equals(_Due, value))
                    return;
                var old = Due;
                SetValue(ref _Due, value);
                if (old != Due)
                    OnPropertyChanged("Due", old, Due);
            }
        }
        [EditorSequence(9)]
        public PickingListDestinationLink Destination
        {
            get => GetValue(ref _Destination);
            set
            {
                if (Equals(_Destination, value))
                    return;
                var old = Destination;
                SetValue(ref _Destination, value);
                if (old != Destination)
                    OnPropertyChanged(nameof(Destination), old, Destination);
            }
        }
        [EditorSequence("Notes", 1)]
        [NotesEditor]
        public string[] Notes
        {
            get => GetValue(ref _Notes);
            set
            {
                // Arrays compare by reference, so assigning a new array with the same lines still
                // counts as a change and raises OnPropertyChanged.
                if (Equals(_Notes, value))
                    return;
                var old = Notes;
                SetValue(ref _Notes, value);
                if (old != Notes)
                    OnPropertyChanged(nameof(Notes), old, Notes);
            }
        }

        /// <summary>
        /// Opens the Fulfilment group; it is captioned Assigned To and is separate from TakenBy.
        /// </summary>
        [EditorSequence("Fulfilment", 1)]
        [Caption("Assigned To")]
        public EmployeeLink Employee
        {
            get { return GetValue(ref _Employee); }
            set
            {
                if (Equals(_Employee, value))
                    return;
                var old = Employee;
                SetValue(ref _Employee, value);
                if (old != Employee)
                    OnPropertyChanged("Employee", old, Employee);
            }

        }

        [EditorSequence("Fulfilment", 2)]
        [TimestampEditor]
        public DateTime Filled
        {
            get { return GetValue(ref _Filled); }
            set
            {
                if (Equals(_Filled, value))
                    return;
                var old = Filled;
                SetValue(ref _Filled, value);
                if (old != Filled)
                    OnPropertyChanged("Filled", old, Filled);
            }
        }

        [EditorSequence("Fulfilment", 3)]
        [IntegerEditor]
        public int Boxes
        {
            get { return GetValue(ref _Boxes); }
            set
            {
                if (_Boxes == value)
                    return;
                var old = Boxes;
                SetValue(ref _Boxes, value);
                if (old != Boxes)
                    OnPropertyChanged("Boxes", old, Boxes);
            }
        }

        [EditorSequence("Fulfilment", 4)]
        [LoggableProperty]
        [RequiredColumn]
        public EmployeeLink TakenBy
        {
            get { return GetValue(ref _TakenBy); }
            set
            {
                if (Equals(_TakenBy, value))
                    return;
                var old = TakenBy;
                SetValue(ref _TakenBy, value);
                if (old != TakenBy)
                    OnPropertyChanged("TakenBy", old, TakenBy);
            }
        }

        /// <summary>
        /// Shown in the editor but not editable there.
        /// </summary>
        [EditorSequence("Fulfilment", 5)]
        [TimestampEditor(Editable = Editable.Disabled)]
        public DateTime StockUpdated
        {
            get { return GetValue(ref _StockUpdated); }
            set
            {
                if (Equals(_StockUpdated, value))
                    return;
                var old = StockUpdated;
                SetValue(ref _StockUpdated, value);
                if (old != StockUpdated)
                    OnPropertyChanged("StockUpdated", old, StockUpdated);
            }
        }
        /// <summary>
        /// Logged and not editable in the editor; a new list starts at DateTime.MinValue from the
        /// constructor.
        /// </summary>
        [EditorSequence("Fulfilment", 6)]
        [TimestampEditor(Editable = Editable.Disabled)]
        [LoggableProperty]
        public DateTime Archived
        {
            get { return GetValue(ref _Archived); }
            set
            {
                if (Equals(_Archived, value))
                    return;
                DateTime old = Archived;
                SetValue(ref _Archived, value);
                if (old != Archived)
                    OnPropertyChanged("Archived", old, Archived);
            }
        }

        /// <summary>
        /// Formats as Number: Title (JobNumber - Name), e.g. "42: Pipe fittings (1005 - Fit-out)".
        /// Job is dereferenced directly, so it must be non-null here.
        /// </summary>
        public override string ToString()
        {
            return $"{Number}: {Title} ({Job.JobNumber} - {Job.Name})";
        }

        //Delivery
        [NullEditor]
        [EntityRelationship(DeleteAction.Cascade)]
        [RequiredColumn]
        [LoggableProperty]
        public DeliveryLink Delivery
        {
            // Has no editor, but it is required, logged and cascades on delete like JobScope.
            get { return GetValue(ref _Delivery); }
            set
            {
                if (Equals(_Delivery, value))
                    return;
                var old = Delivery;
                SetValue(ref _Delivery, value);
                if (old != Delivery)
                    OnPropertyChanged("Delivery", old, Delivery);
            }
        }

    }
}
