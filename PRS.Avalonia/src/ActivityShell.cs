using System;
using System.Linq;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

/// <summary>
/// Repository of the activities open to employees, read through their EmployeeActivity rows; the
/// digital forms of those activities come back in the same query.
/// </summary>
public class ActivityModel : CoreRepository<ActivityModel, ActivityShell, EmployeeActivity>
{
    private CoreTable? _forms;

    public ActivityModel(IModelHost host, Func<Filter<EmployeeActivity>> filter, Func<string>? filename = null) : base(host, filter, filename)
    {
    }

    protected override void BeforeLoad(MultiQuery query)
    {
        base.BeforeLoad(query);
        query.Add<ActivityForm>(
            Filter<ActivityForm>.Where(x => x.Activity.ID).InQuery(EffectiveFilter(), x => x.Activity.ID),
            Columns.None<ActivityForm>().Add(x => x.Activity.ID).Add(x => x.Form.ID));
    }

    protected override void AfterLoad(MultiQuery query)
    {
        base.AfterLoad(query);
        _forms = query.Get<ActivityForm>();
    }

    public Guid[] FormsOf(Guid activityID) => _forms?.Rows
        .Where(x => x.Get<ActivityForm, Guid>(c => c.Activity.ID) == activityID)
        .Select(x => x.Get<ActivityForm, Guid>(c => c.Form.ID)).ToArray() ?? [];
}

/// <summary>
/// One activity an employee may book. ID is the activity's own ID, which is what assignments and
/// leave requests store.
/// </summary>
public class ActivityShell : Shell<ActivityModel, EmployeeActivity>
{
    public new Guid ID => Get<Guid>("ActivityID");
    public string Code => Get<string>();
    public string Description => Get<string>();
    public string Color => Get<string>();
    public bool IsLeave => Get<bool>();

    /// <summary>
    /// The digital forms the activity asks for.
    /// </summary>
    public Guid[] Forms => Parent.FormsOf(ID);

    protected override void ConfigureColumns(ShellColumns<ActivityModel, EmployeeActivity> columns)
    {
        columns.Map("ActivityID", x => x.Activity.ID)
            .Map(nameof(Code), x => x.Activity.Code)
            .Map(nameof(Description), x => x.Activity.Description)
            .Map(nameof(Color), x => x.Activity.Color)
            .Map(nameof(IsLeave), x => x.Activity.IsLeave);
    }
}
