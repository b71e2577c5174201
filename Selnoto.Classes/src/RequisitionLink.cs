/*
 * Carries the ID of a Requisition plus copies of some of its fields. ID and Employee are the only
 * fields that are neither disabled nor given a NullEditor. Each setter stores through SetValue and
 * then raises OnPropertyChanged with the value before and after the change. JobLink is an obsolete
 * alias that reads through to Job, and the Job setter raises changes under both names.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Obsolete("Replaced with PickingListLink")]
    public class RequisitionLink : EntityLink<Requisition>, IRequisition
    {
        #region Local Properties

        /// <summary>
        /// The ID is picked through a popup editor for Requisition; the test uses ==, so setting
        /// the same Guid raises no change.
        /// </summary>
        private Guid _id;
        [PopupEditor(typeof(Requisition))]
        public override Guid ID
        {
            get { return GetValue(ref _id, "ID"); }
            set
            {
                if (_id == value) return;
                var orig = ID;
                SetValue(ref _id, "ID", value);
                OnPropertyChanged("ID", orig, ID);
            }
        }

        private int _number;
        [IntegerEditor(Editable = Editable.Disabled)]
        public int Number
        {
            get { return GetValue(ref _number, "Number"); }
            set
            {
                if (_number == value) return;
                var orig = Number;
                SetValue(ref _number, "Number", value);
                OnPropertyChanged("Number", orig, Number);
            }
        }

        private string _title;
        [TextBoxEditor(Editable = Editable.Disabled)]
        public string Title
        {
            get { return GetValue(ref _title, "Title"); }
            set
            {
                // Ordinal comparison means a change in case alone, such as "abc" to "ABC", still
                // counts as a change and is raised.
                if (string.Equals(_title, value, StringComparison.Ordinal)) return;
                var orig = Title;
                SetValue(ref _title, "Title", value);
                OnPropertyChanged("Title", orig, Title);
            }
        }

        private EmployeeLink _employee;
        public EmployeeLink Employee
        {
            get { return GetValue(ref _employee, "Employee"); }
            set
            {
                if (Equals(_employee, value)) return;
                var orig = Employee;
                SetValue(ref _employee, "Employee", value);
                OnPropertyChanged("Employee", orig, Employee);
            }
        }

        private DateTime _filled;
        [TimestampEditor(Editable = Editable.Disabled)]
        public DateTime Filled
        {
            get { return GetValue(ref _filled, "Filled"); }
            set
            {
                // Equals on two DateTime values compares their ticks, as == does for Archived
                // below, so both tests skip a set to the same instant.
                if (Equals(_filled, value)) return;
                var orig = Filled;
                SetValue(ref _filled, "Filled", value);
                OnPropertyChanged("Filled", orig, Filled);
            }
        }

        private DateTime _stockupdated;
        [TimestampEditor(Editable = Editable.Disabled)]
        public DateTime StockUpdated
        {
            get { return GetValue(ref _stockupdated, "StockUpdated"); }
            set
            {
                if (Equals(_stockupdated, value)) return;
                var orig = StockUpdated;
                SetValue(ref _stockupdated, "StockUpdated", value);
                OnPropertyChanged("StockUpdated", orig, StockUpdated);
            }
        }

        /// <summary>
        /// Archived holds DateTime.MinValue until it is set, and that is the value
        /// RequisitionLookups filters on to keep unarchived requisitions.
        /// </summary>
        private DateTime _archived;
        [TimestampEditor(Editable = Editable.Disabled)]
        public DateTime Archived
        {
            get => GetValue(ref _archived, nameof(Archived));
            set
            {
                if(_archived == value) return;
                var orig = Archived;
                SetValue(ref _archived, nameof(Archived), value);
                OnPropertyChanged(nameof(Archived), orig, Archived);
            }
        }

        [NullEditor()]
        [Obsolete("Replaced with Job")]
        [ObsoleteProperty(nameof(Job))]
        public JobLink JobLink
        {
            // Reads straight through to Job, so the obsolete name always reports the same link as
            // Job.
            get => Job;
            set
            {
                if (Equals(JobLink, value)) return;
                var orig = JobLink;
                OnPropertyChanged(nameof(JobLink), orig, JobLink);
            }
        }
        
        private JobLink _job;
        [NullEditor()]
        public JobLink Job
        {
            get => GetValue(ref _job, nameof(Job));
            set
            {
                if (Equals(_job, value)) return;
                var orig = Job;
                // The alias value is captured before the store, so the JobLink notification can
                // carry both the old and the new link.
                var origx = JobLink;
                SetValue(ref _job, nameof(Job), value);
                var upd = Job;
                // The JobLink change is raised first and the Job change second, so listeners bound
                // to either name see the update; upd is read once and reused for the Job
                // notification.
                OnPropertyChanged(nameof(JobLink), origx, JobLink);
                OnPropertyChanged(nameof(Job), orig, upd);
            }
        }


        /// <summary>
        /// Like Job, the scope has a NullEditor and is compared with Equals, so the link type's
        /// equality decides whether a set is skipped.
        /// </summary>
        private JobScopeLink _jobScope;
        [NullEditor()]
        public JobScopeLink JobScope
        {
            get => GetValue(ref _jobScope, nameof(JobScope));
            set
            {
                if (Equals(_jobScope, value)) return;
                var orig = JobScope;
                SetValue(ref _jobScope, nameof(JobScope), value);
                OnPropertyChanged(nameof(JobScope), orig, JobScope);
            }
        }

        #endregion

    }
}
