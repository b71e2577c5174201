using System;
using ObmeLor.Core;

namespace PrivaTor;

/// <summary>
/// One time block of a single window title for a day. Tracker holds the ID of the remembered
/// WindowTracker for that title, or Guid.Empty if none.
/// </summary>
public class WindowTrackerHistory : BaseObject
{
    public Selnoto.Classes.EmployeeLink Employee => InitializeField(ref _employee);
    private Selnoto.Classes.EmployeeLink? _employee;
    public TimeSpan Start { get; set; }
    public TimeSpan Finish { get; set; }
    public string Window { get; set; }
    
    public Selnoto.Classes.JobLink Job => InitializeField(ref _job);
    private Selnoto.Classes.JobLink? _job;

    public Selnoto.Classes.JobITPLink ITP => InitializeField(ref _iTP);
    private Selnoto.Classes.JobITPLink? _iTP;

    public Selnoto.Classes.ActivityLink Activity => InitializeField(ref _activity);
    private Selnoto.Classes.ActivityLink? _activity;
    public Guid Tracker { get; set; }
}
