/*
 * Stores one activity line under a job scope, tying it to a job, a scope and an assignment
 * activity, with hours charged at an hourly rate. Cost and Sell are derived fields.
 * DoPropertyChanged recomputes them whenever Hours, Rate or Markup changes, and the editor shows
 * both as read-only with summed totals. Deleting the job or scope removes the line, while deleting
 * the activity only clears the link.
 */
using System;

using ObmeLor.Core;

namespace Selnoto.Classes;

[EntitySecurity(typeof(CanView<Job>), typeof(CanEdit<Job>), typeof(CanEdit<Job>))]
public class JobScopeActivity : Entity, IRemotable, IPersistent, IOneToMany<Job>, IOneToMany<JobScope>, ILicense<ProjectManagementLicense>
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

    private AssignmentActivityLink _Activity;
    [EditorSequence(1)]
    [EntityRelationship(DeleteAction.SetNull)]
    public AssignmentActivityLink Activity
    {
        get => GetValue(ref _Activity);
        set => SetValue(ref _Activity, value);
    }

    private TimeSpan _Hours;
    [EditorSequence(2)]
    [DurationEditor(Summary = Summary.Sum)]
    public TimeSpan Hours { get => GetValue(ref _Hours); set => SetValue(ref _Hours, value); }

    private double _Rate;
    [EditorSequence(3)]
    public double Rate { get => GetValue(ref _Rate); set => SetValue(ref _Rate, value); }

    private double _Cost;
    [EditorSequence(4)]
    [CurrencyEditor(Editable = Editable.Disabled, Summary = Summary.Sum)]
    public double Cost { get => GetValue(ref _Cost); set => SetValue(ref _Cost, value); }

    /// <summary>
    /// Markup is a percentage added on top of Cost, so 20 makes Sell 120% of Cost.
    /// </summary>
    private double _Markup;
    [EditorSequence(5)]
    public double Markup { get => GetValue(ref _Markup); set => SetValue(ref _Markup, value); }

    private double _Sell;
    [EditorSequence(6)]
    [CurrencyEditor(Editable = Editable.Disabled, Summary = Summary.Sum)]
    public double Sell { get => GetValue(ref _Sell); set => SetValue(ref _Sell, value); }

    /// <summary>
    /// Each branch reads the new value from after rather than from the property, and treats null as
    /// zero. For example, Hours of 2:30 at a Rate of 40 gives a Cost of 100, and a Markup of 20
    /// then gives a Sell of 120.
    /// </summary>
    protected override void DoPropertyChanged(string name, object before, object after)
    {
        base.DoPropertyChanged(name, before, after);
        if (name.Equals(nameof(Hours)))
        {
            Cost = Rate * (((TimeSpan?)after)?.TotalHours ?? 0);
            Sell = Cost * ((100.0 + Markup) / 100.0);
        }
        else if (name.Equals(nameof(Rate)))
        {
            Cost = Hours.TotalHours * (((double?)after) ?? 0.0);
            Sell = Cost * ((100.0 + Markup) / 100.0);
        }
        else if (name.Equals(nameof(Markup)))
        {
            Sell = Cost * ((100.0 + (((double?)after) ?? 0.0)) / 100.0);
        }
    }
}
