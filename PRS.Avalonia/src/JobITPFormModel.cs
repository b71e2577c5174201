/*
 * Model over the forms attached to job inspection plans, built from a host, a filter factory and
 * an optional filename factory, all passed straight to the base.
 */
using System;
using System.Linq.Expressions;

using ObmeLor.Avalonia;
using Selnoto.Classes;
using ObmeLor.Core;

namespace PRS.Avalonia;

/// <summary>
/// Repository of form instances attached to job inspection plans.
/// </summary>
public class JobITPFormModel : DigitalFormInstanceModel<JobITPFormModel, JobITPFormShell, JobITPForm>
{
    public JobITPFormModel(IModelHost host, Func<Filter<JobITPForm>> filter, Func<string>? filename = null) : base(host, filter, filename)
    {
        
    }

    /// <summary>
    /// Selects forms through their parent plan's job ID.
    /// </summary>
    public static Filter<JobITPForm> JobFilter(Guid? jobID) => Filter<JobITPForm>.Where(x => x.Parent.Job.ID).IsEqualTo(jobID);
}
