/*
 * Holds a reference to a JobBillOfMaterials record, with its job, its ID and a few read-only
 * display fields. Every property reads and writes its backing field through the base class's
 * GetValue and SetValue.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class JobBillOfMaterialsLink : EntityLink<JobBillOfMaterials>
    {
        JobLink _Job;
        public JobLink Job
        {
            get => GetValue(ref _Job);
            set => SetValue(ref _Job, value);
        }

        Guid _ID;
        /// <summary>
        /// ID is the only field that is editable and not hidden. It is chosen through a lookup over
        /// JobBillOfMaterials, while Number stays hidden and the other fields are shown read-only.
        /// </summary>
        [LookupEditor(typeof(JobBillOfMaterials))]
        public override Guid ID
        {
            get => GetValue(ref _ID);
            set => SetValue(ref _ID, value);
        }

        int _Number;
        [IntegerEditor(Visible = Visible.Never, Editable = Editable.ReadOnly)]
        [EditorSequence(1)]
        public int Number
        {
            get => GetValue(ref _Number);
            set => SetValue(ref _Number, value);
        }

        string _Description;
        [TextBoxEditor(Editable = Editable.ReadOnly)]
        public string Description
        {
            get => GetValue(ref _Description);
            set => SetValue(ref _Description, value);
        }

        DateTime _Approved;
        [TimestampEditor(Editable = Editable.ReadOnly)]
        public DateTime Approved
        {
            get => GetValue(ref _Approved);
            set => SetValue(ref _Approved, value);
        }
    }
}
