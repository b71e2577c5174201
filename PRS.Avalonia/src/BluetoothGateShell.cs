/*
 * Gives a read-only view of the link between a job and a tracker. It maps the job's ID, number and
 * name, the tracker's ID and device ID, and the gate and job-site flag onto properties of the same
 * names.
 */
using System;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using Selnoto.Classes;

namespace PRS.Avalonia;

public class BluetoothGateShell : Shell<BluetoothGateModel, JobTracker>
{
    public Guid JobID => Get<Guid>();
    public string JobNumber => Get<string>();
    public string JobName => Get<string>();
    public Guid TrackerID => Get<Guid>();
    public string DeviceID => Get<string>();
    public string Gate => Get<string>();
    public bool IsJobSite => Get<bool>();

    /// <summary>
    /// Every property here has only a getter, so these columns are shown through this shell but
    /// never written back by it.
    /// </summary>
    protected override void ConfigureColumns(ShellColumns<BluetoothGateModel, JobTracker> columns)
    {
        columns.Map(nameof(JobID), x => x.Job.ID)
            .Map(nameof(JobNumber), x => x.Job.JobNumber)
            .Map(nameof(JobName), x => x.Job.Name)
            .Map(nameof(TrackerID), x => x.Tracker.ID)
            .Map(nameof(DeviceID), x => x.Tracker.DeviceID)
            .Map(nameof(Gate), x => x.Gate)
            .Map(nameof(IsJobSite), x => x.IsJobSite);
    }
}
