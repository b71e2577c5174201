/*
 * Row view of a timesheet: the constructor reads the date, the worked start and finish, the
 * approved start, finish and Approved date, activity details, notes and employee from a CoreRow.
 * GetColumns lists the same columns plus ID.
 */
using Selnoto.Classes;

using System;

namespace PrivaTor;

public class TimeSheetModel : Model<TimeSheetModel, TimeSheet>
{
    public DateTime Date { get; }
    public TimeSpan Start { get; }
    public TimeSpan Finish { get; }

    /// <summary>
    /// The approved times sit beside Start and Finish; both pairs are loaded, and neither overrides
    /// the other here.
    /// </summary>
    public TimeSpan ApprovedStart { get; }
    public TimeSpan ApprovedFinish { get; }
    public DateTime Approved { get; }

    public string Code { get; }
    public string Color { get; }
    public string Subject { get; }
    public string Notes { get; }
    public Guid EmployeeID { get; }

    public TimeSheetModel(ObmeLor.Core.CoreRow row) : base(row)
    {
        Date = Get(x => x.Date);
        Start = Get(x => x.Start);
        Finish = Get(x => x.Finish);
        ApprovedStart = Get(x => x.ApprovedStart);
        ApprovedFinish = Get(x => x.ApprovedFinish);
        Approved = Get(x => x.Approved);
        // Code is the activity's stored code, unlike the leave models, which codify a description.
        Code = Get(x => x.Activity.Code);
        Subject = Get(x => x.Activity.Description);
        Color = Get(x => x.Activity.Color);
        Notes = Get(x => x.Notes);
        EmployeeID = Get(x => x.Employee.ID);
    }

    public override ObmeLor.Core.Columns<TimeSheet> GetColumns()
    {
        return ObmeLor.Core.Columns.None<TimeSheet>()
            .Add(x => x.ID)
            .Add(x => x.Date)
            .Add(x => x.Start)
            .Add(x => x.Finish)
            .Add(x => x.ApprovedStart)
            .Add(x => x.ApprovedFinish)
            .Add(x => x.Approved)
            .Add(x => x.Employee.ID)
            .Add(x => x.Activity.Code)
            .Add(x => x.Activity.Description)
            .Add(x => x.Activity.Color)
            .Add(x => x.Notes)
            ;
    }
}
