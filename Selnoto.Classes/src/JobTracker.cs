/*
 * Ties a job to a GPS tracker under a gate name, with Active and IsJobSite flags, as a
 * many-to-many record between the two. Job and Tracker each have an obsolete alias, JobLink and
 * TrackerLink, that only reads through to them. The main setters raise change events for both the
 * alias and the main property. A separate link type exposes the job and gate, and the lookup lists
 * trackers by job number, then gate.
 */
using System;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class JobTrackerLink : EntityLink<JobTracker>
    {
        private Guid _id;
        [LookupEditor(typeof(JobTracker))]
        public override Guid ID { get { return GetValue(ref _id); } set { if(_id == value) return; SetValue(ref _id, value); } }

        private JobLink _job;
        /// <summary>
        /// The job is hidden from editing on the link and is only carried as data.
        /// </summary>
        [NullEditor]
        public JobLink Job { get { return GetValue(ref _job); } set { if(Equals(_job, value)) return; SetValue(ref _job, value); } }

        private string _gate;
        [TextBoxEditor(Editable = Editable.ReadOnly)]
        public string Gate { get { return GetValue(ref _gate); } set { if(string.Equals(_gate, value, StringComparison.Ordinal)) return; SetValue(ref _gate, value); } }
    }
    
    [EntitySecurity(CanView = typeof(CanView<Job>), CanEdit = typeof(CanEdit<Job>), CanDelete = typeof(CanEdit<Job>))]
    [UserTracking(typeof(GPSTracker))]
    public class JobTracker : Entity, IPersistent, IRemotable, IManyToMany<Job, GPSTracker>, ILicense<GPSTrackerLicense>
    {
        private JobLink _job;
        [EditorSequence(1)]
        [EntityRelationship(DeleteAction.Cascade)]
        public JobLink Job 
        { 
            get { return GetValue(ref _job); } 
            set { if (Equals(_job, value)) return;
                // Old values of Job and its alias are read before SetValue. The alias event is
                // raised first and the Job event second, so listeners on either name see the
                // before and after values.
                var before = Job;
                var beforeObsolete = JobLink;
                SetValue(ref _job, value);
                var afterObsolete = JobLink;
                OnPropertyChanged(nameof(JobLink), beforeObsolete, afterObsolete);
                var after = Job;
                OnPropertyChanged(nameof(Job), before, after); } 
        }

        [Obsolete("Replaced by Job")]
        [ObsoleteProperty(nameof(Job))]
        public JobLink JobLink { get => Job; set { if(Equals(JobLink, value)) return; } } 

        private GPSTrackerLink _tracker;
        [EditorSequence(2)]
        [EntityRelationship(DeleteAction.Restrict)]
        public GPSTrackerLink Tracker 
        { 
            get { return GetValue(ref _tracker); } 
            set { if (Equals(_tracker, value)) return; 
                // This follows the same order as Job: capture both old values, store, raise the
                // TrackerLink event, then the Tracker event.
                var before = Tracker;
                var beforeObsolete = TrackerLink;
                SetValue(ref _tracker, value);
                var afterObsolete = TrackerLink;
                OnPropertyChanged(nameof(TrackerLink), beforeObsolete, afterObsolete);
                var after = Tracker;
                OnPropertyChanged(nameof(Tracker), before, after); } 
        }

        [Obsolete("Replaced by Tracker")]
        [ObsoleteProperty(nameof(Tracker))]
        public GPSTrackerLink TrackerLink { 
            get => Tracker; 
            // TrackerLink's setter only compares and then discards the value. Any change has to go
            // through Tracker.
            set { if(Equals(TrackerLink, value)) return; } 
        }


        private string _gate;
        [EditorSequence(3)]
        public string Gate { get { return GetValue(ref _gate); } set { if (string.Equals(_gate, value, StringComparison.Ordinal)) return;
                SetValue(ref _gate, value); } }

        private bool _active;

        [EditorSequence(4)]
        public bool Active { get { return GetValue(ref _active); } set { if (_active == value) return;
                SetValue(ref _active, value); } }

        private bool _isJobSite;
        [EditorSequence(5)]
        public bool IsJobSite { get { return GetValue(ref _isJobSite); } set { if (_isJobSite == value) return;
                SetValue(ref _isJobSite, value); } }
    }
    
    public class JobTrackerLookups : EntityLookup<JobTracker>
    {
        public override Columns<JobTracker> DefineColumns()
        {
            // The lookup shows the ID, the job number and name, and the gate.
            return Columns.None<JobTracker>()
                        .Add(x => x.ID, x => x.Job.JobNumber, x => x.Job.Name, x => x.Gate);
        }
    
        public override Filter<JobTracker> DefineFilter()
        {
            return null;
        }
    
        public override SortOrder<JobTracker> DefineSortOrder()
        {
            // Trackers of the same job are grouped by job number and ordered by gate within each
            // job.
            return new SortOrder<JobTracker>(x => x.Job.JobNumber).ThenBy(x => x.Gate);
        }
    }
}
