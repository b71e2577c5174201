/*
 * Wraps a leave request as properties backed by mapped columns, where ConfigureColumns links each
 * name to the request itself, its employee or its leave type. Start and end are each held as a
 * date plus a separate time value (From with FromTime, To with ToTime). Editable fields have
 * setters, while StatusNotes, Color and OpenForms are read-only.
 */
using System;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

public class LeaveRequestShell : Shell<LeaveRequestModel, LeaveRequest>
{
    public Guid EmployeeID
    {
        get => Get<Guid>();
        set => Set(value);
    }
    /// <summary>
    /// TypeID and TypeDescription come from the linked leave type rather than the request row.
    /// </summary>
    public Guid TypeID
    {
        get => Get<Guid>();
        set => Set(value);
    }
    public string TypeDescription
    {
        get => Get<string>();
        set => Set(value);
    }

    public DateTime From
    {
        get => Get<DateTime>();
        set => Set(value);
    }
    
    /// <summary>
    /// FromTime and ToTime are TimeSpan columns read separately from the From and To dates, so
    /// setting From does not change FromTime.
    /// </summary>
    public TimeSpan FromTime
    {
        get => Get<TimeSpan>();
        set => Set(value);
    }
    
    public DateTime To
    {
        get => Get<DateTime>();
        set => Set(value);
    }
    
    public TimeSpan ToTime
    {
        get => Get<TimeSpan>();
        set => Set(value);
    }

    public LeaveRequestStatus Status
    {
        get => Get<LeaveRequestStatus>();
        set => Set(value);
    }

    /// <summary>
    /// Getter-only, like Color and OpenForms, so it can be shown but not changed through this
    /// shell.
    /// </summary>
    public string StatusNotes => Get<string>();

    /// <summary>
    /// Read from LeaveType.Color, so every request of the same leave type shows the same colour.
    /// </summary>
    public string Color => Get<string>();

    public string Notes
    {
        get => Get<string>();
        set => Set(value);
    }

    public int OpenForms => Get<int>();

    protected override void ConfigureColumns(ShellColumns<LeaveRequestModel, LeaveRequest> columns)
    {
        columns
            .Map(nameof(EmployeeID), x => x.Employee.ID)
            .Map(nameof(TypeID), x => x.LeaveType.ID)
            .Map(nameof(TypeDescription), x => x.LeaveType.Description)
            .Map(nameof(From), x => x.From)
            .Map(nameof(FromTime), x => x.FromTime)
            .Map(nameof(To), x => x.To)
            .Map(nameof(ToTime), x => x.ToTime)
            .Map(nameof(Status), x => x.Status)
            .Map(nameof(StatusNotes), x => x.StatusNotes)
            .Map(nameof(Color), x => x.LeaveType.Color)
            .Map(nameof(Notes), x => x.Notes)
            .Map(nameof(OpenForms), x => x.OpenForms);
    }
}
