/*
 * Stores one cost-centre line under a job scope, with a Cost entered directly, a percentage Markup
 * and a derived Sell. DoPropertyChanged keeps Sell equal to Cost scaled by (100 + Markup) / 100
 * whenever either input changes. Deleting the job or scope removes the line, while deleting the
 * cost centre only clears its link.
 */
using ObmeLor.Core;

namespace Selnoto.Classes;

[EntitySecurity(typeof(CanView<Job>), typeof(CanEdit<Job>), typeof(CanEdit<Job>))]
public class JobScopeCostCentre : Entity, IRemotable, IPersistent, IOneToMany<Job>, IOneToMany<JobScope>,
    ILicense<ProjectManagementLicense>
{
    private JobLink _Job;
    [NullEditor]
    [EntityRelationship(DeleteAction.Cascade)]
    public JobLink Job
    {
        get => GetValue(ref _Job);
        set => SetValue(ref _Job, value);
    }

    private JobScopeLink _Scope;
    [NullEditor]
    [EntityRelationship(DeleteAction.Cascade)]
    public JobScopeLink Scope
    {
        get => GetValue(ref _Scope);
        set => SetValue(ref _Scope, value);
    }

    private CostCentreLink _CostCentre;
    [EditorSequence(1)]
    [EntityRelationship(DeleteAction.SetNull)]
    public CostCentreLink CostCentre
    {
        get => GetValue(ref _CostCentre);
        set => SetValue(ref _CostCentre, value);
    }

    private double _Cost;
    [EditorSequence(2)]
    [CurrencyEditor(Summary = Summary.Sum)]
    public double Cost { get => GetValue(ref _Cost); set => SetValue(ref _Cost, value); }

    private double _Markup;
    [EditorSequence(3)]
    public double Markup { get => GetValue(ref _Markup); set => SetValue(ref _Markup, value); }

    private double _Sell;
    [EditorSequence(4)]
    [CurrencyEditor(Editable = Editable.Disabled, Summary = Summary.Sum)]
    public double Sell { get => GetValue(ref _Sell); set => SetValue(ref _Sell, value); }

    /// <summary>
    /// Cost is typed in here rather than computed, so only Cost and Markup drive Sell. A null new
    /// value counts as zero. For example, a Cost of 250 with a Markup of 10 gives a Sell of 275.
    /// </summary>
    protected override void DoPropertyChanged(string name, object before, object after)
    {
        base.DoPropertyChanged(name, before, after);
        if (name.Equals(nameof(Cost)))
            Sell = ((double?)after ?? 0.0) * ((100.0 + Markup) / 100.0);
        else if (name.Equals(nameof(Markup))) Sell = Cost * ((100.0 + ((double?)after ?? 0.0)) / 100.0);
    }
}
