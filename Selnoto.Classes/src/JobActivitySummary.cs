/*
 * Builds a per-job, per-activity summary of hours, plus a lookup of activities and two assignment
 * counts for jobs. JobActivityAssignmentUnionGenerator produces one JobActivitySummary row per
 * distinct job and activity pair, found in approved bill-of-materials activities, scope activities
 * or assignments. Each duration column on the summary is then filled by an aggregate that sums a
 * source table's duration over rows with the same Job.ID and Activity.ID. Required is not summed;
 * its formula adds BOM and Budget. JobActivity stores the quoted and budgeted time per pair, and
 * its Quote feeds the summary through JobActivityQuoteAggregate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.ComponentModel;

using ObmeLor.Clients;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Lists every activity that is not leave, keyed by activity ID, with its code, description and
    /// colour as extra columns.
    /// </summary>
    public class JobActivityLookup : LookupGenerator<JobActivity>
    {
        
        /// <summary>
        /// These three columns must stay in the same order as the trailing arguments passed to
        /// AddValue in DoGenerateLookups.
        /// </summary>
        public JobActivityLookup(JobActivity[] items) : base(items)
        {
            AddColumn("Code", typeof(string));
            AddColumn("Description", typeof(string));
            AddColumn("Color", typeof(string));
        }
        
        protected override void DoGenerateLookups()
        {
            // Clearing first means regenerating replaces the entries instead of appending a second
            // copy of each activity.
            Clear();
            // Only four columns are fetched, and rows are sorted by Code, so the lookup lists
            // activities in code order.
            var activities = new Client<Activity>().Query(
                FilterBuilder.IsEqualTo<Activity, bool>(
                    Filter<Activity>.Where(x => x.IsLeave), false
                ), Columns.None<Activity>().Add(x => x.ID, x => x.Code, x => x.Description, x => x.Color),
                new SortOrder<Activity>(x => x.Code));
            foreach (var row in activities.Rows)
            {
                // The key is the activity ID and the display text joins code and description, e.g.
                // code "WELD" and description "Welding" show as "WELD: Welding"; the remaining
                // three values fill Code, Description and Color in constructor order.
                AddValue(row.Get<Activity, Guid>(col => col.ID), $"{row.Get<Activity, string>(col => col.Code)}: {row.Get<Activity, string>(col =>col.Description)}", 
                    row.Get<Activity, string>(col => col.Code),
                    row.Get<Activity, string>(col =>col.Description),
                    row.Get<Activity, string>(col => col.Color));
            }
        }
    }
    
    /// <summary>
    /// Fills JobActivitySummary.Actual with the sum of Actual.Duration over the assignments of that
    /// job and activity.
    /// </summary>
    public class JobActivityActualAggregate : CoreAggregate<JobActivitySummary, Assignment, TimeSpan>
    {
        
        public override Expression<Func<Assignment, TimeSpan>> Aggregate
        {
            get { return x => x.Actual.Duration; }
        }

        public override Dictionary<Expression<Func<Assignment, object>>, Expression<Func<JobActivitySummary, object>>> Links
        {
            get
            {
                var result = new Dictionary<Expression<Func<Assignment, object>>, Expression<Func<JobActivitySummary, object>>>();
                // Both links are needed: with only the job link, one activity's total would
                // include the durations of every activity on the job.
                result.Add(Assignment => Assignment.Job.ID, JobActivitySummary => JobActivitySummary.Job.ID);
                result.Add(Assignment => Assignment.Activity.ID, JobActivitySummary => JobActivitySummary.Activity.ID);
                return result;
            }
        }
        
        public override AggregateCalculation Calculation { get { return AggregateCalculation.Sum; } }
        
    }
    
    /// <summary>
    /// Same matching as the actual aggregate, but it sums Booked.Duration into
    /// JobActivitySummary.Booked.
    /// </summary>
    public class JobActivityBookedAggregate : CoreAggregate<JobActivitySummary, Assignment, TimeSpan>
    {
        
        public override Expression<Func<Assignment, TimeSpan>> Aggregate
        {
            get { return x => x.Booked.Duration; }
        }

        public override Dictionary<Expression<Func<Assignment, object>>, Expression<Func<JobActivitySummary, object>>> Links
        {
            get
            {
                var result = new Dictionary<Expression<Func<Assignment, object>>, Expression<Func<JobActivitySummary, object>>>();
                result.Add(Assignment => Assignment.Job.ID, JobActivitySummary => JobActivitySummary.Job.ID);
                result.Add(Assignment => Assignment.Activity.ID, JobActivitySummary => JobActivitySummary.Activity.ID);
                return result;
            }
        }
        
        public override AggregateCalculation Calculation { get { return AggregateCalculation.Sum; } }
        
    }
    
    /// <summary>
    /// Sums JobBillOfMaterialsActivity.Duration into JobActivitySummary.BOM, matched on job and
    /// activity ID.
    /// </summary>
    public class JobActivityBOMAggregate : CoreAggregate<JobActivitySummary, JobBillOfMaterialsActivity, TimeSpan>
    {
        
        public override Expression<Func<JobBillOfMaterialsActivity, TimeSpan>> Aggregate
        {
            get { return x => x.Duration; }
        }

        public override Dictionary<Expression<Func<JobBillOfMaterialsActivity, object>>, Expression<Func<JobActivitySummary, object>>> Links
        {
            get
            {
                var result = new Dictionary<Expression<Func<JobBillOfMaterialsActivity, object>>, Expression<Func<JobActivitySummary, object>>>();
                result.Add(JobBillofMaterialsActivity => JobBillofMaterialsActivity.Job.ID, JobActivitySummary => JobActivitySummary.Job.ID);
                result.Add(JobBillofMaterialsActivity => JobBillofMaterialsActivity.Activity.ID, JobActivitySummary => JobActivitySummary.Activity.ID);
                return result;
            }
        }
        
        public override AggregateCalculation Calculation { get { return AggregateCalculation.Sum; } }
        
    }
    
    /// <summary>
    /// Sums JobScopeActivity.Hours into JobActivitySummary.Budget; JobActivity.Budget is not read
    /// by this aggregate.
    /// </summary>
    public class JobActivityBudgetAggregate : CoreAggregate<JobActivitySummary, JobScopeActivity, TimeSpan>
    {
        
        public override Expression<Func<JobScopeActivity, TimeSpan>> Aggregate
        {
            get { return x => x.Hours; }
        }

        public override Dictionary<Expression<Func<JobScopeActivity, object>>, Expression<Func<JobActivitySummary, object>>> Links
        {
            get
            {
                var result = new Dictionary<Expression<Func<JobScopeActivity, object>>, Expression<Func<JobActivitySummary, object>>>();
                result.Add(JobScopeActivity => JobScopeActivity.Job.ID, JobActivitySummary => JobActivitySummary.Job.ID);
                result.Add(JobScopeActivity => JobScopeActivity.Activity.ID, JobActivitySummary => JobActivitySummary.Activity.ID);
                return result;
            }
        }
        
        public override AggregateCalculation Calculation { get { return AggregateCalculation.Sum; } }
        
        
    }
    
    /// <summary>
    /// Required is BOM plus Budget, e.g. a BOM of 3 hours and a Budget of 2 hours give 5 hours.
    /// </summary>
    public class JobActivityRequiredFormula : IFormula<JobActivitySummary, TimeSpan>
    {
        
        public Expression<Func<JobActivitySummary, TimeSpan>> Value {
            get { return x => x.BOM; }
        }

        public Expression<Func<JobActivitySummary, TimeSpan>>[] Modifiers
        {
            get { return new Expression<Func<JobActivitySummary, TimeSpan>>[] { 
                x => x.Budget, 
            }; }
        }
        
        public FormulaOperator Operator { get { return FormulaOperator.Add; } }
        
        public FormulaType Type { get { return FormulaType.Virtual; } }
        
    }
    
    /// <summary>
    /// Sums JobActivity.Quote into JobActivitySummary.Quote, so the summary shows the quote stored
    /// on the matching JobActivity rows.
    /// </summary>
    public class JobActivityQuoteAggregate : CoreAggregate<JobActivitySummary, JobActivity, TimeSpan>
	{
		
		public override Expression<Func<JobActivity, TimeSpan>> Aggregate
		{
			get { return x => x.Quote; }
		}

		public override Dictionary<Expression<Func<JobActivity, object>>, Expression<Func<JobActivitySummary, object>>> Links
		{
			get
			{
				var result = new Dictionary<Expression<Func<JobActivity, object>>, Expression<Func<JobActivitySummary, object>>>();
				result.Add(JobActivity => JobActivity.Job.ID, JobActivitySummary => JobActivitySummary.Job.ID);
				result.Add(JobActivity => JobActivity.Activity.ID, JobActivitySummary => JobActivitySummary.Activity.ID);
				return result;
			}
		}
		
		public override AggregateCalculation Calculation { get { return AggregateCalculation.Sum; } }
		
	}
    
    /// <summary>
    /// Defines which tables supply the job and activity pairs that become JobActivitySummary rows.
    /// </summary>
    public class JobActivityAssignmentUnionGenerator : AutoEntityUnionGenerator<IJobActivity>
    {
        protected override void Configure()
        {
            // Bill-of-materials activities count only when their bill has an Approved date other
            // than DateTime.MinValue.
            AddTable<JobBillOfMaterialsActivity>(FilterBuilder.IsNotEqualTo<JobBillOfMaterialsActivity, DateTime>(Filter<JobBillOfMaterialsActivity>.Where(x => x.BillOfMaterials.Approved), DateTime.MinValue));
            AddTable<JobScopeActivity>();
            AddTable<Assignment>();
        }

        /// <summary>
        /// With Distinct and these ID columns, a pair that appears in several tables yields one
        /// row; e.g. activity A on job J in one scope activity and two assignments gives a single
        /// summary row.
        /// </summary>
        public override bool Distinct => true;
        public override Column<IJobActivity>[] IDColumns => new Column<IJobActivity>[]
        {
            
            new (x => x.Job.ID),
            new (x => x.Activity.ID)
        };
    }
    
    /// <summary>
    /// View, edit and delete rights come from the Job permissions, and deleting needs the edit
    /// right on Job.
    /// </summary>
    [AutoEntity(typeof(JobActivityAssignmentUnionGenerator)), EntitySecurity(
        CanView=typeof(CanView<Job>),
        CanEdit = typeof(CanEdit<Job>),
        CanDelete=typeof(CanEdit<Job>)
    )]
    public class JobActivitySummary: Entity, IRemotable, IPersistent, IJobActivity, IOneToMany<Job>, ILicense<ProjectManagementLicense>
	{
		[NullEditor]
		public JobLink Job { 
			get => GetValue<JobLink>(nameof(Job));
			set {
				// Returning early on an equal value means no change notification is raised when
				// nothing changed; the old value is read before SetValue and the new one after it.
				if (Equals(Job, value)) return;
				object oldValue = Job;
				SetValue(nameof(Job), value);
				OnPropertyChanged(nameof(Job), oldValue, Job);
			}
		} 
		
		/// <summary>
		/// Order in the editor follows EditorSequence: Activity, Quote, BOM, Budget, then the
		/// remaining durations.
		/// </summary>
		[EditorSequence(1), Caption("Activity", IncludePath = false)]
        public AssignmentActivityLink Activity { 
            get => GetValue<AssignmentActivityLink>(nameof(Activity)); 
            set {
                if (Equals(Activity, value)) return;
                // ActivityLink reads Activity, so its old value must be taken before SetValue and
                // its new value after, letting listeners bound to either name see the change.
                object oldValue = Activity, oldLink = ActivityLink;
                SetValue(nameof(Activity), value);
                object newLink = ActivityLink, newValue = Activity;
                OnPropertyChanged(nameof(ActivityLink), oldLink, newLink);
                OnPropertyChanged(nameof(Activity), oldValue, newValue);

            }
        }
        
        /// <summary>
        /// Alias of Activity; the getter returns Activity, and the setter only raises a change
        /// notification.
        /// </summary>
        [Obsolete("Replaced by Activity"), ObsoleteProperty(nameof(Activity))]
        public AssignmentActivityLink ActivityLink { 
			get => Activity; 
			set {
				if (Equals(ActivityLink, value)) return;
				object oldValue = ActivityLink;
				OnPropertyChanged(nameof(ActivityLink), oldValue, ActivityLink);
			}
		}
		
		/// <summary>
		/// Filled by JobActivityQuoteAggregate from JobActivity.Quote, and summed in list
		/// summaries.
		/// </summary>
		[EditorSequence(2), DurationEditor(Visible = Visible.Default, Summary = Summary.Sum), Aggregate(typeof(JobActivityQuoteAggregate))]
		public TimeSpan Quote {
			get => GetValue<TimeSpan>(nameof(Quote));
			set {
				if (TimeSpan.Equals(Quote, value)) return;
				object oldValue = Quote;
				SetValue(nameof(Quote), value);
				OnPropertyChanged(nameof(Quote), oldValue, Quote);
			}
		} 
		
		/// <summary>
		/// Filled by JobActivityBOMAggregate from JobBillOfMaterialsActivity.Duration.
		/// </summary>
		[EditorSequence(3), DurationEditor(Visible = Visible.Default, Summary = Summary.Sum), Aggregate(typeof(JobActivityBOMAggregate))]
		public TimeSpan BOM {
			get => GetValue<TimeSpan>(nameof(BOM));
			set {
				if (TimeSpan.Equals(BOM, value)) return;
				object oldValue = BOM;
				SetValue(nameof(BOM), value);
				OnPropertyChanged(nameof(BOM), oldValue, BOM);
			}
		} 
		
		/// <summary>
		/// Filled by JobActivityBudgetAggregate from JobScopeActivity.Hours.
		/// </summary>
		[EditorSequence(4), DurationEditor(Visible = Visible.Default, Summary = Summary.Sum), Aggregate(typeof(JobActivityBudgetAggregate))]
		public TimeSpan Budget {
			get => GetValue<TimeSpan>(nameof(Budget));
			set {
				if (TimeSpan.Equals(Budget, value)) return;
				object oldValue = Budget;
				SetValue(nameof(Budget), value);
				OnPropertyChanged(nameof(Budget), oldValue, Budget);
			}
		} 
		
		/// <summary>
		/// Computed by JobActivityRequiredFormula as BOM plus Budget.
		/// </summary>
		[EditorSequence(5), DurationEditor(Visible = Visible.Default, Summary = Summary.Sum), Formula(typeof(JobActivityRequiredFormula))]
		public TimeSpan Required {
			get => GetValue<TimeSpan>(nameof(Required));
			set {
				if (TimeSpan.Equals(Required, value)) return;
				object oldValue = Required;
				SetValue(nameof(Required), value);
				OnPropertyChanged(nameof(Required), oldValue, Required);
			}
		} 
		
		/// <summary>
		/// Filled by JobActivityBookedAggregate from the assignments' Booked.Duration.
		/// </summary>
		[EditorSequence(5), DurationEditor(Visible = Visible.Default, Summary = Summary.Sum), Aggregate(typeof(JobActivityBookedAggregate))]
		public TimeSpan Booked {
			get => GetValue<TimeSpan>(nameof(Booked));
			set {
				if (TimeSpan.Equals(Booked, value)) return;
				object oldValue = Booked;
				SetValue(nameof(Booked), value);
				OnPropertyChanged(nameof(Booked), oldValue, Booked);
			}
		} 
		
		/// <summary>
		/// Filled by JobActivityActualAggregate from the assignments' Actual.Duration.
		/// </summary>
		[EditorSequence(6), DurationEditor(Visible = Visible.Default, Summary = Summary.Sum), Aggregate(typeof(JobActivityActualAggregate))]
		public TimeSpan Actual {
			get => GetValue<TimeSpan>(nameof(Actual));
			set {
				if (TimeSpan.Equals(Actual, value)) return;
				object oldValue = Actual;
				SetValue(nameof(Actual), value);
				OnPropertyChanged(nameof(Actual), oldValue, Actual);
			}
		} 
        
    }
    
    /// <summary>
    /// Stores the quoted and budgeted time for one job and activity pair, with the same Job-based
    /// security as the summary.
    /// </summary>
    [EntitySecurity(
        CanView=typeof(CanView<Job>),
        CanEdit = typeof(CanEdit<Job>),
        CanDelete=typeof(CanEdit<Job>)
    )]
    public class JobActivity : Entity, IRemotable, IPersistent, IManyToMany<Job, Activity>, ILicense<ProjectManagementLicense>, IJobActivity
    {

        /// <summary>
        /// The Job relationship is declared with DeleteAction.SetNull, while Activity below uses
        /// DeleteAction.Cascade.
        /// </summary>
        [EditorSequence(1), EntityRelationship(DeleteAction.SetNull)]
        public JobLink Job
        {
            get => GetValue<JobLink>(nameof(Job));
            set
            {
                if (Equals(Job, value)) return;
                var old = Job;
                SetValue(nameof(Job), value);
                // The new value is read back after SetValue, so the notification carries what
                // GetValue now returns.
                var @new = Job;
                OnPropertyChanged(nameof(Job), old, @new);
            }
        }

        [EditorSequence(2), EntityRelationship(DeleteAction.Cascade)]
		public AssignmentActivityLink Activity
        {
            get => GetValue<AssignmentActivityLink>(nameof(Activity));
            set
            {
                if (Equals(Activity, value)) return;
                // As on the summary, ActivityLink reads Activity, so its values are captured on
                // both sides of SetValue and its notification is raised first.
                object oldValue = Activity, oldLink = ActivityLink;
                SetValue(nameof(Activity), value);
                object newLink = ActivityLink, newValue = Activity;
                OnPropertyChanged(nameof(ActivityLink), oldLink, newLink);
                OnPropertyChanged(nameof(Activity), oldValue, newValue);
            }
        }
        
        /// <summary>
        /// Alias of Activity; setting it raises a change notification but does not call SetValue.
        /// </summary>
        [Obsolete("Replaced by Activity")]
        public AssignmentActivityLink ActivityLink
        {
            get => Activity;
            set
            {
                if (Equals(ActivityLink, value)) return;
                object oldValue = ActivityLink;
                OnPropertyChanged(nameof(ActivityLink), oldValue, ActivityLink);
            }
        }

		/// <summary>
		/// This value is what JobActivityQuoteAggregate sums into the summary's Quote.
		/// </summary>
		[EditorSequence(3), DurationEditor(Summary = Summary.Sum)]
		public TimeSpan Quote {
			get => GetValue<TimeSpan>(nameof(Quote));
			set {
				if (TimeSpan.Equals(Quote, value)) return;
				object oldValue = Quote;
				SetValue(nameof(Quote), value);
				OnPropertyChanged(nameof(Quote), oldValue, Quote);
			}
		} 
		
		/// <summary>
		/// Stored per pair, but the summary's Budget column is summed from JobScopeActivity.Hours,
		/// not from this property.
		/// </summary>
		[EditorSequence(4), DurationEditor(Summary = Summary.Sum)]
		public TimeSpan Budget {
			get => GetValue<TimeSpan>(nameof(Budget));
			set {
				if (TimeSpan.Equals(Budget, value)) return;
				object oldValue = Budget;
				SetValue(nameof(Budget), value);
				OnPropertyChanged(nameof(Budget), oldValue, Budget);
			}
		}

    }
    
    /// <summary>
    /// Counts assignment IDs per job, linking each Assignment.Job.ID to Job.ID.
    /// </summary>
    public class JobAssignmentCount : CoreAggregate<Job, Assignment, Guid>
    {
        
        public override Expression<Func<Assignment, Guid>> Aggregate
        {
            get { return x => x.ID; }
        }

        public override AggregateCalculation Calculation { 
            get { return AggregateCalculation.Count; } 
        }

        public override Dictionary<Expression<Func<Assignment, object>>, Expression<Func<Job, object>>> Links
        {
            get
            {
                var result = new Dictionary<Expression<Func<Assignment, object>>, Expression<Func<Job, object>>>();
                result.Add(Assignment => Assignment.Job.ID, Job => Job.ID);
                return result;
            }
        }
        
    }
    
    /// <summary>
    /// Counts a job's assignments like JobAssignmentCount, restricted by the Filter below.
    /// </summary>
    public class JobOpenAssignmentCount : CoreAggregate<Job, Assignment, Guid>
    {
        
        public override Expression<Func<Assignment, Guid>> Aggregate
        {
            get { return x => x.ID; }
        }

        public override AggregateCalculation Calculation { 
            get { return AggregateCalculation.Count; } 
        }

        public override Dictionary<Expression<Func<Assignment, object>>, Expression<Func<Job, object>>> Links
        {
            get
            {
                var result = new Dictionary<Expression<Func<Assignment, object>>, Expression<Func<Job, object>>>();
                result.Add(Assignment => Assignment.Job.ID, Job => Job.ID);
                return result;
            }
        }

        /// <summary>
        /// Only assignments whose Completed is still DateTime.MinValue are counted, so an
        /// assignment with a completion date drops out of this count.
        /// </summary>
        public override Filter<Assignment> Filter => FilterBuilder.IsEqualTo<Assignment, DateTime>(
            Filter<Assignment>.Where(x => x.Completed), DateTime.MinValue);
    }
}
