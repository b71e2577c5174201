/*
 * Defines a link to a job requisition that carries its date, job, number, description, approval
 * time and due date. It uses the same setter pattern as the other links: return early on an equal
 * value, otherwise store through SetValue and raise OnPropertyChanged with the before and after
 * values. JobRequisitionLookups sets how requisitions are offered for lookup: the columns fetched,
 * no filter, and ordering by Number.
 */
using System;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class JobRequisitionLink : EntityLink<JobRequisition>, IJobMaterialRequisition
    {

        private Guid _id;

        /// <summary>
        /// ID uses a NullEditor, unlike the popup editor on the item link's ID.
        /// </summary>
        [NullEditor]
        public override Guid ID 
        {
            get => GetValue(ref _id);
            set {
                if (_id == value) return;
                var before = ID;
                SetValue(ref _id, value);
                OnPropertyChanged(nameof(ID), before, ID);
            }
        }

        private DateTime _date;

        /// <summary>
        /// Date, Description, Approved and DueDate are declared Visible.Always but ReadOnly. Number
        /// below is Visible.Never.
        /// </summary>
        [DateTimeEditor(Visible = Visible.Always, Editable = Editable.ReadOnly)]
        public DateTime Date
        {
            get => GetValue(ref _date);
            set
            {
                // DateTime.Equals compares ticks and ignores Kind. So this guard, and the Approved
                // and DueDate guards, treat a local value and a UTC value with the same ticks as
                // equal.
                if (DateTime.Equals(_date, value)) return;
                var before = Date;
                SetValue(ref _date, value);
                OnPropertyChanged(nameof(Date), before, Date);
            }
        }

        private JobLink _job; 
        public JobLink Job
        {
            get => GetValue(ref _job);
            set
            {
                if (Equals(_job, value)) return;
                var before = Job;
                SetValue(ref _job, value);
                OnPropertyChanged(nameof(Job), before, Job);
            }
        }
       
        private int _number;
        
        [IntegerEditor(Visible = Visible.Never, Editable = Editable.ReadOnly)]
        public int Number
        {
            get => GetValue(ref _number);
            set
            {
                if (_number == value) return;
                var before = Number;
                SetValue(ref _number, value);
                OnPropertyChanged(nameof(Number), before, Number);
            }
        }

        private string _description;

        [TextBoxEditor(Visible = Visible.Always, Editable = Editable.ReadOnly)]
        public string Description
        {
            get => GetValue(ref _description);
            set
            {
                // The comparison is ordinal and case-sensitive, and two nulls count as equal, so
                // no event is raised for them.
                if (string.Equals(_description, value)) return;
                var before = Description;
                SetValue(ref _description, value);
                OnPropertyChanged(nameof(Description), before, Description);
            }
        }

        private DateTime _approved;

        [TimestampEditor(Visible = Visible.Always, Editable = Editable.ReadOnly)]
        public DateTime Approved
        {
            get => GetValue(ref _approved);
            set
            {
                if (DateTime.Equals(_approved, value)) return;
                var before = Approved;
                SetValue(ref _approved, value);
                OnPropertyChanged(nameof(Approved), before, Approved);
            }
        }

        private DateTime _duedate;

        [DateEditor(Visible = Visible.Always, Editable = Editable.ReadOnly)]
        public DateTime DueDate
        {
            get => GetValue(ref _duedate);
            set
            {
                if (DateTime.Equals(_duedate, value)) return;
                var before = DueDate;
                SetValue(ref _duedate, value);
                OnPropertyChanged(nameof(DueDate), before, DueDate);
            }
        }
    }

    public class JobRequisitionLookups: EntityLookup<JobRequisition>
    {
        /// <summary>
        /// Only ID, Number and Description are fetched for lookup rows.
        /// </summary>
        public override Columns<JobRequisition> DefineColumns()
        {
            return Columns.None<JobRequisition>()
                .Add(x => x.ID)
                .Add(x => x.Number)
                .Add(x => x.Description);
        }

        public override Filter<JobRequisition> DefineFilter()
        {
            // Returns null instead of a filter object.
            return null;
        }

        public override SortOrder<JobRequisition> DefineSortOrder()
        {
            // Lookup rows are ordered by Number.
            return new SortOrder<JobRequisition>(x => x.Number);
        }
    }
}
