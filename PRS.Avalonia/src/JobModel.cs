/*
 * Repository of jobs, passing host, filter and optional file name straight to the core repository.
 */
using System;
using ObmeLor.Avalonia;
using Selnoto.Classes;
using ObmeLor.Core;

namespace PRS.Avalonia;

public class JobModel : CoreRepository<JobModel, JobShell, Job>
{
    public JobModel(IModelHost host, Func<Filter<Job>> filter, Func<string>? filename = null) : base(host, filter, filename)
    {
        
    }
}
