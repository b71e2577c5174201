/*
 * Row view of a standard leave: the constructor reads the leave type description, raw and
 * codified, its color, and the from and to dates and times. GetColumns lists these, with ID for
 * the base.
 */
using Selnoto.Classes;

using ObmeLor.Core;

using System;

namespace PrivaTor;

public class StandardLeaveModel : Model<StandardLeaveModel, StandardLeave>
{
    public string Code { get; }
    public string Subject { get; }
    public string Color { get; }
    public DateTime From { get; }
    public TimeSpan FromTime { get; }
    public DateTime To { get; }
    public TimeSpan ToTime { get; }

    public StandardLeaveModel(CoreRow row) : base(row)
    {
        // Codify receives the description, the same value Subject holds unchanged.
        Code = CoreUtils.Codify(Get(c => c.LeaveType.Description));
        Subject = Get(c => c.LeaveType.Description);
        Color = Get(c => c.LeaveType.Color);
        From = Get(c => c.From);
        FromTime = Get(c => c.FromTime);
        To = Get(c => c.To);
        ToTime = Get(c => c.ToTime);
    }

    public override Columns<StandardLeave> GetColumns()
    {
        return ObmeLor.Core.Columns.None<StandardLeave>()
            .Add(x => x.ID)
            .Add(c => c.ID)
            .Add(c => c.LeaveType.Description)
            .Add(c => c.Name)
            .Add(c => c.LeaveType.Color)
            .Add(c => c.From)
            .Add(c => c.FromTime)
            .Add(c => c.To)
            .Add(c => c.ToTime);
    }
}
