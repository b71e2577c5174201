/*
 * Two link classes hold a copy of a document-set milestone's fields: a full one, and a lighter one
 * that leaves out the document set and the notes. Both point at a JobDocumentSetMileStone through
 * EntityLink and implement IJobDocumentSetMileStone and IDataEntryInstance, so either can be used
 * where those interfaces are expected. Every property except ID keeps its value in a private
 * backing field written through SetProperty. ID is stored by the base class through GetValue and
 * SetValue and raises its own change notification. Attributes on each property choose its editor
 * and its place in the editor order.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class JobDocumentSetMileStoneLink : EntityLink<JobDocumentSetMileStone>, IJobDocumentSetMileStone, IDataEntryInstance
    {
        [NullEditor]
        public override Guid ID { get => GetValue<Guid>(); 
            set
            {
                // ID is read before SetValue so that the notification carries both the previous
                // value and the newly stored one; reading it after SetValue would pass the new
                // value twice.
                var old = ID;
                SetValue(value);
                OnPropertyChanged(nameof(ID), old, ID);
            }
        }

        
        /// <summary>
        /// Reference to the owning document set; the light variant below has no such property.
        /// </summary>
        [NullEditor]
        public JobDocumentSetLink DocumentSet { get => _DocumentSet; set => SetProperty(ref _DocumentSet, value); }
        private JobDocumentSetLink _DocumentSet;
        
        [EditorSequence(1)]
        public JobDocumentSetMileStoneTypelink Type { get => _Type; set => SetProperty(ref _Type, value); }
        private JobDocumentSetMileStoneTypelink _Type;

        [CodeEditor(Visible = Visible.Never, Editable = Editable.Always)]
        [EditorSequence(2)]
        public string Revision { get => _Revision; set => SetProperty(ref _Revision, value); }
        private string _Revision;
        
        [EnumLookupEditor(typeof(JobDocumentSetMileStoneStatus), Editable = Editable.Always)]
        [EditorSequence(3)]
        public JobDocumentSetMileStoneStatus Status { get => _Status; set => SetProperty(ref _Status, value); }
        /// <summary>
        /// New links start as NotStarted, not as the enum's zero value.
        /// </summary>
        private JobDocumentSetMileStoneStatus _Status = JobDocumentSetMileStoneStatus.NotStarted;

        /// <summary>
        /// Unassigned dates here and in Submitted, Expected, Closed and DataEntered stay at
        /// default(DateTime), which is DateTime.MinValue, so code that asks whether a date was set
        /// has to compare against that value.
        /// </summary>
        [EditorSequence(4)]
        [DateTimeEditor(Editable = Editable.ReadOnly)]
        public DateTime Due { get => _Due; set => SetProperty(ref _Due, value); }
        private DateTime _Due;

        /// <summary>
        /// Obsolete with its error flag set to true makes any compiled reference to Issued a build
        /// error, so new code has to use Submitted; the property and its field still remain on the
        /// type.
        /// </summary>
        [NullEditor]
        [Obsolete("Replaced with Submitted", true)]
        public DateTime Issued { get => _Issued; set => SetProperty(ref _Issued, value); }
        private DateTime _Issued;

        [EditorSequence(5)]
        [NotesEditor]
        public string?[] Notes { get => _Notes; set => SetProperty(ref _Notes, value); }
        /// <summary>
        /// Starts as an empty array rather than null, so a new link's Notes can be enumerated
        /// without a null check unless something later assigns null.
        /// </summary>
        private string?[] _Notes = { };
        
        [EditorSequence(6)]
        [DateTimeEditor(Editable = Editable.ReadOnly)]
        public DateTime Submitted { get => _Submitted; set => SetProperty(ref _Submitted, value); }
        private DateTime _Submitted;

        [EditorSequence(7)]
        [DateTimeEditor(Editable = Editable.ReadOnly)]
        public DateTime Expected { get => _Expected; set => SetProperty(ref _Expected, value); }
        private DateTime _Expected;
        
        [EditorSequence(8)]
        [DateTimeEditor(Editable = Editable.ReadOnly)]
        public DateTime Closed { get => _Closed; set => SetProperty(ref _Closed, value); }
        private DateTime _Closed;

        [EditorSequence(9)]
        public EmployeeLink Employee { get => _Employee; set => SetProperty(ref _Employee, value); }
        private EmployeeLink _Employee;
        
        [NullEditor]
        public DateTime DataEntered { get => _DataEntered; set => SetProperty(ref _DataEntered, value); }
        private DateTime _DataEntered;
    }

    /// <summary>
    /// Same as JobDocumentSetMileStoneLink but without DocumentSet and Notes; the shared properties
    /// have the same names, types and defaults, so a change to one of them has to be copied to keep
    /// the two classes alike.
    /// </summary>
    public class LightJobDocumentSetMileStoneLink : EntityLink<JobDocumentSetMileStone>, IJobDocumentSetMileStone, IDataEntryInstance
    {
        [NullEditor]
        public override Guid ID { get => GetValue<Guid>(); 
            set
            {
                // Same read-old, set, then notify order as the full link's ID setter.
                var old = ID;
                SetValue(value);
                OnPropertyChanged(nameof(ID), old, ID);
            }
        }

        
        [EditorSequence(1)]
        public JobDocumentSetMileStoneTypelink Type { get => _Type; set => SetProperty(ref _Type, value); }
        private JobDocumentSetMileStoneTypelink _Type;

        [CodeEditor(Visible = Visible.Never, Editable = Editable.Always)]
        [EditorSequence(2)]
        public string Revision { get => _Revision; set => SetProperty(ref _Revision, value); }
        private string _Revision;
        
        [EnumLookupEditor(typeof(JobDocumentSetMileStoneStatus), Editable = Editable.Always)]
        [EditorSequence(3)]
        public JobDocumentSetMileStoneStatus Status { get => _Status; set => SetProperty(ref _Status, value); }
        /// <summary>
        /// Starts as NotStarted here too, matching the full link.
        /// </summary>
        private JobDocumentSetMileStoneStatus _Status = JobDocumentSetMileStoneStatus.NotStarted;

        [EditorSequence(4)]
        [DateTimeEditor(Editable = Editable.ReadOnly)]
        public DateTime Due { get => _Due; set => SetProperty(ref _Due, value); }
        private DateTime _Due;

        /// <summary>
        /// Obsolete as an error here as well, so any use fails to compile.
        /// </summary>
        [NullEditor]
        [Obsolete("Replaced with Submitted", true)]
        public DateTime Issued { get => _Issued; set => SetProperty(ref _Issued, value); }
        private DateTime _Issued;
        
        [EditorSequence(5)]
        [DateTimeEditor(Editable = Editable.ReadOnly)]
        public DateTime Submitted { get => _Submitted; set => SetProperty(ref _Submitted, value); }
        private DateTime _Submitted;

        [EditorSequence(6)]
        [DateTimeEditor(Editable = Editable.ReadOnly)]
        public DateTime Expected { get => _Expected; set => SetProperty(ref _Expected, value); }
        private DateTime _Expected;
        
        [EditorSequence(7)]
        [DateTimeEditor(Editable = Editable.ReadOnly)]
        public DateTime Closed { get => _Closed; set => SetProperty(ref _Closed, value); }
        private DateTime _Closed;

        [EditorSequence(6)]
        public EmployeeLink Employee { get => _Employee; set => SetProperty(ref _Employee, value); }
        private EmployeeLink _Employee;
        
        [NullEditor]
        public DateTime DataEntered { get => _DataEntered; set => SetProperty(ref _DataEntered, value); }
        private DateTime _DataEntered;
    }

    
}
