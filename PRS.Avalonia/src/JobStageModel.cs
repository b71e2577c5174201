/*
 * Repository of job stages, forwarding host, filter and optional file name to the core repository.
 */
using System;

using ObmeLor.Avalonia;
using ObmeLor.Core;
using Selnoto.Classes;

namespace PRS.Avalonia;

public class JobStageModel : CoreRepository<JobStageModel, JobStageShell, JobStage>
{
    public JobStageModel(IModelHost host, Func<Filter<JobStage>> filter, Func<string>? filename = null) : base(host, filter, filename)
    {
    }
}
