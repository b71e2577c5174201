/*
 * Builds one row for each pair of a filtered employee and a standard leave entry, so 3 matching
 * employees and 2 standard leave entries give 6 rows. The mappings copy each StandardLeave's leave
 * type, dates, times and creation date onto the IEmployeeLeaveRequest columns. Constants then fill
 * in an approved status and an empty leave request link, since these rows come from no
 * LeaveRequest.
 */
#nullable disable
using System;
using ObmeLor.Core;

namespace Selnoto.Classes;

public class EmployeeStandardLeaveGenerator : AutoEntityCartesianGenerator<IEmployeeLeaveRequest>
{
    public override void Configure()
    {
        // Only employees that pass the filter from LookupFactory take part, and each one's ID
        // becomes EmployeeLink.ID.
        AddTable<Employee>(LookupFactory.DefineFilter<Employee>())
            .AddMapping(x => x.ID, x=>x.EmployeeLink.ID);
        // No filter is passed for StandardLeave, so its rows are not narrowed here; its Created
        // date is reused as Approved and its ID becomes StandardLeave.ID.
        AddTable<StandardLeave>(null)
            .AddMapping(x=>x.LeaveType.ID, x=>x.LeaveType.ID)
            .AddMapping(x=>x.From, x=>x.From)
            .AddMapping(x=>x.FromTime, x=>x.FromTime)
            .AddMapping(x=>x.To, x=>x.To)
            .AddMapping(x=>x.ToTime, x=>x.ToTime)
            .AddMapping(x=>x.Created, x=>x.Approved)
            .AddMapping(x=>x.ID, x=>x.StandardLeave.ID);
        // The status constant is given as the enum's name string, Approved, not as the enum value
        // itself.
        AddConstant(LeaveRequestStatus.Approved.ToString(), x=>x.Status);
        // Every generated row gets Guid.Empty as its LeaveRequest ID, because no LeaveRequest
        // backs it.
        AddConstant(Guid.Empty, x=>x.LeaveRequest.ID);
    }

    public override bool Distinct => false;

    /// <summary>
    /// Each (employee, standard leave) pair appears once in the product, so together the two IDs
    /// identify a single row.
    /// </summary>
    public override Column<IEmployeeLeaveRequest>[] IDColumns => [
        new(x => x.EmployeeLink.ID),
        new(x => x.StandardLeave.ID)
    ];
}

[AutoEntity(typeof(EmployeeStandardLeaveGenerator))]
[Obsolete("Not Used at this stage")]
[EntitySecurity(typeof(CanView<Employee>), typeof(CanEdit<Employee>), typeof(CanEdit<Employee>))]
public class EmployeeStandardLeave : Entity, IRemotable, IPersistent, IEmployeeLeaveRequest, ILicense<LeaveManagementLicense>
{
    public EmployeeLink EmployeeLink
    {
        get => GetValue<EmployeeLink>("EmployeeLink");
        set => SetValue<EmployeeLink>("EmployeeLink", value);
    }
    public LeaveRequestActivityLink LeaveType
    {
        get => GetValue<LeaveRequestActivityLink>("LeaveType");
        set => SetValue<LeaveRequestActivityLink>("LeaveType", value);
    }
    public DateTime From
    {
        get => GetValue<DateTime>("From");
        set => SetValue<DateTime>("From", value);
    }
    
    public TimeSpan FromTime
    {
        get => GetValue<TimeSpan>("FromTime");
        set => SetValue<TimeSpan>("FromTime", value);
    }
    public DateTime To
    {
        get => GetValue<DateTime>("To");
        set => SetValue<DateTime>("To", value);
    }
    public TimeSpan ToTime
    {
        get => GetValue<TimeSpan>("ToTime");
        set => SetValue<TimeSpan>("ToTime", value);
    }
    public DateTime Approved
    {
        get => GetValue<DateTime>("Approved");
        set => SetValue<DateTime>("Approved", value);
    }
    public LeaveRequestStatus Status
    {
        get => GetValue<LeaveRequestStatus>("Status");
        set => SetValue<LeaveRequestStatus>("Status", value);
    }
    public LeaveRequestLink LeaveRequest
    {
        get => GetValue<LeaveRequestLink>("LeaveRequest");
        set => SetValue<LeaveRequestLink>("LeaveRequest", value);
    }
    public StandardLeaveLink StandardLeave
    {
        get => GetValue<StandardLeaveLink>("StandardLeave");
        set => SetValue<StandardLeaveLink>("StandardLeave", value);
    }
}
