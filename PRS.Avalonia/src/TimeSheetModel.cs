/*
 * Exposes timesheet records to the Avalonia client through a repository of shells. Each shell is a
 * flat row of properties whose values the base class stores through Get and Set. ConfigureColumns
 * ties each property name to a TimeSheet column, including nested start/finish location and job
 * fields. The shell also derives Start and Finish, which pick the approved times once Approved is
 * set and the actual times otherwise.
 */
using System;
using System.Linq.Expressions;

using Selnoto.Classes;

using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia;

/// <summary>
/// Repository for TimeSheet records; its type arguments pair this model with TimeSheetShell as the
/// row type.
/// </summary>
public class TimeSheetModel : CoreRepository<TimeSheetModel, TimeSheetShell, TimeSheet>
{
    /// <summary>
    /// Passes the host and the filter factory straight to the base repository and adds no behaviour
    /// of its own.
    /// </summary>
    public TimeSheetModel(IModelHost host, Func<Filter<TimeSheet>> filter) : base(host, filter)
    {
    }
}

public class TimeSheetShell : Shell<TimeSheetModel, TimeSheet>
{
    public Guid EmployeeID
    {
        get => Get<Guid>();
        set => Set(value);
    }

    public DateTime Date
    {
        get => Get<DateTime>();
        set => Set(value);
    }

    /// <summary>
    /// Holds the TimeSheet Start column, which is the recorded time; the approved time is kept
    /// separately.
    /// </summary>
    public TimeSpan ActualStart
    {
        get => Get<TimeSpan>();
        set => Set(value);
    }

    public TimeSpan ActualFinish
    {
        get => Get<TimeSpan>();
        set => Set(value);
    }
    
    /// <summary>
    /// Private, so callers can only reach the approved start through Start; it is still mapped to
    /// ApprovedStart like the public fields.
    /// </summary>
    private TimeSpan _approvedstart
    {
        get => Get<TimeSpan>();
        set=> Set(value);
    }

    private TimeSpan _approvedfinish
    {
        get => Get<TimeSpan>();
        set=> Set(value);
    }

    /// <summary>
    /// An empty value means not yet approved; Start and Finish test it with IsEmpty.
    /// </summary>
    public DateTime Approved
    {
        get => Get<DateTime>();
        set => Set(value);
    }

    /// <summary>
    /// Read-only and not mapped to any column. For example, with Approved set and ApprovedStart
    /// 08:00, it returns 08:00 even if ActualStart is 07:52; with Approved empty it returns 07:52.
    /// </summary>
    public TimeSpan Start
    {
        get
        {
            if (!Approved.IsEmpty())
                return _approvedstart;
            return ActualStart;
        }
    }

    public TimeSpan Finish
    {
        get
        {
            if (!Approved.IsEmpty())
                return _approvedfinish;
            return ActualFinish;
        }
    }

    /// <summary>
    /// Separate from StartAddress and FinishAddress, which come from the location records.
    /// </summary>
    public string Address
    {
        get => Get<string>();
        set => Set(value);
    }

    /// <summary>
    /// Flattened from TimeSheet.StartLocation so the shell exposes plain values instead of the
    /// nested object.
    /// </summary>
    public double StartLongitude
    {
        get => Get<double>();
        set => Set(value);
    }

    public double StartLatitude
    {
        get => Get<double>();
        set => Set(value);
    }

    public string StartAddress
    {
        get => Get<string>();
        set => Set(value);
    }

    public DateTime StartTimeStamp
    {
        get => Get<DateTime>();
        set => Set(value);
    }

    public double FinishLongitude
    {
        get => Get<double>();
        set => Set(value);
    }

    public double FinishLatitude
    {
        get => Get<double>();
        set => Set(value);
    }

    public string FinishAddress
    {
        get => Get<string>();
        set => Set(value);
    }

    public DateTime FinishTimeStamp
    {
        get => Get<DateTime>();
        set => Set(value);
    }

    /// <summary>
    /// JobID, JobNumber and JobName are all read from the linked Job.
    /// </summary>
    public Guid JobID
    {
        get => Get<Guid>();
        set => Set(value);
    }

    public string JobNumber
    {
        get => Get<string>();
        set => Set(value);
    }

    public string JobName
    {
        get => Get<string>();
        set => Set(value);
    }

    public string Notes
    {
        get => Get<string>();
        set => Set(value);
    }

    public string SoftwareVersion
    {
        get => Get<string>();
        set => Set(value);
    }

    /// <summary>
    /// Keys come from nameof, so renaming a property also renames its key. Start and Finish are not
    /// mapped because they are computed from the mapped fields.
    /// </summary>
    protected override void ConfigureColumns(ShellColumns<TimeSheetModel, TimeSheet> columns)
    {
        columns
            .Map(nameof(Date), x => x.Date)
            .Map(nameof(ActualStart), x => x.Start)
            .Map(nameof(ActualFinish), x => x.Finish)
            .Map(nameof(_approvedstart), x=> x.ApprovedStart)
            .Map(nameof(_approvedfinish), x=> x.ApprovedFinish)
            .Map(nameof(Approved), x => x.Approved)
            .Map(nameof(Address), x => x.Address)
            .Map(nameof(StartLongitude), x => x.StartLocation.Longitude)
            .Map(nameof(StartLatitude), x => x.StartLocation.Latitude)
            .Map(nameof(StartAddress), x => x.StartLocation.Address)
            .Map(nameof(StartTimeStamp), x => x.StartLocation.Timestamp)
            .Map(nameof(FinishLongitude), x => x.FinishLocation.Longitude)
            .Map(nameof(FinishLatitude), x => x.FinishLocation.Latitude)
            .Map(nameof(FinishAddress), x => x.FinishLocation.Address)
            .Map(nameof(FinishTimeStamp), x => x.FinishLocation.Timestamp)
            .Map(nameof(JobID), x => x.Job.ID)
            .Map(nameof(JobNumber), x => x.Job.JobNumber)
            .Map(nameof(JobName), x => x.Job.Name)
            .Map(nameof(Notes), x => x.Notes)
            .Map(nameof(SoftwareVersion), x => x.SoftwareVersion)
            .Map(nameof(EmployeeID), x => x.Employee.ID);
    }
}
