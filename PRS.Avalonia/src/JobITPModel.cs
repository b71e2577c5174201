/*
 * Model over job inspection plans; it passes the host, filter factory and optional filename
 * factory to the base.
 */
using System;

using ObmeLor.Avalonia;
using Selnoto.Classes;
using ObmeLor.Core;
using System.Linq.Expressions;

namespace PRS.Avalonia;

/// <summary>
/// Repository of job inspection plans.
/// </summary>
public class JobITPModel : CoreRepository<JobITPModel, JobITPShell, JobITP>
{
    public JobITPModel(IModelHost host, Func<Filter<JobITP>> filter, Func<string>? filename = null) : base(host, filter, filename)
    {
    }

    /// <summary>
    /// Compares the plan's own job ID directly with the given, possibly null, ID.
    /// </summary>
    public static Filter<JobITP> JobFilter(Guid? jobID) => Filter<JobITP>.Where(x => x.Job.ID).IsEqualTo(jobID);
}
