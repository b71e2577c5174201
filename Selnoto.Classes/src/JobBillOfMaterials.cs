/*
 * Defines two stored entities for a job's bill of materials: a numbered header that belongs to a
 * job, and labour lines that belong to both a job and a header. Each property setter returns early
 * when the value is unchanged, reads the old value, stores the new one through SetValue and raises
 * OnPropertyChanged with both values. The header supplies an auto-increment column, a per-job
 * filter and a starting value. The labour line overrides DoPropertyChanged to keep Duration,
 * HourlyCost and TotalCost consistent, using a flag to stop its own recalculations from
 * re-entering.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes;

public class JobBillOfMaterials : Entity, IRemotable, IPersistent, IOneToMany<Job>, ISequenceable, ILicense<ProjectManagementLicense>,
    INumericAutoIncrement<JobBillOfMaterials>
{
    private JobLink bus;
    [NullEditor, EntityRelationship(DeleteAction.Cascade)]
    public JobLink Job
    {
        get => GetValue(ref bus);
        set
        {
            // Returning early on an equal value means setting the same link again raises no change
            // event.
            if (Equals(bus, value))
                return;
            // The old value is read through the getter before SetValue, so the event carries both
            // the previous and the new link.
            var before = Job;
            SetValue(ref bus, value);
            OnPropertyChanged(nameof(Job), before, Job);
        }
    }
    int but;
    /// <summary>
    /// Disabled for editing because the value comes from the auto-increment members below, not from
    /// user input.
    /// </summary>
    [IntegerEditor(Visible = Visible.Default, Editable = Editable.Disabled)]
    [EditorSequence(1)]
    public int Number
    {
        get => GetValue(ref but);
        set
        {
            if (but == value)
                return;
            var before = Number;
            SetValue(ref but, value);
            OnPropertyChanged(nameof(Number), before, Number);
        }
    }
    string buu;
    [EditorSequence(2)]
    public string Description
    {
        get => GetValue(ref buu);
        set
        {
            // The ordinal comparison is case-sensitive, so changing "abc" to "ABC" counts as a
            // change and raises an event.
            if (string.Equals(buu, value, StringComparison.Ordinal))
                return;
            var before = Description;
            SetValue(ref buu, value);
            OnPropertyChanged(nameof(Description), before, Description);
        }
    }
    DateTime buv;
    [TimestampEditor]
    [EditorSequence(3)]
    [LoggableProperty]
    public DateTime Approved
    {
        get => GetValue(ref buv);
        set
        {
            if (Equals(buv, value))
                return;
            var before = Approved;
            SetValue(ref buv, value);
            OnPropertyChanged(nameof(Approved), before, Approved);
        }
    }
    long buw;
    [NullEditor]
    public long Sequence
    {
        get => GetValue(ref buw);
        set
        {
            if (buw == value)
                return;
            var before = Sequence;
            SetValue(ref buw, value);
            OnPropertyChanged(nameof(Sequence), before, Sequence);
        }
    }
    string bux;
    [MemoEditor]
    public string Notes
    {
        get => GetValue(ref bux);
        set
        {
            if (string.Equals(bux, value, StringComparison.Ordinal))
                return;
            var before = Notes;
            SetValue(ref bux, value);
            OnPropertyChanged(nameof(Notes), before, Notes);
        }
    }

    /// <summary>
    /// Names Number as the column that automatic numbering fills.
    /// </summary>
    public Expression<Func<JobBillOfMaterials, int>> AutoIncrementField()
    {
        return x => x.Number;
    }

    public Filter<JobBillOfMaterials> AutoIncrementFilter()
    {
        // Scopes the numbering to headers of the same job. It reads Job.ID from this instance, so
        // Job must be set before the number is assigned.
        return Filter<JobBillOfMaterials>.Where(x => x.Job.ID).IsEqualTo(Job.ID);
    }

    public int AutoIncrementDefault()
    {
        // The value used for the first header within a job.
        return 1;
    }

    public JobBillOfMaterials()
    {
        // Notes starts as an empty string rather than null.
        bux = "";
    }
}

[EntitySecurity(
    CanView = typeof(CanView<JobBillOfMaterials>), CanEdit = typeof(CanEdit<JobBillOfMaterials>), CanDelete = typeof(CanEdit<JobBillOfMaterials>))]
[Caption("Labour")]
public class JobBillOfMaterialsActivity : Entity, IRemotable, IPersistent, IJobActivity, IOneToMany<Job>, IOneToMany<JobBillOfMaterials>, ISequenceable, ILicense<ProjectManagementLicense>,
    IProblems<ManagedProblem>
{
    long buz;
    [NullEditor]
    public long Sequence
    {
        get => GetValue(ref buz);
        set
        {
            if (buz == value)
                return;
            var before = Sequence;
            SetValue(ref buz, value);
            OnPropertyChanged(nameof(Sequence), before, Sequence);
        }
    }
    JobLink bva;
    [EntityRelationship(DeleteAction.Cascade)]
    [Editable(Editable.Hidden)]
    public JobLink Job
    {
        get => GetValue(ref bva);
        set
        {
            if (Equals(bva, value))
                return;
            var before = Job;
            SetValue(ref bva, value);
            OnPropertyChanged(nameof(Job), before, Job);
        }
    }
    /// <summary>
    /// The legacy link has its own backing field, separate from the one behind Job.
    /// </summary>
    JobLink bvb;
    [NullEditor]
    [Obsolete("Replaced with Job")]
    [ObsoleteProperty(nameof(Job))]
    public JobLink JobLink
    {
        get => GetValue(ref bvb);
        set
        {
            if (Equals(bvb, value))
                return;
            var before = this.JobLink;
            SetValue(ref bvb, value);
            OnPropertyChanged(nameof(JobLink), before, this.JobLink);
        }
    }
    JobBillOfMaterialsLink bvc;
    [EntityRelationship(DeleteAction.Cascade)]
    [Editable(Editable.Hidden)]
    public JobBillOfMaterialsLink BillOfMaterials
    {
        get => GetValue(ref bvc);
        set
        {
            if (Equals(bvc, value))
                return;
            var before = BillOfMaterials;
            SetValue(ref bvc, value);
            OnPropertyChanged(nameof(BillOfMaterials), before, BillOfMaterials);
        }
    }
    AssignmentActivityLink bvd;
    [RequiredColumn]
    [EditorSequence(1)]
    [EntityRelationship(DeleteAction.SetNull)]
    public AssignmentActivityLink Activity
    {
        get => GetValue(ref bvd);
        set
        {
            if (Equals(bvd, value))
                return;
            // Both old values are captured before storing, because ActivityLink reads through
            // Activity and would already show the new value afterwards.
            var beforeA = Activity;
            var beforeB = ActivityLink;
            SetValue(ref bvd, value);
            // Events are raised for both names so that listeners bound to either property see the
            // change.
            OnPropertyChanged(nameof(ActivityLink), beforeB, ActivityLink);
            OnPropertyChanged(nameof(Activity), beforeA, Activity);
        }
    }
    [Obsolete("Replaced by Activity")]
    [ObsoleteProperty(nameof(Activity))]
    public AssignmentActivityLink ActivityLink // This property is just a bogus "passthrough"
    {
        // Has no backing field of its own and always returns the current Activity.
        get => Activity;
        set
        {
            if (Equals(ActivityLink, value))
                return;
            var before = ActivityLink;
            OnPropertyChanged(nameof(ActivityLink), before, ActivityLink);
        }
    }
    TimeSpan bve;
    [DurationEditor(Summary = Summary.Sum)]
    [EditorSequence(2)]
    [RequiredColumn]
    public TimeSpan Duration
    {
        get => GetValue(ref bve);
        set
        {
            if (TimeSpan.Equals(bve, value))
                return;
            var before = Duration;
            SetValue(ref bve, value);
            OnPropertyChanged(nameof(Duration), before, Duration);
        }
    }
    double bvf;
    [CurrencyEditor]
    [EditorSequence(3)]
    public double HourlyCost
    {
        get => GetValue(ref bvf);
        set
        {
            // This is an exact double comparison, so any tiny difference counts as a change.
            if (bvf == value)
                return;
            var before = HourlyCost;
            SetValue(ref bvf, value);
            OnPropertyChanged(nameof(HourlyCost), before, HourlyCost);
        }
    }
    double bvg;
    [CurrencyEditor(Summary = Summary.Sum)]
    [EditorSequence(4)]
    public double TotalCost
    {
        get => GetValue(ref bvg);
        set
        {
            if (bvg == value)
                return;
            var before = TotalCost;
            SetValue(ref bvg, value);
            OnPropertyChanged(nameof(TotalCost), before, TotalCost);
        }
    }
    JobScopeLink bvh;
    [EditorSequence(5)]
    [RequiredColumn]
    public JobScopeLink Scope
    {
        get => GetValue(ref bvh);
        set
        {
            if (Equals(bvh, value))
                return;
            var before = Scope;
            SetValue(ref bvh, value);
            OnPropertyChanged(nameof(Scope), before, Scope);
        }
    }
    JobITPLink bvi;
    [EditorSequence(6)]
    [EntityRelationship(DeleteAction.SetNull)]
    [LookupDefinition(typeof(JobITPLookup))]
    public JobITPLink ITP
    {
        get => GetValue(ref bvi);
        set
        {
            if (Equals(bvi, value))
                return;
            var before = ITP;
            SetValue(ref bvi, value);
            OnPropertyChanged(nameof(ITP), before, ITP);
        }
    }
    private class JobITPLookup : LookupDefinitionGenerator<JobITP, JobBillOfMaterialsItem>
    {
        /// <summary>
        /// When exactly one item is being edited, only ITPs of that item's job are offered;
        /// otherwise the lookup's default filter is used.
        /// </summary>
        public override Filter<JobITP> DefineFilter(JobBillOfMaterialsItem[] items)
        {
            if (items.Length == 1)
            {
                return Filter<JobITP>.Where(x => x.Job.ID).IsEqualTo(items.First().Job.ID);
            }

            return LookupFactory.DefineFilter<JobITP>();
        }

        public override Columns<JobBillOfMaterialsItem> DefineFilterColumns()
        {
            // Lists Job.ID as a filter column so the items passed to DefineFilter carry the job ID
            // the filter reads.
            return Columns.None<JobBillOfMaterialsItem>().Add(x => x.Job.ID);
        }
    }

    ManagedProblem bvj;
    [EditorSequence("Issues", 1)]
    public ManagedProblem Problem
    {
        get => GetValue(ref bvj);
        set
        {
            if (Equals(bvj, value))
                return;
            var before = Problem;
            SetValue(ref bvj, value);
            OnPropertyChanged(nameof(Problem), before, Problem);
        }
    }

    /// <summary>
    /// Re-entry guard, true only while DoPropertyChanged is setting dependent cost properties.
    /// </summary>
    bool bChanging;

    /// <summary>
    /// When the Duration or HourlyCost is changed, the TotalCost is recalculated; when the TotalCost is changed, the HourlyCost is recalculated
    /// </summary>
    protected override void DoPropertyChanged(string name, object? before, object? after)
    {
        // During a recalculation, a nested call returns at once and also skips
        // base.DoPropertyChanged. This stops setting TotalCost from a Duration change from looping
        // back to recompute HourlyCost.
        if (bChanging)
        {
            return;
        }

        try
        {
            bChanging = true;
            // The type test on after guards against null or unexpected values, which fall through
            // to the base call without any recalculation.
            if (name.Equals(nameof(Duration)) && after is TimeSpan duration)
            {
                // For example, HourlyCost 50 and a Duration of 1h30m (1.5 hours) give a TotalCost
                // of 75.
                TotalCost = HourlyCost * duration.TotalHours;
            }
            else if (name.Equals(nameof(HourlyCost)) && after is double hourlyCost)
            {
                // Uses the new value from after, together with the stored Duration.
                TotalCost = hourlyCost * Duration.TotalHours;
            }
            else if (name.Equals(nameof(TotalCost)) && after is double totalCost)
            {
                // A zero Duration would divide by zero, so it becomes one hour first. For example,
                // a TotalCost of 120 then gives an HourlyCost of 120; with a Duration of 2h it
                // would give 60.
                if(Duration == TimeSpan.Zero)
                {
                    Duration = TimeSpan.FromHours(1);
                }
                HourlyCost = totalCost / Duration.TotalHours;
            }
        }
        finally
        {
            // The finally block clears the flag even if a setter throws, so later changes still
            // recalculate.
            bChanging = false;
        }
        
        // Reached only for the outer change; the base call runs after the dependent values have
        // been updated.
        base.DoPropertyChanged(name, before, after);
    }
}
