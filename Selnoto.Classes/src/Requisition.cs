/*
 * Holds one job-linked picking record: an auto-incremented Number, job and job-scope links,
 * request details, and a group of fulfilment fields such as assignee, boxes and stock and archive
 * timestamps. Documents is not stored by the setter; its value comes from a formula that counts
 * RequisitionDocument rows pointing back at this record. JobScopeLookup narrows the JobScope
 * picker to approved scopes of the record's own Job. The static constructor registers a link
 * between Job.DefaultScope and JobScope.ID. Every property uses one setter pattern: return early
 * when unchanged, read the old value through the getter, call SetValue on the backing field, read
 * the new value, then raise OnPropertyChanged with both values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// User tracking is declared against StockMovement, and the entity takes part in
    /// auto-numbering, job scoping and the project management licence through its interfaces.
    /// </summary>
    [UserTracking(typeof(StockMovement))]
    [Caption("Picking List")]
    [Obsolete("Replaced with PickingList")]
    public class Requisition : Entity, IRemotable, IPersistent, IRequisition, INumericAutoIncrement<Requisition>, ILicense<ProjectManagementLicense>, IJobScopedItem
    {
        
        /// <summary>
        /// A required link to a delivery; because of the cascade relationship, deleting the
        /// delivery deletes this record, and changes to it are logged.
        /// </summary>
        [NullEditor]
        [RequiredColumn]
        [LoggableProperty]
        [EntityRelationship(DeleteAction.Cascade)]
        public DeliveryLink Delivery
        {
            get { return GetValue<DeliveryLink>(nameof(Delivery), ref delivery); }
            set
            {
                // Unchanged assignments return here, so no SetValue call and no change event
                // happen for them.
                if (Equals(delivery, value))
                    return;
                // The old and new values are read through the getter rather than the field, so the
                // change event carries whatever GetValue returns on each side of the write.
                var old = Delivery;
                SetValue(nameof(Delivery), ref delivery, value);
                var @new = Delivery;
                OnPropertyChanged(nameof(Delivery), old, @new);
            }
        }
        
        /// <summary>
        /// Counts RequisitionDocument IDs whose Entity.ID matches this record's ID; for example,
        /// three documents attached to this record give Documents = 3.
        /// </summary>
        private class DocumentsAggregate : ComplexFormulaGenerator<Requisition, int>
        {
            public override IComplexFormulaNode<Requisition, int> GetFormula()
            {
                return Count<RequisitionDocument,Guid>(c => c.Property(x => x.ID)).WithLink(x => x.Entity.ID, x => x.ID);
            }
        }

        /// <summary>
        /// Has no editor; its value comes from DocumentsAggregate rather than from user input.
        /// </summary>
        [NullEditor]
        [ComplexFormula(typeof(DocumentsAggregate))]
        public int Documents
        {
            get { return GetValue<int>(nameof(Documents), ref documents); }
            set
            {
                if (documents == value)
                    return;
                var old = Documents;
                SetValue(nameof(Documents), ref documents, value);
                var @new = Documents;
                OnPropertyChanged(nameof(Documents), old, @new);
            }
        }
        
        /// <summary>
        /// Names Number as the field the auto-increment contract fills in.
        /// </summary>
        public Expression<Func<Requisition, int>> AutoIncrementField() => x => x.Number;
        
        /// <summary>
        /// Returns no filter for the auto-increment contract.
        /// </summary>
        public Filter<Requisition>? AutoIncrementFilter() => null;
        
        /// <summary>
        /// Supplies 1 as the auto-increment default value.
        /// </summary>
        public int AutoIncrementDefault() => 1;

        /// <summary>
        /// Shown first but disabled, so users cannot type a number into the editor.
        /// </summary>
        [EditorSequence(1)]
        [IntegerEditor(Editable = Editable.Disabled)]
        public int Number
        {
            get { return GetValue<int>(nameof(Number), ref number); }
            set
            {
                if (number == value)
                    return;
                var old = Number;
                SetValue(nameof(Number), ref number, value);
                var @new = Number;
                OnPropertyChanged(nameof(Number), old, @new);
            }
        }

        /// <summary>
        /// Overridden only to attach editor attributes, which keep the inherited Created value
        /// hidden from editing.
        /// </summary>
        [EditorSequence(2)]
        [DateEditor(Editable = Editable.Hidden)]
        public override DateTime Created => base.Created;
        
        [EditorSequence(3)]
        [TextBoxEditor]
        public string Title
        {
            get { return GetValue<string>(nameof(Title), ref title); }
            set
            {
                // The comparison is ordinal, so a case-only edit such as "pipes" to "Pipes" counts
                // as a change and raises an event.
                if (string.Equals(title, value, StringComparison.Ordinal))
                    return;
                var old = Title;
                SetValue(nameof(Title), ref title, value);
                var @new = Title;
                OnPropertyChanged(nameof(Title), old, @new);
            }
        }

        /// <summary>
        /// A required job link; deleting the job sets this link to null instead of deleting the
        /// record.
        /// </summary>
        [EditorSequence(4)]
        [EntityRelationship(DeleteAction.SetNull)]
        [RequiredColumn]
        public JobLink Job
        {
            get => GetValue<JobLink>(nameof(Job), ref job);
            set
            {
                if (Equals(job, value))
                    return;
                var old = Job;
                SetValue(nameof(Job), ref job, value);
                var @new = Job;
                // JobLink's getter returns Job, so a change event is also raised under the JobLink
                // name for anything bound to that property.
                OnPropertyChanged(nameof(JobLink), old, @new);
                OnPropertyChanged(nameof(Job), old, @new);
            }
        }
        
        #region Deprecated Properties

        /// <summary>
        /// Kept only as an alias whose getter forwards to Job.
        /// </summary>
        [Obsolete("Replaced with Job")]
        [ObsoleteProperty("Job")]
        [NullEditor]
        public JobLink JobLink
        {
            get { return Job; }
            set
            {
                if (Equals(JobLink, value))
                    return;
                var old = JobLink;
                var @new = JobLink;
                OnPropertyChanged(nameof(JobLink), old, @new);
            }
        }

        #endregion

        /// <summary>
        /// Builds the filter for the JobScope picker from the requisition being edited.
        /// </summary>
        private class JobScopeLookup : LookupDefinitionGenerator<JobScope, Requisition>
        {
            public override Filter<JobScope> DefineFilter(Requisition[]? items)
            {
                // The list pattern matches only a single-element array, so null, empty or
                // multi-item selections all leave req null.
                Requisition? req = items is [var first] ? first : null;
                if (req != null)
                {
                    // Only scopes belonging to the same Job ID that also have Status.Approved set
                    // to true are offered.
                    return Filter<JobScope>.Where(x => x.Job.ID).IsEqualTo(req.Job.ID).And(x => x.Status.Approved).IsEqualTo(true);
                }
                // Without exactly one requisition to match against, the picker shows no scopes at
                // all.
                return Filter.None<JobScope>();
            }
            
            /// <summary>
            /// Declares Job.ID as the requisition column this filter reads.
            /// </summary>
            public override Columns<Requisition> DefineFilterColumns()
                => Columns.None<Requisition>().Add(x => x.Job.ID);
        }

        /// <summary>
        /// Deleting the linked job scope cascades to this record.
        /// </summary>
        [LookupDefinition(typeof(JobScopeLookup))]
        [EditorSequence(5)]
        [EntityRelationship(DeleteAction.Cascade)]
        public JobScopeLink JobScope
        {
            get => GetValue<JobScopeLink>(nameof(JobScope), ref jobScope);
            set
            {
                if (Equals(jobScope, value))
                    return;
                var old = JobScope;
                SetValue(nameof(JobScope), ref jobScope, value);
                var @new = JobScope;
                OnPropertyChanged(nameof(JobScope), old, @new);
            }
        }

        [EditorSequence(6)]
        public EmployeeLink? RequestedBy
        {
            get { return GetValue<EmployeeLink?>(nameof(RequestedBy), ref requestedBy); }
            set
            {
                if (Equals(requestedBy, value))
                    return;
                var old = RequestedBy;
                SetValue(nameof(RequestedBy), ref requestedBy, value);
                var @new = RequestedBy;
                OnPropertyChanged(nameof(RequestedBy), old, @new);
            }
        }
        
        /// <summary>
        /// Free-text request body shown in a memo editor; null is allowed.
        /// </summary>
        [EditorSequence(7)]
        [MemoEditor]
        public string? Request
        {
            get { return GetValue<string?>(nameof(Request), ref request); }
            set
            {
                if (string.Equals(request, value, StringComparison.Ordinal))
                    return;
                var old = Request;
                SetValue(nameof(Request), ref request, value);
                var @new = Request;
                OnPropertyChanged(nameof(Request), old, @new);
            }
        }
        
        [EditorSequence(8)]
        [DateTimeEditor]
        public DateTime Due
        {
            get { return GetValue<DateTime>(nameof(Due), ref due); }
            set
            {
                if (Equals(due, value))
                    return;
                var old = Due;
                SetValue(nameof(Due), ref due, value);
                var @new = Due;
                OnPropertyChanged(nameof(Due), old, @new);
            }
        }
        
        /// <summary>
        /// Optional link to a RequisitionDestination, chosen through that link's lookup editor.
        /// </summary>
        [EditorSequence(9)]
        public RequisitionDestinationLink? Destination
        {
            get { return GetValue<RequisitionDestinationLink?>(nameof(Destination), ref destination); }
            set
            {
                if (Equals(destination, value))
                    return;
                var old = Destination;
                SetValue(nameof(Destination), ref destination, value);
                var @new = Destination;
                OnPropertyChanged(nameof(Destination), old, @new);
            }
        }
        
        /// <summary>
        /// Placed first on a separate "Notes" editor page.
        /// </summary>
        [EditorSequence("Notes", 1)]
        [NotesEditor]
        public string[]? Notes
        {
            get => GetValue(nameof(Notes), ref notes);
            set
            {
                // For arrays, Equals compares references, so assigning a new array with the same
                // lines still counts as a change.
                if (Equals(notes, value))
                    return;
                var old = Notes;
                SetValue(nameof(Notes), ref notes, value);
                var @new = Notes;
                OnPropertyChanged(nameof(Notes), old, @new);
            }
        }
        
        /// <summary>
        /// Shown on the "Fulfilment" page under the caption "Assigned To".
        /// </summary>
        [EditorSequence("Fulfilment", 1)]
        [Caption("Assigned To")]
        public EmployeeLink? Employee
        {
            get => GetValue(nameof(Employee), ref employee);
            set
            {
                if (Equals(employee, value))
                    return;
                var old = Employee;
                SetValue(nameof(Employee), ref employee, value);
                var @new = Employee;
                OnPropertyChanged(nameof(Employee), old, @new);
            }
        }
        [EditorSequence("Fulfilment", 2)]
        [TimestampEditor]
        public DateTime Filled
        {
            get { return GetValue<DateTime>(nameof(Filled), ref filled); }
            set
            {
                if (Equals(filled, value))
                    return;
                var old = Filled;
                SetValue(nameof(Filled), ref filled, value);
                var @new = Filled;
                OnPropertyChanged(nameof(Filled), old, @new);
            }
        }
        
        /// <summary>
        /// Whole-number count of boxes filled, entered on the fulfilment page.
        /// </summary>
        [EditorSequence("Fulfilment", 3)]
        [IntegerEditor]
        public int Boxes
        {
            get => GetValue<int>(nameof(Boxes), ref boxes);
            set
            {
                if (boxes == value)
                    return;
                var old = Boxes;
                SetValue(nameof(Boxes), ref boxes, value);
                var @new = Boxes;
                OnPropertyChanged(nameof(Boxes), old, @new);
            }
        }
        
        /// <summary>
        /// Required and logged, so every change to who took the stock is recorded.
        /// </summary>
        [LoggableProperty]
        [EditorSequence("Fulfilment", 4)]
        [RequiredColumn]
        public EmployeeLink? TakenBy
        {
            get => GetValue<EmployeeLink?>(nameof(TakenBy), ref takenBy);
            set
            {
                if (Equals(takenBy, value))
                    return;
                var old = TakenBy;
                SetValue(nameof(TakenBy), ref takenBy, value);
                var @new = TakenBy;
                OnPropertyChanged(nameof(TakenBy), old, @new);
            }
        }
        
        /// <summary>
        /// Shown on the fulfilment page but disabled, so users cannot edit it.
        /// </summary>
        [EditorSequence("Fulfilment", 5)]
        [TimestampEditor(Editable = Editable.Disabled)]
        public DateTime StockUpdated
        {
            get => GetValue<DateTime>(nameof(StockUpdated), ref stockUpdated);
            set
            {
                if (Equals(stockUpdated, value))
                    return;
                var old = StockUpdated;
                SetValue(nameof(StockUpdated), ref stockUpdated, value);
                var @new = StockUpdated;
                OnPropertyChanged(nameof(StockUpdated), old, @new);
            }
        }
        
        /// <summary>
        /// Disabled in the editor and logged; the constructor starts it at DateTime.MinValue.
        /// </summary>
        [EditorSequence("Fulfilment", 6)]
        [TimestampEditor(Editable = Editable.Disabled)]
        [LoggableProperty]
        public DateTime Archived
        {
            get { return GetValue<DateTime>(nameof(Archived), ref archived); }
            set
            {
                if (Equals(archived, value))
                    return;
                var old = Archived;
                SetValue(nameof(Archived), ref archived, value);
                var @new = Archived;
                OnPropertyChanged(nameof(Archived), old, @new);
            }
        }

        /// <summary>
        /// For example, Number 12, Title "Pipes", job number "J100" and job name "Site A" give "12:
        /// Pipes (J100 - Site A)".
        /// </summary>
        public override string ToString()
        {
            return $"{Number}: {Title} ({Job.JobNumber} - {Job.Name})";
        }

        /// <summary>
        /// Runs once per type and registers a link from Job.DefaultScope, using its ID as the
        /// source, to JobScope.ID as the target.
        /// </summary>
        static Requisition()
        {
            LinkedProperties.Register<Requisition, JobScopeLink,Guid>(
                path: c => c.Job.DefaultScope,
                source: c => c.ID,
                target: c => c.JobScope.ID
            );
        }

        /// <summary>
        /// Starts Notes as an empty array rather than null and Archived at DateTime.MinValue.
        /// </summary>
        public Requisition()
        {
            archived = DateTime.MinValue;
            notes = Array.Empty<string>();
        }

        /// <summary>
        /// Backing fields that the properties pass by ref to GetValue and SetValue.
        /// </summary>
        private DeliveryLink? delivery;
        private int documents;
        private int number;
        private string? title;
        private JobLink job;
        private JobScopeLink jobScope;
        private EmployeeLink? requestedBy;
        private string? request;
        private DateTime due;
        private RequisitionDestinationLink? destination;
        private string[] notes;
        private EmployeeLink? employee;
        private DateTime filled;
        private int boxes;
        private EmployeeLink? takenBy;
        private DateTime stockUpdated;
        private DateTime archived;
    }
}
