/*
 * Read-only view of a leave request row: the constructor pulls the employee, date and time range,
 * leave type, status and notes out of a CoreRow through the base Get. GetColumns names the columns
 * those reads need, plus ID for the base constructor.
 */
using Selnoto.Classes;

using System;

namespace PrivaTor;

public class LeaveRequestModel : Model<LeaveRequestModel, LeaveRequest>
{
    public Guid EmployeeID { get; }
    public DateTime From { get; }
    public TimeSpan FromTime { get; }
    public DateTime To { get; }
    public TimeSpan ToTime { get; }

    public string Code { get; }
    public string Subject { get; }
    public string Color { get; }

    public LeaveRequestStatus Status { get; }

    public string Notes { get; }

    public LeaveRequestModel(ObmeLor.Core.CoreRow row) : base(row)
    {
        EmployeeID = Get(x => x.Employee.ID);
        From = Get(x => x.From);
        FromTime = Get(x => x.FromTime);
        To = Get(x => x.To);
        ToTime = Get(x => x.ToTime);
        // Code and Subject both come from the leave type description; Code is that text passed
        // through CoreUtils.Codify.
        Code = ObmeLor.Core.CoreUtils.Codify(Get(x => x.LeaveType.Description));
        Subject = Get(x => x.LeaveType.Description);
        Color = Get(x => x.LeaveType.Color);
        Status = Get(x => x.Status);
        Notes = Get(x => x.Notes);
    }

    public override ObmeLor.Core.Columns<LeaveRequest> GetColumns()
    {
        return ObmeLor.Core.Columns.None<LeaveRequest>()
            .Add(x => x.ID)
            .Add(x => x.Employee.ID)
            .Add(x => x.From)
            .Add(x => x.FromTime)
            .Add(x => x.To)
            .Add(x => x.ToTime)
            .Add(x => x.LeaveType.Description)
            .Add(x => x.LeaveType.Color)
            .Add(x => x.Status)
            .Add(x => x.Notes)
            ;
    }
}
