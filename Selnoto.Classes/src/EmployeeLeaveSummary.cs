/*
 * Presents employee leave as one entity whose rows come from a generator that unions
 * EmployeeStandardLeave and LeaveRequest, both read through IEmployeeLeaveRequest. Each row is
 * keyed by the pair of employee ID and standard leave ID. Every property is held in the entity's
 * value store under its name string.
 */
#nullable disable
using System;
using ObmeLor.Core;

namespace Selnoto.Classes;

public class EmployeeLeaveSummaryGenerator : AutoEntityUnionGenerator<IEmployeeLeaveRequest>
{
    protected override void Configure()
    {
        // EmployeeStandardLeave is itself generated, pairing each filtered employee with each
        // standard leave entry.
        AddTable<EmployeeStandardLeave>();
        AddTable<LeaveRequest>();
    }

    public override bool Distinct => false;

    /// <summary>
    /// The key pairs EmployeeLink.ID with StandardLeave.ID, so a row from EmployeeStandardLeave for
    /// employee E and standard leave S is keyed (E, S).
    /// </summary>
    public override Column<IEmployeeLeaveRequest>[] IDColumns => [
        new(x => x.EmployeeLink.ID),
        new(x => x.StandardLeave.ID)
    ];
}

/// <summary>
/// Obsolete makes any use of the type raise a compiler warning, and access rests on Employee view
/// and edit rights.
/// </summary>
[Obsolete("Not Used at this stage")]
[AutoEntity(typeof(EmployeeLeaveSummaryGenerator))]
[EntitySecurity(typeof(CanView<Employee>), typeof(CanEdit<Employee>), typeof(CanEdit<Employee>))]
public class EmployeeLeaveSummary : Entity, IRemotable, IPersistent, IEmployeeLeaveRequest, ILicense<LeaveManagementLicense>
{
    /// <summary>
    /// The string passed to GetValue and SetValue is the storage key, so a misspelt key reads or
    /// writes a different stored value.
    /// </summary>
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
    /// <summary>
    /// For standard leave rows this holds the StandardLeave Created date, as mapped in
    /// EmployeeStandardLeaveGenerator.
    /// </summary>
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
