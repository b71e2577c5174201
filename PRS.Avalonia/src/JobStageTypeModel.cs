/*
 * Repository of job stage types, forwarding host, filter and optional file name to the core
 * repository unchanged.
 */
using System;

using ObmeLor.Avalonia;
using ObmeLor.Core;
using Selnoto.Classes;

namespace PRS.Avalonia;

public class JobStageTypeModel : CoreRepository<JobStageTypeModel, JobStageTypeShell, JobStageType>
{
    public JobStageTypeModel(IModelHost host, Func<Filter<JobStageType>> filter, Func<string>? filename = null) : base(host, filter, filename)
    {
    }
}
