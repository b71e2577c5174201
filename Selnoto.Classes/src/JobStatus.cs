/*
 * Defines the job status record, a link type that points at it and carries copies of its fields,
 * and the lookup used to pick one. Each setter returns early when the value is unchanged, so
 * SetValue runs only on a real change. The lookup uses the default-visible columns, adds no filter
 * of its own and orders statuses by Sequence.
 */
using System;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTracking(typeof(Job))] 
    public class JobStatus : Entity, IRemotable, IPersistent, IJobStatus, ILicense<ProjectManagementLicense>, IExportable, IImportable, IMergeable, ISequenceable
    {
        private string _code;

        [UniqueCodeEditor]
        [EditorSequence(1)]
        public string Code
        {
            get { return GetValue(ref _code); }
            // The comparison is ordinal, so a change in case alone still counts as a change and is
            // stored.
            set { if (string.Equals(_code, value, StringComparison.Ordinal)) return;
                SetValue(ref _code, value); }
        }

        private string _description;

        [TextBoxEditor(Visible=Visible.None)]
        [EditorSequence(2)]
        public string Description
        {
            get { return GetValue(ref _description); }
            set { if (string.Equals(_description, value, StringComparison.Ordinal)) return;
                SetValue(ref _description, value); }
        }

        private bool _active;

        [CheckBoxEditor(Visible=Visible.Optional)]
        [EditorSequence(3)]
        public bool Active
        {
            get { return GetValue(ref _active); }
            set { if(_active == value) return;
                SetValue(ref _active, value); }
        }
        
        
        private bool _default;

        [CheckBoxEditor(Visible=Visible.Optional)]
        [EditorSequence(4)]
        public bool Default
        {
            get { return GetValue(ref _default); }
            set { if(_default == value) return;
                SetValue(ref _default, value); }
        }

        /// <summary>
        /// Sequence is hidden from the editor and is the only key the lookup below sorts on.
        /// </summary>
        private long _sequence;

        [NullEditor]
        public long Sequence
        {
            get { return GetValue(ref _sequence); }
            set { if (_sequence == value) return;
                SetValue(ref _sequence, value); }
        }

        public JobStatus()
        {
            // Writing the field directly skips SetValue, so a new status starts as Active without
            // going through the setter.
            _active = true;
        }

    }
    
    public class JobStatusLink : EntityLink<JobStatus>, IJobStatus
    {
        private Guid _id;
        /// <summary>
        /// The popup selects a JobStatus and shows its Code, Description and Active. Those fields
        /// are copied into this link and are read-only or hidden here.
        /// </summary>
        [CodePopupEditor(typeof(JobStatus), nameof(Code), nameof(Description), nameof(Active))]
        public override Guid ID { get { return GetValue(ref _id); } set { if(_id == value) return; SetValue(ref _id, value); } }

        private string _code;
        [CodeEditor(Visible=Visible.None)]
        public string Code { get { return GetValue(ref _code); } set { if(string.Equals(_code, value, StringComparison.Ordinal)) return; SetValue(ref _code, value); } }

        private string _description;

        [TextBoxEditor(Editable = Editable.ReadOnly, Visible = Visible.Optional)]
        public string Description { get { return GetValue(ref _description); } set { if (string.Equals(_description, value, StringComparison.Ordinal)) return;
                SetValue(ref _description, value); } }

        private bool _active;
        [CheckBoxEditor(Editable = Editable.ReadOnly, Visible = Visible.Optional)]
        public bool Active { get { return GetValue(ref _active); } set { if (_active == value) return;
                SetValue(ref _active, value); } }
}
    
    public class JobStatusLookups : EntityLookup<JobStatus>
    {
        public override Columns<JobStatus> DefineColumns()
        {
            return new Columns<JobStatus>(ColumnTypeFlags.DefaultVisible);
        }
    
        public override Filter<JobStatus> DefineFilter()
        {
            return null;
        }
    
        public override SortOrder<JobStatus> DefineSortOrder()
        {
            // Sorting by Sequence rather than Code lets statuses appear in whatever order their
            // Sequence values give.
            return new SortOrder<JobStatus>(x => x.Sequence);
        }
    }


}
