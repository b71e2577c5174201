/*
 * Represents one planner row: a job stage, a job, or, with neither set, the Available row, with
 * its ID, parent and name derived from whichever is set. Values and Required map dates to amounts
 * for that row.
 */
using System;
using System.Collections.Generic;

using Selnoto.Classes;

using ObmeLor.Core;

namespace PrivaTor;

public class JobResourcePlannerGridItem : BaseObject
{
    public Guid ID => JobStage?.ID ?? Job?.ID ?? CoreUtils.FullGuid;

    public Job? Job { get; set; }

    /// <summary>
    /// Only stage rows have a parent, their job's ID; job and Available rows get Guid.Empty.
    /// </summary>
    public Guid ParentID => JobStage is null ? Guid.Empty : Job?.ID ?? Guid.Empty;

    public JobStage? JobStage { get; set; }

    public String Name => JobStage is not null ? JobStage.Name : (Job is not null ? Job.JobNumber + ": " + Job.Name : "Available");

    public List<WorkingDayHours>? WorkingHours { get; set; } // if working hours per day is set, then this is the breakdown by day

    public Dictionary<DateTime, double> Values { get; set; } = new Dictionary<DateTime, double>();
    public Dictionary<DateTime, double> Required { get; set; } = new Dictionary<DateTime, double>();

    /// <summary>
    /// Only stage rows are limited; the range compares dates only and includes both ends.
    /// </summary>
    public bool IsEnabled(DateTime date)
    {
        if (JobStage is not null)
        {
            if (date.Date < JobStage.StartDate.Date || date.Date > JobStage.EndDate.Date)
            {
                return false;
            }
        }
        return true;
    }
}
