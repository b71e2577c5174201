/*
 * Exposes one assignment row as bindable properties. ConfigureColumns maps each property name to a
 * path on the Assignment entity: the employee, booked and actual times, job, task, activity and
 * delivery. The accessors read and write those columns through Get/Set and their nullable
 * variants. Derived properties build display text, schedule times, colours and map coordinates
 * from the mapped values. Setters for the parts of the job, task and activity labels also signal
 * the combined label so it refreshes.
 */
using System;
using System.Collections.ObjectModel;
using Avalonia.Media;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using static Selnoto.Classes.Assignment;

namespace PRS.Avalonia;

public class AssignmentShell : Shell<AssignmentModel, Selnoto.Classes.Assignment>
{
    public string Title
    {
        get => Get<string>();
        set => Set(value);
    }

    public Guid EmployeeID
    {
        get => Get<Guid>();
        set => Set(value);
    }

    public string EmployeeName
    {
        get => Get<string>();
        set => Set(value);
    }

    public int Number
    {
        get => Get<int>();
        set => Set(value);
    }

    public string? Description
    {
        get => Get<string>();
        set => Set(value);
    }

    public double Latitude
    {
        get => Get<double>();
        set => Set(value);
    }

    public double Longitude
    {
        get => Get<double>();
        set => Set(value);
    }

    public DateTime Completed
    {
        get => Get<DateTime>();
        set => Set(value);
    }

    public Guid DeliveryID => Get<Guid>();

    /// <summary>
    /// Latitude and Longitude come from the job's site address location, not from the assignment
    /// itself. DeliveryID is mapped here but only has a getter.
    /// </summary>
    protected override void ConfigureColumns(ShellColumns<AssignmentModel, Selnoto.Classes.Assignment> columns)
    {
        columns.Map(nameof(EmployeeID), x => x.Employee.ID)
            .Map(nameof(EmployeeName), x => x.Employee.Name)
            .Map(nameof(Number), x => x.Number)
            .Map(nameof(Title), x => x.Title)
            .Map(nameof(Description), x => x.Description)
            .Map(nameof(Date), x => x.Date)
            .Map(nameof(BookedStart), x => x.Booked.Start)
            .Map(nameof(BookedDuration), x => x.Booked.Duration)
            .Map(nameof(BookedFinish), x => x.Booked.Finish)
            .Map(nameof(ActualStart), x => x.Actual.Start)
            .Map(nameof(ActualDuration), x => x.Actual.Duration)
            .Map(nameof(ActualFinish), x => x.Actual.Finish)
            .Map(nameof(Completed), x => x.Completed)
            .Map(nameof(JobID), x => x.Job.ID)
            .Map(nameof(JobNumber), x => x.Job.JobNumber)
            .Map(nameof(JobName), x => x.Job.Name)
            .Map(nameof(Latitude), x => x.Job.SiteAddress.Location.Latitude)
            .Map(nameof(Longitude), x => x.Job.SiteAddress.Location.Longitude)
            .Map(nameof(TaskID), x => x.Task.ID)
            .Map(nameof(TaskNumber), x => x.Task.Number)
            .Map(nameof(TaskName), x => x.Task.Title)
            .Map(nameof(ActivityID), x => x.Activity.ID)
            .Map(nameof(ActivityCode), x => x.Activity.Code)
            .Map(nameof(ActivityDescription), x => x.Activity.Description)
            .Map(nameof(ActivityColor), x => x.Activity.Color)
            .Map(nameof(DeliveryID), x => x.Delivery.ID);
    }

    /// <summary>
    /// Date and the booked and actual times use the nullable accessors, so an unset value reads as
    /// null. StartTime and EndTime later replace those nulls with zero.
    /// </summary>
    public DateTime? Date
    {
        get => GetNullable<DateTime>();
        set => SetNullable(value);
    }

    public TimeSpan? ActualStart
    {
        get => GetNullable<TimeSpan>();
        set => SetNullable(value);
    }

    public TimeSpan? ActualDuration
    {
        get => GetNullable<TimeSpan>();
        set => SetNullable(value);
    }

    public TimeSpan? ActualFinish
    {
        get => GetNullable<TimeSpan>();
        set => SetNullable(value);
    }

    public TimeSpan? BookedStart
    {
        get => GetNullable<TimeSpan>();
        set => SetNullable(value);
    }

    public TimeSpan? BookedDuration
    {
        get => GetNullable<TimeSpan>();
        set => SetNullable(value);
    }

    public TimeSpan? BookedFinish
    {
        get => GetNullable<TimeSpan>();
        set => SetNullable(value);
    }

    public Guid JobID
    {
        get => Get<Guid>();
        set => Set(value);
    }

    public string JobNumber
    {
        get => Get<string>();
        set
        {
            // Set receives false here, and JobDisplay is signalled explicitly because it is
            // computed from JobNumber and JobName.
            Set(value, false);
            DoPropertyChanged("JobDisplay");
        }
    }

    public string JobName
    {
        get => Get<string>();
        set
        {
            Set(value, false);
            DoPropertyChanged("JobDisplay");
        }
    }

    public Guid TaskID
    {
        get => Get<Guid>();
        set => Set(value);
    }

    public int TaskNumber
    {
        get => Get<int>();
        set
        {
            // TaskDisplay is built from TaskNumber and TaskName, so a change to either is
            // signalled for it too.
            Set(value, false);
            DoPropertyChanged("TaskDisplay");
        }
    }

    public string TaskName
    {
        get => Get<string>();
        set
        {
            Set(value, false);
            DoPropertyChanged("TaskDisplay");
        }
    }

    public Guid ActivityID
    {
        get => Get<Guid>();
        set => Set(value);
    }

    public string ActivityCode
    {
        get => Get<string>();
        set
        {
            // ActivityDisplay depends on ActivityCode and ActivityDescription, and ActivityColor
            // signals it as well.
            Set(value, false);
            DoPropertyChanged("ActivityDisplay");
        }
    }

    public string ActivityDescription
    {
        get => Get<string>();
        set
        {
            Set(value, false);
            DoPropertyChanged("ActivityDisplay");
        }
    }

    public string ActivityColor
    {
        get => Get<string>();
        set
        {
            Set(value, false);
            DoPropertyChanged("ActivityDisplay");
        }
    }

    /// <summary>
    /// The label depends on JobID alone: if the ID is empty, the placeholder shows even when the
    /// number and name hold text. For example, J100 and Fitout give "J100: Fitout".
    /// </summary>
    public string JobDisplay => JobID != Guid.Empty ? $"{JobNumber}: {JobName}" : "(No Job Selected)";

    public string ActivityDisplay => ActivityID != Guid.Empty
        ? $"{ActivityCode}: {ActivityDescription}"
        : "(No Activity Selected)";

    public string TaskDisplay => TaskID != Guid.Empty ? $"{TaskNumber}: {TaskName}" : "(No Task Selected)";

    /// <summary>
    /// For example, Number 42, JobNumber J100 and Title Install give "42(J100) Install". With no
    /// job it gives "42 Install".
    /// </summary>
    public string Subject => $"{Number}{(JobID != Guid.Empty ? "(" + JobNumber + ")" : "")} {Title}";

    public string ShortDisplay
    {
        get
        {
            // The first letter of the first word keeps its case and the second word's first letter
            // is upper-cased. So "jane smith" with job J100 gives "jS J100", and a single-word
            // name gives only one initial.
            var names = EmployeeName.Split(' ');
            return $"{(names[0].Length > 0 ? names[0].Substring(0, 1) : "")}{(names.Length > 1 && names[1].Length > 0 ? names[1].Substring(0, 1).ToUpper() : "")} {JobNumber}";
        }
    }

    /// <summary>
    /// An assignment counts as completed once Completed is non-empty according to
    /// CoreUtils.IsEmpty.
    /// </summary>
    public bool IsCompleted => !CoreUtils.IsEmpty(Completed);

    /// <summary>
    /// EffectiveTime, from the static Assignment import, picks between the actual and booked times,
    /// with nulls replaced by zero. The result is added to Date, and a null Date starts from
    /// DateTime's default value.
    /// </summary>
    public DateTime StartTime =>
        (Date ?? new DateTime()).Add(EffectiveTime(ActualStart ?? new TimeSpan(), BookedStart ?? new TimeSpan()));

    public DateTime EndTime =>
        (Date ?? new DateTime()).Add(EffectiveTime(ActualFinish ?? new TimeSpan(), BookedFinish ?? new TimeSpan()));

    /// <summary>
    /// Falls back to silver when ActivityColor is blank or cannot be parsed by Color.TryParse.
    /// </summary>
    public Color BackgroundColor =>
        string.IsNullOrWhiteSpace(ActivityColor) || !Color.TryParse(ActivityColor, out var color)
            ? Colors.Silver
            : color;

    public IBrush Background => new SolidColorBrush(BackgroundColor);

    public Color TextColor => Colors.Black;

    /// <summary>
    /// Returns a new single-element collection holding the employee ID on every read.
    /// </summary>
    public ObservableCollection<object> ResourceIds => new ObservableCollection<object>() { EmployeeID };

    /// <summary>
    /// PointF takes X then Y, so longitude becomes X and latitude Y, both narrowed to float.
    /// </summary>
    public System.Drawing.PointF Coordinates => new System.Drawing.PointF((float) Longitude, (float) Latitude);
}
